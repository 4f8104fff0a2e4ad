using RalneRo.Media;
using Xunit;

namespace RalneRo.Tests.Media;

/// <summary>
/// Vidéo et son à travers FFmpeg 7.1, construit par scripts/construire-ffmpeg.sh et
/// désigné par RALNERO_FFMPEG_DIR. Sans lui, chaque test échoue en le disant.
/// </summary>
public sealed class MediaFFmpegTests
{
    private static void ExigerFFmpeg()
    {
        var dossier = Environment.GetEnvironmentVariable("RALNERO_FFMPEG_DIR");
        Assert.True(!string.IsNullOrWhiteSpace(dossier) && Directory.Exists(dossier),
            "RALNERO_FFMPEG_DIR doit désigner le dossier lib/ affiché par scripts/construire-ffmpeg.sh");
        Assert.True(FFmpegChargement.TenterChargement(), "FFmpeg 7.1 non chargé : " + FFmpegChargement.DernierEchec);
        Assert.StartsWith("7.1", FFmpegChargement.Version);
    }

    [Fact]
    public void ImageEncodeeParLibx264_SeDecodeALaMemeTaille()
    {
        ExigerFFmpeg();
        const int largeur = 320, hauteur = 240;
        // Moitié gauche rouge, moitié droite bleue (BGRA).
        var bgra = new byte[largeur * hauteur * 4];
        for (var i = 0; i < largeur * hauteur; i++)
        {
            var gauche = i % largeur < largeur / 2;
            bgra[i * 4] = gauche ? (byte)0 : (byte)255;
            bgra[i * 4 + 2] = gauche ? (byte)255 : (byte)0;
            bgra[i * 4 + 3] = 255;
        }

        using var encodeur = new EncodeurH264(largeur, hauteur, 30, 1_000_000, codecImpose: "libx264");
        var trame = encodeur.Encoder(bgra, largeur * 4);
        Assert.NotNull(trame);
        Assert.True(trame.EstImageCle);

        using var decodeur = new DecodeurH264(autoriserMateriel: false);
        Assert.Equal(1, decodeur.Nourrir(trame.Octets));
        Assert.Equal((largeur, hauteur), (decodeur.LargeurDerniere, decodeur.HauteurDerniere));

        var sortie = new byte[largeur * hauteur * 4];
        unsafe
        {
            fixed (byte* p = sortie) decodeur.CopierDerniere((nint)p, largeur * 4);
        }
        var milieu = hauteur / 2 * largeur;
        var rouge = (milieu + largeur / 4) * 4;
        var bleu = (milieu + largeur * 3 / 4) * 4;
        Assert.True(sortie[rouge + 2] > 200 && sortie[rouge] < 60, "moitié gauche non rouge");
        Assert.True(sortie[bleu] > 200 && sortie[bleu + 2] < 60, "moitié droite non bleue");
    }

    [Fact]
    public void SinusOpus_RevientALaMemeFrequence()
    {
        ExigerFFmpeg();
        // Voie gauche 1 kHz, voie droite 500 Hz : la fréquence et l'ordre des voies reviennent.
        const int trames = 5;
        var recues = new List<(uint Sequence, float[] Echantillons)>();
        using var encodeur = new EncodeurOpus(128_000);
        using var decodeur = new DecodeurOpus();
        for (var t = 0; t < trames; t++)
        {
            var trame = new float[FormatAudio.FloatsParTrame];
            for (var i = 0; i < FormatAudio.EchantillonsParTrame; i++)
            {
                var temps = (double)(t * FormatAudio.EchantillonsParTrame + i) / FormatAudio.Frequence;
                trame[2 * i] = (float)(0.5 * Math.Sin(2 * Math.PI * 1000 * temps));
                trame[2 * i + 1] = (float)(0.5 * Math.Sin(2 * Math.PI * 500 * temps));
            }
            foreach (var paquet in encodeur.Encoder(trame))
                decodeur.Decoder((uint)t, paquet, (sequence, echantillons) => recues.Add((sequence, echantillons)));
        }

        Assert.Equal(trames, recues.Count);
        var (derniereSequence, derniere) = recues[^1];
        Assert.Equal((uint)(trames - 1), derniereSequence);
        Assert.Equal(FormatAudio.FloatsParTrame, derniere.Length);
        // 20 ms : 40 passages par zéro à 1 kHz, 20 à 500 Hz.
        Assert.InRange(PassagesParZero(derniere, 0), 38, 42);
        Assert.InRange(PassagesParZero(derniere, 1), 18, 22);
    }

    private static int PassagesParZero(float[] entrelace, int voie)
    {
        var passages = 0;
        for (var i = voie + FormatAudio.Canaux; i < entrelace.Length; i += FormatAudio.Canaux)
        {
            if (entrelace[i - FormatAudio.Canaux] < 0 != entrelace[i] < 0) passages++;
        }
        return passages;
    }
}
