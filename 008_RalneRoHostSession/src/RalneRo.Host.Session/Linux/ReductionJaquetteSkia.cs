using System;
using System.IO;
using RalneRo.Host.Session.Lanceur;
using SkiaSharp;

namespace RalneRo.Host.Session.Linux;

/// <summary>
/// Réduit les jaquettes en 300×450 avec SkiaSharp, car GDI+ n'existe pas sous
/// Linux. La source est limitée à 16 Mio. L'image est recadrée au centre au
/// ratio 2:3, sans rien étirer. Elle est rééchantillonnée avec Mitchell, puis
/// encodée en JPEG qualité 85.
/// </summary>
[System.Runtime.Versioning.SupportedOSPlatform("linux")]
internal sealed class ReductionJaquetteSkia : IReductionJaquette
{
    public byte[]? Reduire(string chemin)
    {
        try
        {
            var info = new FileInfo(chemin);
            // The size is checked before reading, so a file over 16 MiB is never loaded into
            // memory.
            if (!info.Exists || info.Length > 16 * 1024 * 1024)
            {
                return null;
            }
            // Decode returns null for data it cannot read, which is treated as no cover.
            using var source = SKBitmap.Decode(File.ReadAllBytes(chemin));
            if (source is null)
            {
                return null;
            }

            var (x, y, w, h) = Recadrage(source.Width, source.Height);
            using var cible = new SKBitmap(300, 450, SKColorType.Rgba8888, SKAlphaType.Opaque);
            using (var toile = new SKCanvas(cible))
            using (var image = SKImage.FromBitmap(source))
            {
                toile.DrawImage(image,
                    new SKRect(x, y, x + w, y + h),
                    new SKRect(0, 0, 300, 450),
                    new SKSamplingOptions(SKCubicResampler.Mitchell));
            }

            using var data = cible.Encode(SKEncodedImageFormat.Jpeg, 85);
            return data?.ToArray();
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or ArgumentException)
        {
            return null;
        }
    }

    /// <summary>Recadrage centré au ratio 2:3, bandes égales, rien d'étiré.</summary>
    internal static (int X, int Y, int Largeur, int Hauteur) Recadrage(int largeur, int hauteur)
    {
        // The cross-multiplication compares width/height with 2/3 without floating point. Example:
        // 1000×1000 gives width 666 and x = 167.
        if (largeur * 3 > hauteur * 2)
        {
            // Trop large : on coupe à gauche et à droite.
            var w = hauteur * 2 / 3;
            return ((largeur - w) / 2, 0, w, hauteur);
        }
        // This branch handles images that are too tall or exactly 2:3. Example: 600×1200 gives h =
        // 900 and y = 150.
        var h = largeur * 3 / 2;
        return (0, (hauteur - h) / 2, largeur, h);
    }
}
