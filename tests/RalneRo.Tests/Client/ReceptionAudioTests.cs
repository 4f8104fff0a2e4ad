using Xunit;
using RalneRo.Controller.Client;
using RalneRo.Media;
using RalneRo.Protocol;

namespace RalneRo.Tests.Client;

public sealed class ReceptionAudioTests
{
    [Fact]
    public void L_Opus_recu_est_decode_dans_le_tampon_anti_gigue()
    {
        if (!FFmpegChargement.TenterChargement())
            Assert.Skip("FFmpeg 7.1 absent (RALNERO_FFMPEG_DIR, scripts/construire-ffmpeg.sh) : " + FFmpegChargement.DernierEchec);
        using var encodeur = new EncodeurOpus(64_000);
        using var reception = new ReceptionAudio(() => null, () => new DecodeurOpus());
        var trame = new float[1920];
        uint sequence = 0;
        for (var t = 0; t < 4; t++)
        {
            for (var i = 0; i < 960; i++)
                trame[2 * i] = trame[2 * i + 1] = 0.5f * MathF.Sin(2 * MathF.PI * 440 * (t * 960 + i) / 48_000f);
            foreach (var paquet in encodeur.Encoder(trame))
                reception.SurPaquet(new AudioMessage(AudioCodec.Opus48kStereo20ms, sequence++, paquet));
        }

        var lu = new float[1920];
        Assert.Equal(sequence, (uint)reception.PaquetsDecodes);
        Assert.True(reception.Tampon.Tirer(lu));
        Assert.Contains(lu, x => Math.Abs(x) > 0.01f);
    }
}
