/*
 * Maps a pointer position in a view to a pixel of a remote frame, and rejects points outside the
 * drawn image. ZoneImage places the image in the view, either keeping its ratio and centered or
 * stretched to fill it. VersFrame subtracts that offset and scales the rest onto the frame's pixel
 * range.
 */
using System;

namespace RalneRo.Controller.Core.Session;

/// <summary>Correspondance pointeur -> frame.</summary>
/// <remarks>Mode fidèle par défaut : l'image conserve son ratio et est centrée dans la vue. Le mode étiré remplit toute la vue et permet d'atteindre les bords de l'écran distant.</remarks>
public static class CoordinateMapper
{
    public static (int X, int Y)? VersFrame(double x, double y, double vueLargeur, double vueHauteur,
        int frameLargeur, int frameHauteur, bool etirer = false)
    {
        if (frameLargeur <= 0 || frameHauteur <= 0 || vueLargeur <= 0 || vueHauteur <= 0)
        {
            return null;
        }

        var (offsetX, offsetY, largeur, hauteur) = ZoneImage(vueLargeur, vueHauteur, frameLargeur, frameHauteur, etirer);
        var ramenéX = x - offsetX;
        var ramenéY = y - offsetY;
        // The upper bounds are exclusive, so a point exactly on the right or bottom edge returns
        // null.
        if (ramenéX < 0 || ramenéY < 0 || ramenéX >= largeur || ramenéY >= hauteur)
        {
            return null;
        }

        // Example: 50 across a 100-wide image on a 1920 frame gives 0.5 × 1919 = 959.5, which
        // rounds to 960.
        var frameX = (int)Math.Round(ramenéX / largeur * (frameLargeur - 1));
        var frameY = (int)Math.Round(ramenéY / hauteur * (frameHauteur - 1));
        return (Math.Clamp(frameX, 0, frameLargeur - 1), Math.Clamp(frameY, 0, frameHauteur - 1));
    }

    public static (double OffsetX, double OffsetY, double Largeur, double Hauteur) ZoneImage(
        double vueLargeur, double vueHauteur, int frameLargeur, int frameHauteur, bool etirer = false)
    {
        if (etirer)
        {
            return (0, 0, vueLargeur, vueHauteur);
        }

        // Example: a 800×600 view with a 1920×1080 frame gives scale 0.4167, an 800×450 image and
        // offset (0, 75).
        var échelle = Math.Min(vueLargeur / frameLargeur, vueHauteur / frameHauteur);
        var largeur = frameLargeur * échelle;
        var hauteur = frameHauteur * échelle;
        return ((vueLargeur - largeur) / 2, (vueHauteur - hauteur) / 2, largeur, hauteur);
    }
}
