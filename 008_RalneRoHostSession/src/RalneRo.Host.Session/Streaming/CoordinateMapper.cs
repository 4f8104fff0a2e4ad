using RalneRo.Protocol;

namespace RalneRo.Host.Session.Streaming;

/// <summary>
/// Correspondance côté hôte d'un point de l'image envoyée (réduite selon
/// l'échelle) vers l'écran global : origine du moniteur capturé, puis
/// agrandissement inverse de la réduction.
/// </summary>
internal static class CoordinateMapper
{
    public static (int X, int Y) MapFrameToScreen(int frameX, int frameY, int scale, MonitorInfo moniteur)
    {
        var (largeur, hauteur) = FrameEncoder.DimensionsReduites(moniteur.Width, moniteur.Height, Math.Clamp(scale, 1, 100));
        return (moniteur.X + Agrandir(frameX, largeur, moniteur.Width),
                moniteur.Y + Agrandir(frameY, hauteur, moniteur.Height));
    }

    /// <summary>Position dans l'image de <paramref name="image"/> pixels ramenée
    /// à l'écran de <paramref name="ecran"/> pixels, bornée à l'écran.</summary>
    private static int Agrandir(int position, int image, int ecran)
    {
        if (image <= 1 || ecran <= 1) return 0;
        var point = (int)Math.Round(Math.Clamp(position, 0, image - 1) * (double)(ecran - 1) / (image - 1));
        return Math.Clamp(point, 0, ecran - 1);
    }
}
