namespace RalneRo.Protocol;

/// <summary>
/// Noms des codecs négociés entre l'hôte (encodeurs) et les contrôleurs (décodeurs).
/// Le JPEG est le secours toujours disponible.
/// </summary>
public static class CodecsVideo
{
    public const string Av1 = "av1";
    public const string H265 = "h265";
    public const string H264 = "h264";
    public const string Jpeg = "jpeg";

    /// <summary>Codecs connus, du plus préféré au secours.</summary>
    public static readonly string[] ParPreference = [Av1, H265, H264, Jpeg];

    /// <summary>Vrai pour un nom de codec connu.</summary>
    public static bool EstConnu(string codec) => Array.IndexOf(ParPreference, codec) >= 0;

    /// <summary>Vrai pour un codec vidéo connu (tout sauf le JPEG).</summary>
    public static bool EstVideo(string codec) => codec != Jpeg && EstConnu(codec);

    /// <summary>
    /// Meilleur codec commun aux <paramref name="encodeurs"/> et à chaque liste de
    /// <paramref name="decodeurs"/> (une par contrôleur) ; le JPEG à défaut.
    /// </summary>
    public static string Choisir(IEnumerable<string> encodeurs, IEnumerable<IReadOnlyList<string>> decodeurs)
    {
        ArgumentNullException.ThrowIfNull(encodeurs);
        ArgumentNullException.ThrowIfNull(decodeurs);
        var listes = decodeurs.ToList();
        foreach (var codec in ParPreference)
        {
            if (encodeurs.Contains(codec) && listes.All(l => l.Contains(codec)))
                return codec;
        }
        return Jpeg;
    }
}
