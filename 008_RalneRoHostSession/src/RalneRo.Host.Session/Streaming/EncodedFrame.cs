/*
 * Turns a captured BGRA screen into a JPEG frame record. Encode validates the scale and the
 * capture, then computes the target size with DimensionsReduites. It downsamples by area averaging
 * through ReduireZone only when that size differs from the source, then hands the pixels to the
 * Windows or the SkiaSharp JPEG path. Both paths pin the pixel array while the native side reads
 * it and release the pin in finally.
 */
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using RalneRo.Host.Session.Capture;
using RalneRo.Protocol;
using SkiaSharp;

namespace RalneRo.Host.Session.Streaming;

/// <summary>
/// Image encodée prête pour l'enveloppe chiffrée. Sa sérialisation en clair
/// est un message protocole <c>DataMessage</c>.
/// </summary>
public sealed record EncodedFrame(FrameFormat Format, int Largeur, int Hauteur, byte[] Image)
{
    public byte[] VersMessageClair() => FrameMessage.Create(Format, Largeur, Hauteur, Image).ToByteArray();
}

/// <summary>
/// Encodage CPU de la trame capturée : redimensionnement optionnel (moyenne
/// par zones) puis JPEG. Sous Windows, le JPEG passe par
/// <c>System.Drawing.Bitmap</c> ; ailleurs, par SkiaSharp.
/// </summary>
public static class FrameEncoder
{
    /// <summary>
    /// Dimensions cibles pour un facteur d'échelle entre 1 et 100 % (100 %
    /// conserve la source).
    /// </summary>
    public static (int Largeur, int Hauteur) DimensionsReduites(int largeur, int hauteur, int scale)
    {
        ArgumentOutOfRangeException.ThrowIfLessThan(scale, 1);
        ArgumentOutOfRangeException.ThrowIfGreaterThan(scale, 100);
        // Worked values: 1920 × 1080 at 50 % gives 960 × 540; a width of 3 at 50 % is 1.5, rounded
        // away from zero to 2; a width of 1 at 1 % rounds to 0 and Math.Max lifts it to 1, so no
        // dimension comes out as zero.
        return (Math.Max(1, (int)Math.Round(largeur * scale / 100.0, MidpointRounding.AwayFromZero)),
            Math.Max(1, (int)Math.Round(hauteur * scale / 100.0, MidpointRounding.AwayFromZero)));
    }

    /// <summary>
    /// Encode (et réduit si besoin) la trame capturée.
    /// </summary>
    /// <param name="scale">Échelle 1–100 %.</param>
    /// <param name="qualite">Qualité JPEG 1–100.</param>
    public static EncodedFrame Encode(CapturedScreen source, int scale, int qualite)
    {
        ArgumentNullException.ThrowIfNull(source);
        ArgumentOutOfRangeException.ThrowIfLessThan(scale, 1);
        ArgumentOutOfRangeException.ThrowIfGreaterThan(scale, 100);
        if (!source.EstCoherent)
            throw new ArgumentException("Capture incohérente (buffer ≠ largeur × hauteur × 4).", nameof(source));

        var (cibleLargeur, cibleHauteur) = DimensionsReduites(source.Width, source.Height, scale);
        // At 100 %, or when rounding gives back the source size, the capture's own array reference
        // is passed on, so the encoder reads the source buffer directly.
        var pixels = cibleLargeur == source.Width && cibleHauteur == source.Height
            ? source.Bgra
            : ReduireZone(source.Bgra, source.Width, source.Height, cibleLargeur, cibleHauteur);

        // Quality is clamped rather than rejected, unlike scale: 0 becomes 1 and 150 becomes 100.
        var q = Math.Clamp(qualite, 1, 100);
        return new EncodedFrame(FrameFormat.Jpeg, cibleLargeur, cibleHauteur,
            OperatingSystem.IsWindows() ? EncoderJpeg(pixels, cibleLargeur, cibleHauteur, q)
                : EncoderJpegSkia(pixels, cibleLargeur, cibleHauteur, q));
    }

    /// <summary>
    /// Redimensionnement par moyenne des pixels sur chaque zone cible.
    /// </summary>
    public static byte[] ReduireZone(byte[] source, int largeur, int hauteur, int cibleLargeur, int cibleHauteur)
    {
        // Each axis gets target+1 boundaries, and target pixel i covers source range [bornes[i],
        // bornes[i+1]). Bornes(5, 2) gives [0, 2, 5]: column 0 averages source columns 0–1 and
        // column 1 averages columns 2–4. When the target does not exceed the source, every range
        // holds at least one pixel, so nombre is not zero at the division.
        var bornesX = Bornes(largeur, cibleLargeur);
        var bornesY = Bornes(hauteur, cibleHauteur);
        var resultat = new byte[cibleLargeur * cibleHauteur * 4];
        for (var y = 0; y < cibleHauteur; y++)
        {
            for (var x = 0; x < cibleLargeur; x++)
            {
                int sommeB = 0, sommeV = 0, sommeR = 0, nombre = 0;
                for (var sy = bornesY[y]; sy < bornesY[y + 1]; sy++)
                {
                    // Byte offset of the zone's first pixel on source row sy; the inner loop then
                    // advances 4 bytes per pixel.
                    var index = (sy * largeur + bornesX[x]) * 4;
                    for (var sx = bornesX[x]; sx < bornesX[x + 1]; sx++, index += 4)
                    {
                        // Bytes are read in B, G, R order; source alpha is ignored and the output
                        // alpha is forced to 255 below. The integer division truncates each
                        // average.
                        sommeB += source[index];
                        sommeV += source[index + 1];
                        sommeR += source[index + 2];
                        nombre++;
                    }
                }
                var destination = (y * cibleLargeur + x) * 4;
                resultat[destination] = (byte)(sommeB / nombre);
                resultat[destination + 1] = (byte)(sommeV / nombre);
                resultat[destination + 2] = (byte)(sommeR / nombre);
                resultat[destination + 3] = 255;
            }
        }
        return resultat;
    }

    private static int[] Bornes(int total, int cible)
    {
        var bornes = new int[cible + 1];
        for (var i = 0; i <= cible; i++)
            bornes[i] = (int)((long)i * total / cible);
        return bornes;
    }

    [SupportedOSPlatform("windows")]
    private static byte[] EncoderJpeg(byte[] bgra, int largeur, int hauteur, int qualite)
    {
        // L'épinglage évite la copie du tampon.
        var poignee = GCHandle.Alloc(bgra, GCHandleType.Pinned);
        try
        {
            // The Bitmap wraps the pinned array with a stride of width × 4. The using declarations
            // end with the try block, so the bitmap is disposed before finally releases the pin.
            using var bitmap = new Bitmap(largeur, hauteur, largeur * 4, PixelFormat.Format32bppArgb,
                poignee.AddrOfPinnedObject());
            using var flux = new MemoryStream();
            // The JPEG encoder is looked up among the installed GDI+ codecs on every call.
            var codec = Array.Find(ImageCodecInfo.GetImageEncoders(), c => c.FormatID == ImageFormat.Jpeg.Guid)
                ?? throw new InvalidOperationException("Codec JPEG indisponible.");
            using var parametres = new EncoderParameter(Encoder.Quality, (long)qualite);
            using var encodeur = new EncoderParameters(1) { Param = [parametres] };
            bitmap.Save(flux, codec, encodeur);
            return flux.ToArray();
        }
        finally
        {
            poignee.Free();
        }
    }

    /// <summary>
    /// Encodage JPEG via SkiaSharp, utilisé hors Windows.
    /// </summary>
    private static byte[] EncoderJpegSkia(byte[] bgra, int largeur, int hauteur, int qualite)
    {
        // Declaring the pixels opaque makes Skia ignore the fourth byte of each BGRA pixel.
        var info = new SKImageInfo(largeur, hauteur, SKColorType.Bgra8888, SKAlphaType.Opaque);
        var poignee = GCHandle.Alloc(bgra, GCHandleType.Pinned);
        try
        {
            using var pixmap = new SKPixmap(info, poignee.AddrOfPinnedObject(), largeur * 4);
            // A null result from Skia is turned into an exception instead of an empty frame.
            using var donnees = pixmap.Encode(SKEncodedImageFormat.Jpeg, qualite)
                ?? throw new InvalidOperationException("Encodage JPEG (Skia) refusé.");
            return donnees.ToArray();
        }
        finally
        {
            poignee.Free();
        }
    }
}
