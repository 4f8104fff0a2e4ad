using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.Versioning;

namespace RalneRo.Host.Session.Lanceur;

/// <summary>
/// Jaquette réduite pour le contrôleur : <c>System.Drawing</c> n’existe que sous
/// Windows.
/// </summary>
[SupportedOSPlatform("windows")]
public sealed class ReductionJaquetteWindows : IReductionJaquette
{
    /// <summary>Au-delà de 16 Mio la source est écartée avant lecture.</summary>
    public const long TailleSourceMax = 16L * 1024 * 1024;

    /// <summary>300×450 = un ratio 2:3, celui des jaquettes côté contrôleur.</summary>
    public byte[]? Reduire(string chemin)
    {
        try
        {
            if (new FileInfo(chemin) is { Exists: false } || new FileInfo(chemin).Length > TailleSourceMax)
            {
                return null;
            }
            // Photographie en mémoire d’abord : la source n’est pas verrouillée et
            // le flux de l’image reste libre du disque le temps du calcul.
            using var source = new MemoryStream(File.ReadAllBytes(chemin));
            using var image = Image.FromStream(source, useEmbeddedColorManagement: false, validateImageData: true);
            var recadrage = Recadrage(image.Width, image.Height);
            using var jaquette = new Bitmap(Jaquettes.Largeur, Jaquettes.Hauteur, PixelFormat.Format24bppRgb);
            using (var graphique = Graphics.FromImage(jaquette))
            {
                graphique.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
                graphique.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.HighQuality;
                graphique.CompositingQuality = System.Drawing.Drawing2D.CompositingQuality.HighQuality;
                using var attributs = new ImageAttributes();
                attributs.SetWrapMode(System.Drawing.Drawing2D.WrapMode.TileFlipXY);
                graphique.DrawImage(
                    image,
                    new Rectangle(0, 0, Jaquettes.Largeur, Jaquettes.Hauteur),
                    recadrage.X,
                    recadrage.Y,
                    recadrage.Width,
                    recadrage.Height,
                    GraphicsUnit.Pixel,
                    attributs);
            }
            var codec = ImageCodecInfo.GetImageEncoders()
                .FirstOrDefault(c => c.FormatID == ImageFormat.Jpeg.Guid);
            if (codec is null)
            {
                return null;
            }
            using var qualite = new EncoderParameter(System.Drawing.Imaging.Encoder.Quality, 85L);
            using var parametres = new EncoderParameters(1) { Param = [qualite] };
            using var memoire = new MemoryStream();
            jaquette.Save(memoire, codec, parametres);
            return memoire.ToArray();
        }
        catch (Exception exception) when (
            exception is IOException
            or UnauthorizedAccessException
            or ArgumentException
            or OutOfMemoryException
            or System.Runtime.InteropServices.ExternalException)
        {
            // Source illisible ou corrompue : pas de jaquette.
            return null;
        }
    }

    /// <summary>
    /// Zone recadrée au ratio 2:3, centrée dans l’image source.
    /// </summary>
    internal static Rectangle Recadrage(int largeur, int hauteur)
    {
        if (largeur * 3 > hauteur * 2)
        {
            var l = hauteur * 2 / 3;
            return new((largeur - l) / 2, 0, l, hauteur);
        }
        var h = largeur * 3 / 2;
        return new(0, (hauteur - h) / 2, largeur, h);
    }
}
