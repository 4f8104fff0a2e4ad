using System.Text;

namespace RalneRo.Protocol;

/// <summary>
/// En-tête de routage des trames de data — côté relais.
///
/// Le relais fixe la longueur de trame agréée par les postes, et rien d’autre ne fonctionne.
/// Un identifiant **en queue** le ferait varier d’une trame à l’autre selon sa longueur, allongement
/// compris : chaque relâchement de verrou de la machine de stream changeait la longueur annoncée.
/// Il se place donc **devant**, où la longueur agréée le borne.
///
/// <para><b>Format.</b> 0xF7 (marqueur), octet de longueur 1..64, octets de l’identifiant (ASCII
/// imprimable) puis l’enveloppe intacte. <b>Marqueur v2 : 0xF8</b>, même disposition avec un octet
/// d’attributs entre l’identifiant et l’enveloppe.</para>
///
/// <para><b>Attributs</b> (v2 seulement) : bit0 = trame d’image clé, bit1 = trame audio,
/// bit2 = trame fiable, bit3 = trame datagramme. 0xF5/0xF6 restent invalides : marqueurs libres pour
/// une famille future qui partagerait nos canaux ENet.</para>
/// </summary>
public static class RoutingHeader
{
    public const byte Marqueur = 0xF7;

    /// <summary>Marqueur suivi d’un octet d’attributs.</summary>
    public const byte MarqueurV2 = 0xF8;

    /// <summary>Trame d’image clé : le viewer en attend une pour toute région nouvelle.</summary>
    public const byte AttributImageCle = 0b0000_0001;

    /// <summary>Trame audio.</summary>
    public const byte AttributAudio = 0b0000_0010;

    /// <summary>
    /// Trame fiable/ordonnée : un message de sidecar. C’est l’attribut de routage qui répartit une
    /// trame entre le canal brut et les canaux d’annonce.
    /// </summary>
    public const byte AttributFiable = 0b0000_0100;

    /// <summary>
    /// Enveloppe réduite (datagrammes). Exclusive de AttributFiable : une trame fiable n’est jamais
    /// lue comme datagramme.
    /// </summary>
    public const byte AttributDatagramme = 0b0000_1000;

    public const int ViewerIdMax = 64;

    /// <summary>
    /// Coût fixe d’un marqueur v2 : un octet d’attributs entre l’identifiant et l’enveloppe.
    /// </summary>
    private const int SurcoutV2 = 1;

    /// <summary>
    /// The minimum envelope is 8+1+4+8+8 = 29 bytes. For example, a v1 frame with a 3-byte id needs
    /// at least 2+3+29 = 34 bytes to split.
    /// </summary>
    private const int EnveloppeMinimale = 8 + 1 + 4 + 8 + 8; // séquence, drapeaux, baie + région, horodatage

    /// <summary>
    /// Sans <paramref name="imageCle"/>, la trame est écrite avec le marqueur unique 0xF7, sans octet
    /// d’attributs ; avec, elle l’est en v2.
    /// </summary>
    /// <param name="imageCle">
    /// Seulement avec 0xF8 : demande au relais de marquer la trame comme image clé.
    /// </param>
    public static byte[] Encoder(string viewerId, byte[] enveloppe, bool? imageCle = null) =>
        EncoderCore(viewerId, enveloppe, imageCle switch { true => AttributImageCle, false => (byte)0, _ => null });

    /// <summary>Trame audio en 0xF8 : attribut AttributAudio.</summary>
    public static byte[] EncoderAudio(string viewerId, byte[] enveloppe) =>
        EncoderCore(viewerId, enveloppe, AttributAudio);

    /// <summary>Trame fiable/ordonnée : un message de sidecar en 0xF8 avec AttributFiable.</summary>
    public static byte[] EncoderFiable(string viewerId, byte[] enveloppe) =>
        EncoderCore(viewerId, enveloppe, AttributFiable);

    /// <summary>Trame datagramme : enveloppe réduite en 0xF8 avec AttributDatagramme.</summary>
    public static byte[] EncoderDatagramme(string viewerId, byte[] enveloppe) =>
        EncoderCore(viewerId, enveloppe, AttributDatagramme);

    private static byte[] EncoderCore(string viewerId, byte[] enveloppe, byte? attributs)
    {
        ArgumentNullException.ThrowIfNull(viewerId);
        ArgumentNullException.ThrowIfNull(enveloppe);
        if (!EstViewerIdValide(viewerId, out var octets))
            throw new ArgumentException(
                $"viewerId de routage invalide : « {viewerId} ».", nameof(viewerId));

        // For example, id "abc" in v2 with a 100-byte envelope gives 2+3+1+100 = 106 bytes.
        var surcout = attributs is null ? 0 : SurcoutV2;
        var trame = new byte[2 + octets.Length + surcout + enveloppe.Length];
        trame[0] = attributs is null ? Marqueur : MarqueurV2;
        // The length fits in one byte because validation capped it at ViewerIdMax (64).
        trame[1] = (byte)octets.Length;
        Buffer.BlockCopy(octets, 0, trame, 2, octets.Length);
        if (attributs is { } recu) trame[2 + octets.Length] = recu;
        Buffer.BlockCopy(enveloppe, 0, trame, 2 + octets.Length + surcout, enveloppe.Length);
        return trame;
    }

    /// <summary>
    /// Retire l’étiquette en tête. <c>false</c> ⇒ la trame n’est pas étiquetée. 0xF7 et 0xF8 sont
    /// tous deux reconnus.
    /// </summary>
    public static bool TrySplit(ReadOnlySpan<byte> trame, out string viewerId, out byte[] enveloppe) =>
        TrySplit(trame, out viewerId, out enveloppe, out _);

    /// <summary>
    /// Variante v2 : <paramref name="imageCle"/> n’a de sens qu’avec 0xF8.
    /// Avec 0xF7, il reste <c>null</c>.
    /// </summary>
    public static bool TrySplit(
        ReadOnlySpan<byte> trame, out string viewerId, out byte[] enveloppe, out bool? imageCle) =>
        TrySplit(trame, out viewerId, out enveloppe, out imageCle, out _);

    /// <summary>
    /// Variante audio : <paramref name="estAudio"/> sort avec le drapeau.
    /// </summary>
    public static bool TrySplit(
        ReadOnlySpan<byte> trame, out string viewerId, out byte[] enveloppe, out bool? imageCle, out bool estAudio) =>
        TrySplit(trame, out viewerId, out enveloppe, out imageCle, out estAudio, out _);

    /// <summary>Variante fiable (sidecar) : <paramref name="estFiable"/> désigne le transport ordonné.</summary>
    public static bool TrySplit(
        ReadOnlySpan<byte> trame, out string viewerId, out byte[] enveloppe,
        out bool? imageCle, out bool estAudio, out bool estFiable) =>
        TrySplit(trame, out viewerId, out enveloppe, out imageCle, out estAudio, out estFiable, out _);

    /// <summary>
    /// Variante datagramme : <paramref name="estDatagramme"/> désigne l’enveloppe réduite.
    /// </summary>
    public static bool TrySplit(
        ReadOnlySpan<byte> trame, out string viewerId, out byte[] enveloppe,
        out bool? imageCle, out bool estAudio, out bool estFiable, out bool estDatagramme)
    {
        estDatagramme = false;
        estFiable = false;
        estAudio = false;
        viewerId = ""; enveloppe = Array.Empty<byte>(); imageCle = null;
        // These floors make trame[1] readable before the full length check below. A too-short
        // frame returns false and never throws.
        var v1 = trame.Length >= 2 && trame[0] == Marqueur;
        var v2 = trame.Length >= 3 && trame[0] == MarqueurV2;
        if (!v1 && !v2) return false;
        var longueur = trame[1];
        var surcout = v2 ? SurcoutV2 : 0;
        // A length byte outside 1..64, or no room for the id, the attribute byte and the minimal
        // envelope, means the frame is not tagged.
        if (longueur < 1 || longueur > ViewerIdMax || trame.Length < 2 + longueur + surcout + EnveloppeMinimale) return false;

        var octets = trame.Slice(2, longueur);
        // This is the same byte range EstViewerIdValide enforces, so any id that Encoder accepts
        // splits back to the same string.
        foreach (var octet in octets)
            if (octet is < 0x21 or > 0x7E) return false; // ASCII imprimable, espace exclu

        viewerId = Encoding.ASCII.GetString(octets);
        if (v2)
        {
            var attributs = trame[2 + longueur];
            // Precedence is Fiable, then Datagramme, then Audio. For example, attributes 0x0C read
            // as reliable only, and 0x0A as datagram only.
            estFiable = (attributs & AttributFiable) != 0;
            estDatagramme = !estFiable && (attributs & AttributDatagramme) != 0;
            estAudio = !estFiable && !estDatagramme && (attributs & AttributAudio) != 0;
            // Le bit image clé n'a pas de sens pour une trame de sidecar, de datagramme ni d'audio.
            imageCle = estAudio || estFiable || estDatagramme ? null : (attributs & AttributImageCle) != 0;
        }
        // The envelope is copied out, so it stays valid after the caller reuses trame.
        enveloppe = trame.Slice(2 + longueur + surcout).ToArray();
        return true;
    }

    /// <summary>Un identifiant que le relais saura retrouver parmi les viewers connectés.</summary>
    private static bool EstViewerIdValide(string viewerId, out byte[] octets)
    {
        // UTF-8 turns a non-ASCII character into bytes of 0x80 or more, which fail the range
        // check. Encoding.ASCII would substitute '?' and let the id pass.
        octets = Encoding.UTF8.GetBytes(viewerId);
        // The limit counts encoded bytes, not characters.
        if (octets.Length is < 1 or > ViewerIdMax) return false;
        foreach (var octet in octets)
            if (octet is < 0x21 or > 0x7E) return false;
        return true;
    }
}
