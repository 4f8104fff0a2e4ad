namespace RalneRo.Host.Session.Capture;

/// <summary>Une image du bureau : <c>W x H</c> pixels, couleur sur 4 octets dans l'ordre <c>BGRA</c>.</summary>
/// <param name="Width">Largeur en pixels.</param>
/// <param name="Height">Hauteur en pixels.</param>
/// <param name="Bgra"><c>W * H * 4</c> octets, un pixel = <c>B G R A</c>.</param>
public sealed record CapturedScreen(int Width, int Height, byte[] Bgra)
{
    /// <summary>Numéro de version de la capture (cf. <see cref="VersionsCapture"/>).</summary>
    public long Version { get; init; }

    /// <summary><see langword="true"/> si l'image semble valable : dimensions strictement positives, tampon de la bonne taille.</summary>
    public bool EstCoherent => Width > 0 && Height > 0 && Bgra.Length == Width * Height * 4;

    /// <summary>Luminosité moyenne de l'image (max(r, g, b) échantillonné tous les 256 octets), <b>ou
    /// <see langword="null"/> si l'image n'est pas cohérente</b> (cf. <see cref="EstCoherent"/>).</summary>
    public double? LuminanceEchantillonnee()
    {
        // An incoherent image yields null rather than a value computed from a buffer of the wrong
        // size.
        if (!EstCoherent) return null;
        long somme = 0; int comptes = 0;
        // Stepping 256 bytes keeps p on a pixel's blue byte, because 256 is a multiple of 4, so
        // every 64th pixel is read and alpha is ignored. A 1920x1080 image (8,294,400 bytes) gives
        // 32,400 samples.
        for (var p = 0; p + 2 < Bgra.Length; p += 256) { somme += Math.Max(Bgra[p], Math.Max(Bgra[p + 1], Bgra[p + 2])); comptes++; }
        return comptes == 0 ? 0 : (double)somme / comptes;
    }
}
