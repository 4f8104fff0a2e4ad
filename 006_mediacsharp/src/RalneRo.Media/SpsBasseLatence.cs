/*
 * Rewrites the SPS NALs of an H.264 Annex B packet so that they declare no frame reordering.
 * DecouperNals splits the packet on start codes, and SansEmulation strips the emulation-prevention
 * bytes from each SPS payload. Parcourir then walks the SPS fields through a Bits reader. In
 * rewrite mode, Bits copies every field it reads to an output buffer, up to the point where the
 * VUI flag or the bitstream_restriction block is replaced. CorrigerNal runs a read-only pass first
 * and a rewriting pass second, then restores the emulation bytes and puts the original header byte
 * back in front.
 */
namespace RalneRo.Media;

/// <summary>
/// Réécriture du VUI des SPS H.264 pour la basse latence : bitstream_restriction avec
/// max_num_reorder_frames = 0 et max_dec_frame_buffering = nombre d'images de référence
/// (au moins 1). Un VUI absent est ajouté, réduit à cette restriction. Tout le reste du
/// SPS est recopié bit pour bit.
/// </summary>
public static class SpsBasseLatence
{
    /// <summary>
    /// The low five bits of the NAL header byte (mask 0x1F) give the NAL type, and 7 is an SPS. A
    /// length above 1 guarantees at least one payload byte after the header.
    /// </summary>
    private const int TypeSps = 7;

    /// <summary>
    /// Lit le premier SPS d'un paquet Annex B.
    /// Null si aucun SPS ou SPS illisible.
    /// </summary>
    public static InfosSps? Lire(ReadOnlySpan<byte> paquetAnnexB)
    {
        foreach (var (debut, fin) in DecouperNals(paquetAnnexB))
        {
            var nal = paquetAnnexB[debut..fin];
            if (nal.Length > 1 && (nal[0] & 0x1F) == TypeSps)
            {
                try
                {
                    // Skips the header byte, removes the emulation bytes and reads without writing
                    // anything.
                    return Parcourir(new Bits(SansEmulation(nal[1..]), false), false);
                }
                catch (FormatException)
                {
                    // A truncated SPS or an invalid exp-Golomb code ends up here, and only the
                    // first SPS found is tried.
                    return null;
                }
            }
        }

        return null;
    }

    /// <summary>
    /// Paquet Annex B corrigé (nouveau tableau) ou null quand rien n'a changé : aucun SPS,
    /// ou SPS déjà sans réordonnancement.
    /// </summary>
    public static byte[]? Corriger(ReadOnlySpan<byte> paquetAnnexB)
    {
        var nals = DecouperNals(paquetAnnexB);
        var modifie = false;
        var sortie = new List<byte[]>(nals.Count);
        foreach (var (debut, fin) in nals)
        {
            var nal = paquetAnnexB[debut..fin];
            // Each SPS is rewritten on its own, and every other NAL is copied unchanged.
            var corrige = nal.Length > 1 && (nal[0] & 0x1F) == TypeSps ? CorrigerNal(nal) : null;
            modifie |= corrige is not null;
            sortie.Add(corrige ?? nal.ToArray());
        }

        // Null tells the caller to keep its original packet untouched.
        if (!modifie) return null;

        var resultat = new List<byte>(paquetAnnexB.Length + 16);
        foreach (var nal in sortie)
        {
            // Every NAL is re-emitted with a four-byte start code, even one that used three bytes,
            // so the length can change even outside the SPS.
            resultat.AddRange(new byte[] { 0, 0, 0, 1 });
            resultat.AddRange(nal);
        }
        return resultat.ToArray();
    }

    /// <summary>NAL réécrit (en-tête conservé), ou null : déjà correct ou illisible.</summary>
    private static byte[]? CorrigerNal(ReadOnlySpan<byte> nal)
    {
        try
        {
            var rbsp = SansEmulation(nal[1..]);
            var infosSps = Parcourir(new Bits(rbsp, false), false);

            // An SPS that already has a restriction with max_num_reorder_frames = 0 is left alone,
            // whatever its max_dec_frame_buffering.
            if (infosSps.ARestriction && infosSps.ReordonnancementMax == 0)
            {
                return null;
            }

            // This second pass over the same RBSP copies each field into the output of b.
            var b = new Bits(rbsp, true);
            Parcourir(b, true);
            var nouveau = AvecEmulation(b.Sortie());

            // The NAL header byte (nal_ref_idc and the type) is carried over unchanged.
            var remplacer = new byte[nouveau.Length + 1];
            remplacer[0] = nal[0];
            nouveau.CopyTo(remplacer, 1);

            return remplacer;
        }
        catch (FormatException)
        {
            return null;
        }
    }

    /// <summary>
    /// Un seul parcours pour lire et réécrire (corriger = faux : lecture seule). Retourne
    /// les champs lus dans le SPS d'origine.
    /// </summary>
    private static InfosSps Parcourir(Bits b, bool corriger)
    {
        // profile_idc, then the constraint flags byte, level_idc and seq_parameter_set_id.
        var profil = b.U(8);
        b.U(8); // contraintes et reserve
        b.U(8);
        b.Ue();

        switch (profil)
        {
            // Only these profiles carry chroma_format_idc, the bit depths, the bypass flag and the
            // scaling matrices.
            case 44 or 83 or 86 or 100 or 110 or 118 or 122 or 128 or 134 or 135 or 138 or 139 or 244:
                var chromaFormat = b.Ue();
                if (chromaFormat == 3) b.U(1);
                b.Ue();
                b.Ue();
                b.U(1);
                if (b.U(1) == 1)
                {
                    // There are 8 lists, or 12 in 4:4:4; the first six are 4x4 (16 coefficients)
                    // and the rest are 8x8 (64 coefficients).
                    for (var i = 0; i < (chromaFormat != 3 ? 8 : 12); i++)
                    {
                        if (b.U(1) == 1) ListeEchelle(b, i < 6 ? 16 : 64);
                    }
                }

                break;
        }

        b.Ue();
        // For pic_order_cnt_type 2 there is nothing to read.
        var ordre = b.Ue();
        if (ordre == 0)
            b.Ue();
        else if (ordre == 1)
        {
            b.U(1);
            b.Se();
            b.Se();
            var cycle = b.Ue();
            for (var i = 0; i < cycle; i++) b.Se();
        }

        // max_num_ref_frames, reused as max_dec_frame_buffering.
        var images = b.Ue();
        b.U(1);
        b.Ue();
        b.Ue();
        if (b.U(1) == 0) b.U(1);
        b.U(1);

        if (b.U(1) == 1)
        {
            b.Ue();
            b.Ue();
            b.Ue();
            b.Ue();
        }

        // vui_parameters_present_flag is read without being copied, so the rewrite can emit its
        // own value.
        if (b.Lire(1) != 1)
        {
            // Pas de VUI : on en écrit un, réduit à la restriction.
            if (corriger)
            {
                b.Ecrire(1, 1);
                // These are the eight presence flags before bitstream_restriction_flag (aspect
                // ratio through pic_struct), all set to 0, so low_delay_hrd_flag is absent.
                b.Ecrire(0, 8);
                EcrireRestriction(b, images, null);
                // The original rbsp_trailing_bits are not copied; this writes a new stop bit and
                // padding.
                b.FinRbsp();
            }

            return new InfosSps(profil, images, AVui: false, ARestriction: false, null, null);
        }

        // The flag consumed by Lire is written back as 1.
        b.Ecrire(1, 1);

        if (b.U(1) == 1)
        {
            var idc = b.U(8);
            // An idc of 255 (Extended_SAR) is followed by the sample aspect ratio width and
            // height, 16 bits each.
            if (idc == 255)
            {
                b.U(16);
                b.U(16);
            }
        }

        if (b.U(1) == 1) b.U(1);
        if (b.U(1) == 1)
        {
            b.U(3);
            b.U(1);
            if (b.U(1) == 1)
            {
                b.U(8);
                b.U(8);
                b.U(8);
            }
        }

        if (b.U(1) == 1)
        {
            b.Ue();
            b.Ue();
        }

        if (b.U(1) == 1)
        {
            // num_units_in_tick and time_scale go through the special 32-bit path in U.
            b.U(32);
            b.U(32);
            b.U(1);
        }

        var hrd1 = b.U(1) == 1;
        if (hrd1) Hrd(b);
        var hrd2 = b.U(1) == 1;
        if (hrd2) Hrd(b);
        // low_delay_hrd_flag exists only if at least one HRD is present.
        if (hrd1 || hrd2) b.U(1);
        b.U(1);

        // Read without copying: EcrireRestriction always rewrites the whole block, flag included.
        var restriction = b.Lire(1) == 1;
        int[]? existants = null;
        int? reordonnancement = null;
        int? tampon = null;
        if (restriction)
        {
            // These are the motion-vector flag, the two byte and bit denominators and the two log2
            // vector lengths, which are carried over as they are.
            existants = [b.Lire(1), b.LireUe(), b.LireUe(), b.LireUe(), b.LireUe()];
            reordonnancement = b.LireUe();
            tampon = b.LireUe();
        }

        if (corriger)
        {
            EcrireRestriction(b, images, existants);
            b.FinRbsp();
        }

        return new InfosSps(profil, images, AVui: true, ARestriction: restriction, reordonnancement, tampon);
    }

    /// <summary>
    /// bitstream_restriction : champs existants repris tels quels, sinon valeurs par défaut ;
    /// max_num_reorder_frames = 0, max_dec_frame_buffering = références (au moins 1).
    /// </summary>
    private static void EcrireRestriction(Bits b, int references, int[]? existants)
    {
        // Defaults used when the block was absent: the flag is 1, the denominators are 2 and 1,
        // and both lengths are 16.
        int[] champs = existants ?? [1, 2, 1, 16, 16];
        b.Ecrire(1, 1);
        b.Ecrire(champs[0], 1);
        for (var i = 1; i < 5; i++) b.EcrireUe(champs[i]);
        b.EcrireUe(0);
        // For example, 0 reference images gives 1, and 4 gives 4.
        b.EcrireUe(Math.Max(1, references));
    }

    /// <summary>
    /// Parcours d'un hrd_parameters, recopié tel quel.
    /// </summary>
    private static void Hrd(Bits b)
    {
        // The loop runs cpb_cnt_minus1 + 1 times, reading bit rate, CPB size and cbr_flag.
        var cpb = b.Ue();
        b.U(4);
        b.U(4);
        for (var i = 0; i <= cpb; i++)
        {
            b.Ue();
            b.Ue();
            b.U(1);
        }

        // These are the four 5-bit fields that close hrd_parameters.
        b.U(5);
        b.U(5);
        b.U(5);
        b.U(5);
    }

    /// <summary>Parcours d'une scaling_list, recopiée telle quelle.</summary>
    private static void ListeEchelle(Bits b, int taille)
    {
        int derniere = 8, suivante = 8;
        for (var i = 0; i < taille; i++)
        {
            if (suivante != 0)
            {
                var delta = b.Se();
                // Once the next value reaches 0, no more deltas are read and the remaining entries
                // repeat the last value; for example, last 8 with delta -8 gives next 0.
                suivante = (derniere + delta + 256) % 256;
            }

            derniere = suivante == 0 ? derniere : suivante;
        }
    }

    /// <summary>
    /// (debut, fin) de la charge de chaque NAL du paquet. Start codes de 3 ou 4 octets :
    /// le zéro de tête d'un code de 4 octets n'est pas compté dans le NAL précédent.
    /// </summary>
    private static List<(int debut, int fin)> DecouperNals(ReadOnlySpan<byte> p)
    {
        var codes = new List<(int debut, int charge)>();
        for (var i = 0; i + 2 < p.Length; i++)
        {
            if (p[i] != 0 || p[i + 1] != 0 || p[i + 2] != 1) continue;
            // A zero just before 00 00 01 marks a four-byte code, and the NAL starts at that zero.
            codes.Add((i > 0 && p[i - 1] == 0 ? i - 1 : i, i + 3));
            i += 2;
        }

        var nals = new List<(int debut, int fin)>();
        for (var i = 0; i < codes.Count; i++)
        {
            var fin = i + 1 < codes.Count ? codes[i + 1].debut : p.Length;
            // Start codes with no payload produce no NAL.
            if (fin > codes[i].charge) nals.Add((codes[i].charge, fin));
        }

        return nals;
    }

    /// <summary>Retire les octets d'émulation (00 00 03 -> 00 00).</summary>
    private static byte[] SansEmulation(ReadOnlySpan<byte> ebsp)
    {
        var sortie = new List<byte>(ebsp.Length);
        var zeros = 0;
        foreach (var o in ebsp)
        {
            // After two zero bytes, a 0x03 is dropped and the counter restarts; for example, 00 00
            // 03 01 becomes 00 00 01.
            if (zeros >= 2 && o == 0x03)
            {
                zeros = 0;
                continue;
            }

            sortie.Add(o);
            zeros = o == 0 ? zeros + 1 : 0;
        }

        return sortie.ToArray();
    }

    /// <summary>Remet les octets d'émulation.</summary>
    private static byte[] AvecEmulation(byte[] rbsp)
    {
        var sortie = new List<byte>(rbsp.Length + 4);
        var zeros = 0;
        foreach (var o in rbsp)
        {
            // After two zeros, any byte from 0 to 3 gets a 0x03 in front of it; for example, 00 00
            // 01 becomes 00 00 03 01.
            if (zeros >= 2 && o <= 3)
            {
                sortie.Add(3);
                zeros = 0;
            }

            sortie.Add(o);
            zeros = o == 0 ? zeros + 1 : 0;
        }

        return sortie.ToArray();
    }

    private sealed class Bits
    {
        /// <summary>
        /// The RBSP being read; _position indexes it in bits, most significant bit first.
        /// </summary>
        private byte[] _donnees;
        private bool _reecriture;
        private readonly List<byte> _sortie;
        private int _position;
        /// <summary>
        /// Bits written but not yet gathered into a full byte, and their count (_nbBits, from 0 to
        /// 7).
        /// </summary>
        private int _octet;
        private int _nbBits;

        public Bits(byte[] donnees, bool reecriture)
        {
            _donnees = donnees;
            _reecriture = reecriture;
            _sortie = [];
        }

        public int Lire(int n)
        {
            var valeur = 0;
            for (var i = 0; i < n; i++)
            {
                if (_position >= _donnees.Length * 8)
                    throw new FormatException("SPS tronqué");
                valeur = (valeur << 1) | ((_donnees[_position >> 3] >> (7 - (_position & 7))) & 1);
                _position++;
            }

            return valeur;
        }

        public int LireUe()
        {
            var zeros = 0;
            while (Lire(1) == 0)
            {
                // More than 31 leading zeros is rejected as invalid.
                if (++zeros > 31) throw new FormatException("exp-Golomb invalide");
            }

            // For example, 00111 gives 2 zeros, then 11 = 3, so the value is 4 - 1 + 3 = 6.
            return zeros == 0 ? 0 : (1 << zeros) - 1 + Lire(zeros);
        }

        public int U(int n)
        {
            // Reading 32 bits at once would shift into the sign bit, so this reads two 16-bit
            // halves.
            var valeur = n == 32 ? (int)(((long)Lire(16) << 16) | (uint)Lire(16)) : Lire(n);
            if (n == 32)
            {
                Ecrire(valeur >>> 16, 16);
                Ecrire(valeur & 0xFFFF, 16);
            }
            else
            {
                Ecrire(valeur, n);
            }

            return valeur;
        }

        public int Ue()
        {
            var valeur = LireUe();
            EcrireUe(valeur);
            return valeur;
        }

        public int Se()
        {
            var valeur = LireUe();
            EcrireUe(valeur);
            // Maps the code number to a signed value: 1 gives 1, 2 gives -1 and 3 gives 2. The raw
            // code is rewritten, so the copy stays bit-exact.
            return (valeur & 1) == 1 ? (valeur + 1) / 2 : -(valeur / 2);
        }

        /// <summary>En mode lecture seule (corriger = faux) : no-op.</summary>
        public void Ecrire(int valeur, int n)
        {
            if (!_reecriture) return;
            for (var i = n - 1; i >= 0; i--)
            {
                _octet = (_octet << 1) | ((valeur >> i) & 1);
                if (++_nbBits == 8)
                {
                    _sortie.Add((byte)_octet);
                    _nbBits = _octet = 0;
                }
            }
        }

        public void EcrireUe(int valeur)
        {
            var x = valeur + 1L;
            // Bit length of value + 1, computed on a long. For example, 3 gives x = 4 (100), which
            // is written as 00100.
            var bits = 64 - System.Numerics.BitOperations.LeadingZeroCount((ulong)x);
            Ecrire(0, bits - 1);
            for (var i = bits - 1; i >= 0; i--) Ecrire((int)((x >> i) & 1), 1);
        }

        public void FinRbsp()
        {
            // This is rbsp_stop_one_bit, followed by zeros up to the byte boundary.
            Ecrire(1, 1);
            while (_nbBits != 0) Ecrire(0, 1);
        }

        /// <summary>
        /// Only complete bytes are returned, so this must be called after FinRbsp.
        /// </summary>
        public byte[] Sortie() => _sortie.ToArray();
    }
}

/// <summary>Champs lus d'un SPS H.264.</summary>
/// <param name="AVui">VUI présent.</param>
/// <param name="ARestriction">bitstream_restriction présent ; sinon ReordonnancementMax et TamponDecodageMax sont null.</param>
public readonly record struct InfosSps(
    int Profil,
    int ImagesReference,
    bool AVui,
    bool ARestriction,
    int? ReordonnancementMax,
    int? TamponDecodageMax);
