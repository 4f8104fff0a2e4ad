namespace RalneRo.Media;

/// <summary>Unité d'accès Annex B encodée par le remote.</summary>
/// <param name="Octets">Start code + NAL, paquet pris tel quel par libavcodec.</param>
/// <param name="EstImageCle">La trame contient un IDR : point d'entrée de reprise.</param>
public sealed record TrameH264(byte[] Octets, bool EstImageCle);

/// <summary>Image décodée en BGRA, 4 octets par pixel, lignes contiguës.</summary>
public sealed record ImageH264(int Largeur, int Hauteur, byte[] Bgra);

/// <summary>
/// Examine les types de NAL d'une unité Annex B sans instancier de décodeur.
/// </summary>
public static class H264
{
    /// <summary>Vrai si le paquet contient une NAL d'image clé (IDR) ou de SPS.</summary>
    public static bool EstImageCle(ReadOnlySpan<byte> paquet)
    {
        // Scans for both 3- and 4-byte start codes and stops at the first IDR or SPS NAL. Data
        // after the last start code is still inspected.
        var i = 0;
        // The bound keeps paquet[i + 3] readable, so the header byte after a 3-byte start code is
        // always in range.
        while (i + 3 < paquet.Length)
        {
            var demarrage = 0;
            if (paquet[i] == 0 && paquet[i + 1] == 0 && paquet[i + 2] == 1)
                demarrage = 3;
            else if (i + 4 < paquet.Length && paquet[i] == 0 && paquet[i + 1] == 0 && paquet[i + 2] == 0 && paquet[i + 3] == 1)
                demarrage = 4;
            // With no start code here, move one byte forward. A 00 00 01 found at a later offset
            // is still caught.
            if (demarrage == 0)
            {
                i++;
                continue;
            }
            // The H.264 NAL type is the low 5 bits of the header byte.
            var type = paquet[i + demarrage] & 0x1F;
            if (type == 5 || type == 7)
                return true; // IDR ou SPS
            // Skips the start code and the header byte already examined.
            i += demarrage + 1;
        }
        return false;
    }
}

/// <summary>Examine les types de NAL d'une unité HEVC Annex B sans instancier de décodeur.</summary>
public static class H265
{
    /// <summary>Vrai si le paquet contient des paramètres (VPS/SPS) ou une image IRAP.</summary>
    public static bool EstImageCle(ReadOnlySpan<byte> paquet)
    {
        for (var i = 0; i + 3 < paquet.Length; i++)
        {
            if (paquet[i] != 0 || paquet[i + 1] != 0 || paquet[i + 2] != 1)
                continue;
            // The HEVC NAL type is 6 bits, stored in bits 1 to 6 of the first header byte.
            var type = (paquet[i + 3] >> 1) & 0x3F;
            if (type is >= 16 and <= 21 or 32 or 33)
                return true; // IRAP ou VPS/SPS
            // Together with the loop's i++, this skips the 3 start-code bytes.
            i += 2;
        }
        return false;
    }

    /// <summary>Détecte une image clé selon la famille vidéo ; H.264 par défaut.</summary>
    public static bool EstImageCle(FamilleVideo famille, ReadOnlySpan<byte> paquet) => famille switch
    {
        FamilleVideo.H265 => EstImageCle(paquet),
        FamilleVideo.Av1 => Av1.EstImageCle(paquet),
        _ => H264.EstImageCle(paquet),
    };
}

/// <summary>Lecture bornée des OBU AV1.</summary>
public static class Av1
{
    /// <summary>En-tête de séquence.</summary>
    public const int ObuEnteteSequence = 1;
    /// <summary>En-tête d'image.</summary>
    public const int ObuEnteteImage = 3;
    /// <summary>Image complète.</summary>
    public const int ObuImage = 6;

    /// <summary>Vrai si le paquet contient un en-tête de séquence et une image clé.</summary>
    public static bool EstImageCle(ReadOnlySpan<byte> paquet)
    {
        var vu_sequence = false;
        var vu_instantane = false;
        var position = 0;
        while (position < paquet.Length)
        {
            var entete = paquet[position];
            if ((entete & 0x80) != 0)
                return false; // bit zéro obligatoire
            var type = (entete >> 3) & 0x0F;
            // The extension flag (0x04) adds one extra header byte.
            var offset = position + ((entete & 0x04) != 0 ? 2 : 1);
            if (offset > paquet.Length)
                return false;
            long taille;
            // Without a size field, the OBU runs to the end of the packet.
            if ((entete & 0x02) != 0)
            {
                if (!LireLeb128(paquet, ref offset, out taille))
                    return false;
            }
            else
                taille = paquet.Length - offset;
            // LireLeb128 caps the size at int.MaxValue, so once this bound passes, both casts and
            // the slice are in range.
            if (taille > paquet.Length - offset)
                return false;
            var charge = paquet.Slice(offset, (int)taille);
            if (type == ObuEnteteSequence)
                vu_sequence = true;
            else if (type is ObuEnteteImage or ObuImage && charge.Length > 0)
            {
                var show_existing = (charge[0] & 0x80) != 0;
                var frame_type = (charge[0] >> 5) & 0x03;
                vu_instantane |= !show_existing && frame_type == 0; // KEY_FRAME
            }
            // The sequence header and the key frame may arrive in either order across OBUs.
            if (vu_sequence && vu_instantane)
                return true;
            position = offset + (int)taille;
        }
        return false;
    }

    internal static bool LireLeb128(ReadOnlySpan<byte> octets, ref int position, out long valeur)
    {
        valeur = 0;
        // Reads at most 8 bytes of 7 bits each, low group first. For example, 0x96 0x01 gives 0x16
        // + (1 << 7) = 150. Truncated or over-long input fails.
        for (var i = 0; i < 8; i++)
        {
            if (position >= octets.Length)
                return false;
            var octet = octets[position++];
            valeur |= (long)(octet & 0x7F) << (7 * i);
            if ((octet & 0x80) == 0)
                return valeur <= int.MaxValue;
        }
        return false;
    }
}
