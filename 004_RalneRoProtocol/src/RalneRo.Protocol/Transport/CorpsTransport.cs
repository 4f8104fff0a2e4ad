/*
 * Encodes and decodes the bodies carried inside transport datagrams: data fragments, video parity
 * groups, reliable segments and their acknowledgements, heartbeats and their replies, and close
 * notices. Each Ecrire method checks its arguments, writes a little-endian header, copies the
 * payload after it and returns the number of bytes written. Each TryLire method reverses this,
 * returns spans that point into the caller's body rather than copies, and returns false on a
 * malformed body. The writers never check the destination length, so the caller must size it as
 * header plus payload. The readers bound the body by DatagrammeTransport.MaxCorpsBytes where the
 * payload length varies.
 */
using System.Buffers.Binary;

namespace RalneRo.Protocol.Transport;

public static class CorpsTransport
{
    /// <summary>Taille de l'en-tête d'un fragment : numéro, index, compte.</summary>
    public const int EnTeteFragmentBytes = 8;

    /// <summary>Capacité maximale d'un fragment de données.</summary>
    public const int MaxDonneesFragment = 1163;

    /// <summary>Taille de l'en-tête d'un fragment fiable : numéro de séquence puis drapeaux.</summary>
    public const int EnTeteFiableBytes = 5;

    /// <summary>Capacité maximale d'un segment de canal fiable.</summary>
    public const int MaxDonneesFiable = 1166;

    /// <summary>Drapeau de fin de message sur un segment fiable.</summary>
    public const byte DrapeauFinMessage = 0b0000_0001;

    /// <summary>Taille d'en-tête de l'accusé fiable : prochain séquence, taille de fenêtre, longueur de bitmap.</summary>
    public const int EnTeteAccuseBytes = 4 + 2 + 1;

    /// <summary>Taille maximale de la bitmap d'un accusé.</summary>
    public const int MaxBitmapAccuseBytes = 64;

    /// <summary>Battement de vie : identifiant, horodatage, puis perte entrante en pour mille.</summary>
    public const int BattementBytes = 4 + 8 + 2;

    /// <summary>Réponse de l'autre poste : l'identifiant reçu, puis son horodatage propre.</summary>
    public const int ReponseBattementBytes = 4 + 8;

    /// <summary>Taille de l'en-tête d'un <see cref="TypeDatagramme.PariteVideo"/> : image, premier fragment et nombre de fragments du groupe, longueur du dernier de ces fragments.</summary>
    public const int EnTetePariteBytes = 4 + 2 + 2;

    /// <summary>Nombre maximal de fragments XOR-és dans un groupe de parité (voir <see cref="TypeDatagramme.PariteVideo"/>) ; le nombre est codé sur 4 bits.</summary>
    public const int MaxGroupeParite = 16;

    /// <summary>Plus grand index de premier fragment d'un groupe de parité, codé sur 12 bits.</summary>
    public const int MaxIndexParite = 0x0FFF;

    /// <summary>Nombre maximal de fragments d'un message fragmenté.</summary>
    public static int MaxFragments(int maxMessage)
    {
        // Rounds up. For example, maxMessage 2400 gives (2400 + 1162) / 1163 = 3, that is two full
        // fragments of 1163 bytes and one of 74.
        return (maxMessage + MaxDonneesFragment - 1) / MaxDonneesFragment;
    }

    public static int EcrireFragment(Span<byte> destination, uint numero, ushort index, ushort compte, ReadOnlySpan<byte> donnees)
    {
        // The writer does not require a non-last fragment to be full, but TryLireFragment rejects
        // any fragment that is not the last and does not carry exactly MaxDonneesFragment bytes.
        if (donnees.IsEmpty || donnees.Length > MaxDonneesFragment || compte == 0 || index >= compte)
        {
            throw new ArgumentException("Fragment invalide.", nameof(donnees));
        }

        // The layout is numero at bytes 0 to 3, index at 4 and 5, compte at 6 and 7, and the data
        // from byte 8.
        BinaryPrimitives.WriteUInt32LittleEndian(destination, numero);
        BinaryPrimitives.WriteUInt16LittleEndian(destination[4..], index);
        BinaryPrimitives.WriteUInt16LittleEndian(destination[6..], compte);
        donnees.CopyTo(destination[EnTeteFragmentBytes..]);
        return EnTeteFragmentBytes + donnees.Length;
    }
    public static bool TryLireFragment(ReadOnlySpan<byte> corps, out uint numero, out ushort index, out ushort compte, out ReadOnlySpan<byte> donnees)
    {
        numero = 0; index = compte = 0; donnees = default;
        // A body holding only the 8-byte header is refused, so the returned data is never empty.
        if (corps.Length <= EnTeteFragmentBytes || corps.Length > DatagrammeTransport.MaxCorpsBytes) return false;
        numero = BinaryPrimitives.ReadUInt32LittleEndian(corps);
        index = BinaryPrimitives.ReadUInt16LittleEndian(corps[4..]);
        compte = BinaryPrimitives.ReadUInt16LittleEndian(corps[6..]);
        donnees = corps[EnTeteFragmentBytes..];
        if (compte == 0 || index >= compte) return false;
        // Only the last fragment may be short. With compte 3, a fragment at index 1 with 500 bytes
        // is rejected, while index 2 accepts any length from 1.
        return index == compte - 1 || donnees.Length == MaxDonneesFragment;
    }

    /// <summary>
    /// Écrit un <see cref="TypeDatagramme.PariteVideo"/> : XOR de <paramref name="nombre"/> fragments consécutifs, à partir de l'index <paramref name="premier"/>.
    /// </summary>
    public static int EcrireParite(Span<byte> destination, uint image, int premier, int nombre, ushort longueurDernier, ReadOnlySpan<byte> xor)
    {
        // These bounds keep premier within 12 bits and nombre - 1 within 4 bits, so both fit in
        // one ushort.
        if (premier is < 0 or > MaxIndexParite || nombre is < 1 or > MaxGroupeParite || xor.IsEmpty || xor.Length > MaxDonneesFragment)
        {
            throw new ArgumentException("Parité invalide.", nameof(xor));
        }

        BinaryPrimitives.WriteUInt32LittleEndian(destination, image);
        // premier takes the high 12 bits and nombre - 1 the low 4. For example, premier 5 and
        // nombre 3 give (5 << 4) | 2 = 0x52.
        BinaryPrimitives.WriteUInt16LittleEndian(destination[4..], (ushort)((premier << 4) | (nombre - 1)));
        BinaryPrimitives.WriteUInt16LittleEndian(destination[6..], longueurDernier);
        xor.CopyTo(destination[EnTetePariteBytes..]);
        return EnTetePariteBytes + xor.Length;
    }

    /// <summary>Décode un <see cref="TypeDatagramme.PariteVideo"/>.</summary>
    public static bool TryLireParite(ReadOnlySpan<byte> corps, out uint image, out int premier, out int nombre, out ushort longueurDernier, out ReadOnlySpan<byte> xor)
    {
        image = 0;
        premier = nombre = 0;
        longueurDernier = 0;
        xor = default;
        if (corps.Length <= EnTetePariteBytes || corps.Length > DatagrammeTransport.MaxCorpsBytes)
        {
            return false;
        }

        image = BinaryPrimitives.ReadUInt32LittleEndian(corps);
        uint groupe = BinaryPrimitives.ReadUInt16LittleEndian(corps[4..]);
        // This reverses the packing: 0x52 >>> 4 = 5 and (0x52 & 0x0F) + 1 = 3. Any 16-bit value
        // decodes to premier 0 to 4095 and nombre 1 to 16, so neither needs a range check.
        premier = (int)(groupe >>> 4);
        nombre = (int)(groupe & 0x0F) + 1;
        longueurDernier = BinaryPrimitives.ReadUInt16LittleEndian(corps[6..]);
        xor = corps[EnTetePariteBytes..];
        // Only longueurDernier is checked here. The length of the xor payload is not compared with
        // it.
        return longueurDernier <= MaxDonneesFragment;
    }

    public static int EcrireFiable(Span<byte> destination, uint seq, byte drapeaux, ReadOnlySpan<byte> donnees)
    {
        // The layout is seq at bytes 0 to 3, the flags at byte 4 and the data from byte 5. The
        // flags are written as given, without checking them.
        if (donnees.IsEmpty || donnees.Length > MaxDonneesFiable) throw new ArgumentException("Segment fiable invalide.", nameof(donnees));
        BinaryPrimitives.WriteUInt32LittleEndian(destination, seq);
        destination[4] = drapeaux;
        donnees.CopyTo(destination[EnTeteFiableBytes..]);
        return EnTeteFiableBytes + donnees.Length;
    }
    public static bool TryLireFiable(ReadOnlySpan<byte> corps, out uint seq, out byte drapeaux, out ReadOnlySpan<byte> donnees)
    {
        seq = 0; drapeaux = 0; donnees = default;
        if (corps.Length <= EnTeteFiableBytes || corps.Length > DatagrammeTransport.MaxCorpsBytes) return false;
        seq = BinaryPrimitives.ReadUInt32LittleEndian(corps);
        drapeaux = corps[4];
        donnees = corps[EnTeteFiableBytes..];
        // Any set bit other than DrapeauFinMessage makes the segment invalid: 0x01 passes, 0x03 is
        // rejected. The out values are already filled even when this returns false.
        return (drapeaux & unchecked((byte)~DrapeauFinMessage)) == 0;
    }
    public static int EcrireAccuse(Span<byte> destination, uint prochain, ushort fenetre, ReadOnlySpan<byte> bitmap)
    {
        // A bitmap of at most 64 bytes lets its length fit in the single byte at offset 6.
        if (bitmap.Length > MaxBitmapAccuseBytes) throw new ArgumentException("Bitmap d'accusé trop longue.", nameof(bitmap));
        BinaryPrimitives.WriteUInt32LittleEndian(destination, prochain);
        BinaryPrimitives.WriteUInt16LittleEndian(destination[4..], fenetre);
        destination[6] = (byte)bitmap.Length;
        bitmap.CopyTo(destination[EnTeteAccuseBytes..]);
        return EnTeteAccuseBytes + bitmap.Length;
    }
    public static bool TryLireAccuse(ReadOnlySpan<byte> corps, out uint prochain, out ushort fenetre, out ReadOnlySpan<byte> bitmap)
    {
        prochain = 0; fenetre = 0; bitmap = default;
        if (corps.Length < EnTeteAccuseBytes) return false;
        prochain = BinaryPrimitives.ReadUInt32LittleEndian(corps);
        fenetre = BinaryPrimitives.ReadUInt16LittleEndian(corps[4..]);
        int longueur = corps[6];
        // The length byte must match the bytes that follow exactly. A length of 4 requires a body
        // of exactly 11 bytes, and an empty bitmap (a 7-byte body) is accepted.
        if (longueur > MaxBitmapAccuseBytes || corps.Length != EnTeteAccuseBytes + longueur) return false;
        bitmap = corps.Slice(EnTeteAccuseBytes, longueur);
        return true;
    }
    public static int EcrireBattement(Span<byte> destination, uint numero, long horodatageMicro, ushort perteEntrantePourMille)
    {
        BinaryPrimitives.WriteUInt32LittleEndian(destination, numero);
        BinaryPrimitives.WriteInt64LittleEndian(destination[4..], horodatageMicro);
        // The loss is clamped to 1000 per mille, matching the reader's upper bound. It goes at
        // offset 12, which is ReponseBattementBytes, because a heartbeat and its reply share the
        // identifier and timestamp prefix.
        BinaryPrimitives.WriteUInt16LittleEndian(destination[ReponseBattementBytes..], Math.Min(perteEntrantePourMille, (ushort)1000));
        return BattementBytes;
    }
    public static bool TryLireBattement(ReadOnlySpan<byte> corps, out uint numero, out long horodatageMicro, out ushort perteEntrantePourMille)
    {
        numero = 0; horodatageMicro = 0; perteEntrantePourMille = 0;
        if (corps.Length != BattementBytes)
        {
            return false;
        }

        numero = BinaryPrimitives.ReadUInt32LittleEndian(corps);
        horodatageMicro = BinaryPrimitives.ReadInt64LittleEndian(corps[4..]);
        perteEntrantePourMille = BinaryPrimitives.ReadUInt16LittleEndian(corps[ReponseBattementBytes..]);
        // A loss above 1000 makes the heartbeat invalid, although numero and horodatageMicro have
        // already been filled.
        return perteEntrantePourMille <= 1000;
    }
    /// <summary>
    /// The reply is the heartbeat without its loss field, always 12 bytes.
    /// </summary>
    public static int EcrireReponseBattement(Span<byte> destination, uint numero, long horodatageMicro)
    {
        BinaryPrimitives.WriteUInt32LittleEndian(destination, numero);
        BinaryPrimitives.WriteInt64LittleEndian(destination[4..], horodatageMicro);
        return ReponseBattementBytes;
    }
    public static bool TryLireReponseBattement(ReadOnlySpan<byte> corps, out uint numero, out long horodatageMicro)
    {
        numero = 0; horodatageMicro = 0;
        if (corps.Length != ReponseBattementBytes)
        {
            return false;
        }

        numero = BinaryPrimitives.ReadUInt32LittleEndian(corps);
        horodatageMicro = BinaryPrimitives.ReadInt64LittleEndian(corps[4..]);
        return true;
    }
    public static bool TryLireFermeture(ReadOnlySpan<byte> corps, out RaisonFermeture raison)
    {
        // raison stays Normale when the body is not exactly one byte. Otherwise any byte value is
        // cast without checking that it is a defined RaisonFermeture.
        raison = RaisonFermeture.Normale;
        if (corps.Length != 1) return false;
        raison = (RaisonFermeture)corps[0];
        return true;
    }
}
