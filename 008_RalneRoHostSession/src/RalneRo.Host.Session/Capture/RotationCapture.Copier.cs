namespace RalneRo.Host.Session.Capture;

public static partial class RotationCapture
{
    /// <summary>Copie l'image BGRA de <paramref name="source"/> (lignes de <paramref name="pasSource"/>
    /// octets, comme le <c>RowPitch</c> d'une texture mappée) dans <paramref name="destination"/>, pivotée
    /// par <paramref name="rotation"/> : <see cref="RotationEcran.Quart"/> tourne l'image d'un quart de tour
    /// dans le sens horaire (comme la duplication DXGI la présente en <c>ROTATE90</c>),
    /// <see cref="RotationEcran.TroisQuarts"/> dans l'autre sens. Parcours par tuiles, pour le cache.</summary>
    public static unsafe void Copier(
        byte* source, int pasSource, int largeurSource, int hauteurSource,
        RotationEcran rotation, Span<byte> destination)
    {
        var (largeur, hauteur) = Dimensions(largeurSource, hauteurSource, rotation);
        if (destination.Length < largeur * hauteur * 4)
            throw new ArgumentException("Image destination trop petite.", nameof(destination));

        fixed (byte* pDestination = &destination.GetPinnableReference())
        {
            var dst = (uint*)pDestination;
            for (int ty = 0; ty < hauteur; ty += Tuile)
            for (int tx = 0; tx < largeur; tx += Tuile)
            {
                int finY = Math.Min(ty + Tuile, hauteur), finX = Math.Min(tx + Tuile, largeur);
                for (int y = ty; y < finY; y++)
                {
                    var ligne = dst + (long)y * largeur;
                    for (int x = tx; x < finX; x++)
                    {
                        var (sx, sy) = rotation switch
                        {
                            RotationEcran.Quart => (y, hauteurSource - 1 - x),
                            RotationEcran.Demi => (largeurSource - 1 - x, hauteurSource - 1 - y),
                            RotationEcran.TroisQuarts => (largeurSource - 1 - y, x),
                            _ => (x, y),
                        };
                        ligne[x] = *(uint*)(source + (long)sy * pasSource + sx * 4L);
                    }
                }
            }
        }
    }
}
