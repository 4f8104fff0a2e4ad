namespace RalneRo.Host.Session.Capture;

/// <summary>Application de la rotation physique du moniteur sur l'image capturée, côté <b>CPU</b>.</summary>
public static partial class RotationCapture
{
    private const int Tuile = 32;

    /// <summary>Dimensions de l'image <b>une fois pivotée</b> par <paramref name="rotation"/> (inversées en portrait).</summary>
    public static (int Largeur, int Hauteur) Dimensions(int largeurNative, int hauteurNative, RotationEcran rotation)
        => rotation is RotationEcran.Quart or RotationEcran.TroisQuarts
            ? (hauteurNative, largeurNative) : (largeurNative, hauteurNative);

    /// <summary>Copie <paramref name="source"/> (<c>largeurSource * hauteurSource * 4</c> octets BGRA) dans
    /// <paramref name="destination"/> en appliquant <paramref name="rotation"/>.</summary>
    public static unsafe void Copier(
        ReadOnlySpan<byte> source, int largeurSource, int hauteurSource,
        RotationEcran rotation, Span<byte> destination)
    {
        // Checked before pinning: a 1920x1080 source needs at least 1920*1080*4 = 8,294,400 bytes.
        // Larger spans are accepted.
        if (source.Length < largeurSource * hauteurSource * 4)
            throw new ArgumentException("Image source trop petite.", nameof(source));

        // The stride passed is largeurSource * 4, so source rows are taken as tightly packed with
        // no padding between them.
        fixed (byte* pSource = &source.GetPinnableReference())
            Copier(pSource, largeurSource * 4, largeurSource, hauteurSource, rotation, destination);
    }
}
