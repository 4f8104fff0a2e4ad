/*
 * Salon fields are written and read with a one-byte length prefix followed by the field's bytes.
 * Callers pass one shared position by reference, so successive calls lay fields end to end in the
 * same buffer. The readers check the remaining length and the size limits, and return false on any
 * malformed field. The writers check nothing.
 */
using System.Buffers.Binary;
using System.Text;

namespace RalneRo.Protocol;

/// <summary>
/// Brique commune des messages de salon : identifiants (ASCII imprimable) et textes courts UTF-8.
/// </summary>
internal static class CodecSalon
{
    /// <summary>
    /// Throws on invalid byte sequences instead of substituting characters, which lets LireCourt
    /// reject them.
    /// </summary>
    private static readonly UTF8Encoding Strict = new(false, true);

    /// <param name="videPermis">Accepte le texte vide.</param>
    public static bool TexteCourtValide(string texte, int max, bool videPermis)
    {
        var octets = Encoding.UTF8.GetByteCount(texte);
        return octets <= max && (videPermis || octets > 0) && !CodecFichiers.ContientControle(texte);
    }

    public static void EcrireId(Span<byte> destination, ref int position, string id)
    {
        // Bytes go after the slot kept for the length byte: id "ab" at position 3 fills 4 and 5,
        // stores 2 at 3, and leaves position at 6.
        var ecrits = Encoding.ASCII.GetBytes(id.AsSpan(), destination[(position + 1)..]);
        destination[position] = (byte)ecrits;
        position += 1 + ecrits;
    }

    public static bool LireId(ReadOnlySpan<byte> source, ref int position, bool videPermis, [System.Diagnostics.CodeAnalysis.NotNullWhen(true)] out string? id)
    {
        id = null;
        if (source.Length - position < 1) return false;
        var longueur = source[position++];
        if (longueur > ProtocolLimits.MaxIdJeuSalonBytes || source.Length - position < longueur) return false;
        // An empty id yields "" and succeeds only when videPermis.
        if (longueur == 0) { id = ""; return videPermis; }
        id = Encoding.ASCII.GetString(source.Slice(position, longueur));
        position += longueur;
        return IdJeuSalon.EstValide(id);
    }

    public static void EcrireCourt(Span<byte> destination, ref int position, string texte)
    {
        var ecrits = Encoding.UTF8.GetBytes(texte.AsSpan(), destination[(position + 1)..]);
        destination[position] = (byte)ecrits;
        position += 1 + ecrits;
    }

    public static bool LireCourt(ReadOnlySpan<byte> source, ref int position, int max, bool videPermis, [System.Diagnostics.CodeAnalysis.NotNullWhen(true)] out string? texte)
    {
        texte = null;
        if (source.Length - position < 1) return false;
        var longueur = source[position++];
        // The max limit counts bytes, not characters.
        if (longueur > max || source.Length - position < longueur || (longueur == 0 && !videPermis)) return false;
        try { texte = Strict.GetString(source.Slice(position, longueur)); } catch (DecoderFallbackException) { return false; }
        position += longueur;
        return !CodecFichiers.ContientControle(texte);
    }
}
