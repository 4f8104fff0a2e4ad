/*
 * Encodes and decodes the two LAN discovery datagrams: a fixed 64-byte search carrying a nonce,
 * and a variable response of up to 154 bytes. It also decides which sender addresses are admitted.
 * Both formats begin with the same 6-byte header of four magic bytes, version and type, written by
 * EcrireEnTete and checked by EnTeteValide. The nonce is echoed in a response so a caller can
 * match it to its search. Readers return false or null on malformed input, while EcrireReponse
 * throws on an invalid ID.
 */
using System.Buffers.Binary;
using System.Net;
using System.Net.Sockets;
using System.Text;
using RalneRo.Protocol.Transport;

namespace RalneRo.Protocol.Decouverte;

/// <summary>
/// Codec pur des datagrammes de decouverte LAN : pas de socket, pas d'horloge, pas d'etat. Format fixe et borne ;
/// tout datagramme illisible ou hors format est rejete.
/// </summary>
public static class DecouverteLocale
{
    public const int Port = 26996;
    public const byte Version = 1;
    public const byte TypeRecherche = 1;
    public const byte TypeReponse = 2;
    /// <summary>
    /// A search is the header (6 bytes), the nonce (8 bytes) and 50 zero bytes, and LireRecherche
    /// requires exactly this length.
    /// </summary>
    public const int TailleRecherche = 64;
    public const int NomMax = 63;
    public const int TexteCourtMax = 32;
    /// <summary>
    /// Largest response: 6 + 8 + 9 ID digits + 1 flag byte + (1+63) + (1+32) + (1+32) = 154,
    /// reached when every string is at its maximum.
    /// </summary>
    public const int TailleReponseMax = 154;
    private const int EnTete = 6;
    private static ReadOnlySpan<byte> Magique => "MGSD"u8;

    public static byte[] EcrireRecherche(ulong nonce)
    {
        byte[] d = new byte[TailleRecherche];
        EcrireEnTete(d, TypeRecherche);
        BinaryPrimitives.WriteUInt64LittleEndian(d.AsSpan(EnTete), nonce);
        return d;
    }

    public static bool LireRecherche(ReadOnlySpan<byte> datagramme, out ulong nonce)
    {
        nonce = 0;
        // Bytes 14 onward must all be zero. The final clause stores the nonce and always compares
        // equal, so it only assigns.
        return datagramme.Length == TailleRecherche
            && EnTeteValide(datagramme, TypeRecherche)
            && datagramme[14..].IndexOfAnyExcept((byte)0) < 0
            && (nonce = BinaryPrimitives.ReadUInt64LittleEndian(datagramme[EnTete..])) == nonce;
    }

    public static byte[] EcrireReponse(ulong nonce, ReponseDecouverte reponse)
    {
        ArgumentNullException.ThrowIfNull(reponse);
        // Checked before writing because the buffer reserves exactly 9 bytes for the ID as ASCII.
        if (!EstIdValide(reponse.MachineId))
        {
            throw new ArgumentException("ID de poste attendu sur 9 chiffres.", nameof(reponse));
        }

        // Truncation keeps each string length within one byte and the whole datagram within
        // TailleReponseMax.
        byte[] nom = Tronquer(reponse.Nom, NomMax), os = Tronquer(reponse.Os, TexteCourtMax),
            ver = Tronquer(reponse.Version, TexteCourtMax);
        // Exact size: the fixed 24 bytes, plus one length byte and the content for each of the
        // three strings.
        byte[] d = new byte[EnTete + 8 + 9 + 1 + (1 + nom.Length) + (1 + os.Length) + (1 + ver.Length)];
        EcrireEnTete(d, TypeReponse);
        int i = EnTete;
        BinaryPrimitives.WriteUInt64LittleEndian(d.AsSpan(i), nonce);
        i += 8;
        i += Encoding.ASCII.GetBytes(reponse.MachineId, d.AsSpan(i));
        d[i++] = reponse.Drapeaux;
        i = EcrireChaine(d, i, nom);
        i = EcrireChaine(d, i, os);
        EcrireChaine(d, i, ver);
        return d;
    }

    /// <summary>Nonce de correlation + reponse, ou null pour tout datagramme illisible ou hors format : un champ
    /// non-UTF8 ou hors borne fait rejeter le datagramme.</summary>
    public static (ulong nonce, ReponseDecouverte reponse)? LireReponse(ReadOnlySpan<byte> datagramme)
    {
        // The minimum of 27 bytes is the fixed 24 plus three zero length bytes for empty strings.
        if (datagramme.Length is < EnTete + 8 + 9 + 1 + 3 or > TailleReponseMax || !EnTeteValide(datagramme, TypeReponse))
        {
            return null;
        }

        int i = EnTete;
        ulong nonce = BinaryPrimitives.ReadUInt64LittleEndian(datagramme[i..]);
        i += 8;
        ReadOnlySpan<byte> rawId = datagramme.Slice(i, 9);
        // Rejects any ID byte outside '0'..'9', so the ASCII decode below cannot lose data.
        if (rawId.IndexOfAnyExceptInRange((byte)'0', (byte)'9') >= 0)
        {
            return null;
        }

        string id = Encoding.ASCII.GetString(rawId);
        i += 9;
        byte drapeaux = datagramme[i++];
        // Strings are read in the order they were written, and requiring i to reach the end
        // rejects trailing bytes.
        return LireChaine(datagramme, ref i, NomMax, out string nom)
            && LireChaine(datagramme, ref i, TexteCourtMax, out string os)
            && LireChaine(datagramme, ref i, TexteCourtMax, out string ver)
            && i == datagramme.Length
                ? (nonce, new ReponseDecouverte(id, nom, os, ver, drapeaux))
                : null;
    }

    /// <summary>Admet une source locale ou appartenant a l'un des reseaux donnes. Un IPv4-mappe-IPv6 vu par une
    /// socket double pile est ramene en IPv4.</summary>
    public static bool SourceAdmise(IPAddress source, IEnumerable<(IPAddress Ip, int Prefixe)> reseaux)
    {
        ArgumentNullException.ThrowIfNull(source);
        if (source.IsIPv4MappedToIPv6)
        {
            source = source.MapToIPv4();
        }

        if (VideoEnClair.EstAdresseLocale(source))
        {
            return true;
        }

        // With an empty network list, only sources accepted by the local-address check pass.
        foreach ((IPAddress ip, int prefixe) in reseaux)
        {
            if (MemeSousReseau(source, ip, prefixe))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>Adresse de diffusion dirigee d'un sous-reseau IPv4, ou null si non pertinent (IPv6, /31, /32 ou
    /// prefixe invalide).</summary>
    public static IPAddress? DiffusionDirigee(IPAddress adresse, int prefixe)
    {
        ArgumentNullException.ThrowIfNull(adresse);
        // /31 and /32 have no broadcast address here, and the bounds also keep the shift amount
        // between 2 and 31.
        if (adresse.AddressFamily != AddressFamily.InterNetwork || prefixe is < 1 or > 30)
        {
            return null;
        }

        uint ip = BinaryPrimitives.ReadUInt32BigEndian(adresse.GetAddressBytes());
        uint masque = uint.MaxValue << (32 - prefixe);
        byte[] r = new byte[4];
        BinaryPrimitives.WriteUInt32BigEndian(r, ip | ~masque);
        return new IPAddress(r);
    }

    /// <summary>
    /// Requires exactly nine ASCII digits; null or any other length fails.
    /// </summary>
    public static bool EstIdValide(string? id) => id is { Length: 9 } && id.All(char.IsAsciiDigit);

    private static bool MemeSousReseau(IPAddress a, IPAddress b, int prefixe)
    {
        if (b.IsIPv4MappedToIPv6)
        {
            b = b.MapToIPv4();
        }

        if (a.AddressFamily != b.AddressFamily)
        {
            return false;
        }

        byte[] x = a.GetAddressBytes(), y = b.GetAddressBytes();
        // The prefix limit comes from the byte count: 32 for IPv4, 128 for IPv6.
        if (prefixe < 1 || prefixe > x.Length * 8)
        {
            return false;
        }

        // Example: prefix 20 compares 2 whole bytes, then the top 4 bits of the third byte using
        // mask 0xF0.
        int octets = prefixe / 8, bits = prefixe % 8;
        if (!x.AsSpan(0, octets).SequenceEqual(y.AsSpan(0, octets)))
        {
            return false;
        }

        if (bits == 0)
        {
            return true;
        }

        int masque = (0xFF << (8 - bits)) & 0xFF;
        return (x[octets] & masque) == (y[octets] & masque);
    }

    private static void EcrireEnTete(Span<byte> tampon, byte type)
    {
        Magique.CopyTo(tampon);
        tampon[4] = Version;
        tampon[5] = type;
    }

    private static bool EnTeteValide(ReadOnlySpan<byte> d, byte type) =>
        d[..4].SequenceEqual(Magique) && d[4] == Version && d[5] == type;

    private static int EcrireChaine(byte[] tampon, int i, byte[] chaine)
    {
        // The cast is lossless because Tronquer limits each string to at most 63 bytes.
        tampon[i++] = (byte)chaine.Length;
        chaine.CopyTo(tampon, i);
        return i + chaine.Length;
    }

    private static bool LireChaine(ReadOnlySpan<byte> d, ref int i, int max, out string valeur)
    {
        valeur = "";
        if (i >= d.Length)
        {
            return false;
        }

        int longueur = d[i++];
        // Fails if the length exceeds the field maximum or would run past the end of the datagram.
        if (longueur > max || i + longueur > d.Length)
        {
            return false;
        }

        try
        {
            // The strict decoder throws on invalid UTF-8 instead of substituting replacement
            // characters, and the catch turns that into rejection.
            valeur = new UTF8Encoding(false, true).GetString(d.Slice(i, longueur));
        }
        catch (DecoderFallbackException)
        {
            return false;
        }

        // i moves past the string only on success; a zero length yields an empty string.
        i += longueur;
        return true;
    }

    /// <summary>Coupe a un nombre d'octets UTF-8 donne sans couper un caractere, apres Trim et sans caracteres de
    /// controle.</summary>
    private static byte[] Tronquer(string? texte, int max)
    {
        StringBuilder acceptes = new();
        int octets = 0;
        // Null becomes empty, and control runes are dropped after trimming.
        foreach (System.Text.Rune rune in (texte ?? "").Trim().EnumerateRunes())
        {
            if (System.Text.Rune.IsControl(rune))
            {
                continue;
            }

            // Stops at the first rune that would overflow, so a character is never split. For
            // example, with max 3, "aé€" keeps "aé" (1 + 2 bytes) and drops the 3-byte "€".
            if (octets + rune.Utf8SequenceLength > max)
            {
                break;
            }

            octets += rune.Utf8SequenceLength;
            acceptes.Append(rune.ToString());
        }

        return Encoding.UTF8.GetBytes(acceptes.ToString());
    }
}
