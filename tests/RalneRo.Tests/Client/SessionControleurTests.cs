using Xunit;
using System.Threading.Channels;
using Avalonia.Media.Imaging;
using RalneRo.Controller.Client;
using RalneRo.Controller.Client.Micro;
using RalneRo.Controller.Core.Session;
using RalneRo.Media;
using RalneRo.Protocol;
using RalneRo.Protocol.Comptes;
using RalneRo.Protocol.Control;
using RalneRo.Protocol.E2E;
using SkiaSharp;

namespace RalneRo.Tests.Client;

public sealed class SessionControleurTests
{
    private static readonly TimeSpan Delai = TimeSpan.FromSeconds(15);

    [Fact]
    public async Task Le_bon_mot_de_passe_parmi_les_candidats_ouvre_le_canal_chiffre()
    {
        await using var hote = HoteDeTest.Demarrer("cheval-correct");
        await using var session = new ControllerSession(hote.Url, HoteDeTest.Machine, ["mauvais", "cheval-correct"]);

        await hote.Canal.Task.WaitAsync(Delai);
        var annonce = await hote.Controles.Reader.ReadAsync().AsTask().WaitAsync(Delai);

        Assert.IsType<DecodeursMessage>(annonce);
        Assert.True(session.Chiffre);
        Assert.Equal(EtatSession.ChiffreAttenteImage, session.Etat);
    }

    [Fact]
    public async Task Un_mauvais_mot_de_passe_est_refuse_sans_canal()
    {
        await using var hote = HoteDeTest.Demarrer("cheval-correct");
        var refus = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        await using var session = new ControllerSession(hote.Url, HoteDeTest.Machine, ["mauvais"]);
        session.MotDePasseRefuse += () => refus.TrySetResult();

        await refus.Task.WaitAsync(Delai);

        Assert.Equal(EtatSession.Echec, session.Etat);
        Assert.False(session.Chiffre);
        Assert.False(hote.Canal.Task.IsCompleted);

        // Refusée, la session libère encore tout : le fil de décodage s'arrête.
        await session.DisposeAsync();
        var filDecodage = (Thread)typeof(ControllerSession)
            .GetField("_filDecodage", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)!.GetValue(session)!;
        Assert.False(filDecodage.IsAlive);
    }

    [Fact]
    public async Task Un_agent_qui_repart_puis_revient_rouvre_un_nouveau_canal()
    {
        await using var hote = HoteDeTest.Demarrer("cheval-correct");
        await using var session = new ControllerSession(hote.Url, HoteDeTest.Machine, ["cheval-correct"]);
        var premier = await hote.Canal.Task.WaitAsync(Delai);
        var etats = Channel.CreateUnbounded<EtatSession>();
        session.EtatChange += e => etats.Writer.TryWrite(e);

        await hote.EnvoyerAsync(new AgentLeftMessage());
        while (await etats.Reader.ReadAsync().AsTask().WaitAsync(Delai) != EtatSession.AgentDeconnecte) { }
        Assert.False(session.Chiffre);
        hote.NouvelAgent();
        await hote.EnvoyerAsync(new AgentJoinedMessage());
        var second = await hote.Canal.Task.WaitAsync(Delai);

        Assert.NotSame(premier, second);
        session.EnvoyerSouris(5, 6);
        Assert.Equal(new MouseMoveMessage(5, 6), await hote.AttendreAsync(FluxE2E.Principal, m => m is MouseMoveMessage));
    }

    [Fact]
    public async Task Souris_et_clavier_partent_en_messages_binaires_du_protocole()
    {
        await using var hote = HoteDeTest.Demarrer("cheval-correct");
        await using var session = new ControllerSession(hote.Url, HoteDeTest.Machine, ["cheval-correct"]);
        await hote.Canal.Task.WaitAsync(Delai);

        session.EnvoyerSouris(12, -34);
        session.EnvoyerBoutonSouris((int)MouseButtonButton.Right, true);
        session.EnvoyerTouche(0x41, true);

        Assert.Equal(new MouseMoveMessage(12, -34), await hote.AttendreAsync(FluxE2E.Principal, m => m is MouseMoveMessage));
        Assert.Equal(new MouseButtonMessage(MouseButtonButton.Right, true), await hote.AttendreAsync(FluxE2E.Principal, m => m is MouseButtonMessage));
        Assert.Equal(new KeyMessage(0x41, true), await hote.AttendreAsync(FluxE2E.Principal, m => m is KeyMessage));
    }

    [Fact]
    public async Task Une_image_JPEG_arrive_decodee_dans_FramePrete()
    {
        AvaloniaDeTest.Initialiser();
        await using var hote = HoteDeTest.Demarrer("cheval-correct");
        await using var session = new ControllerSession(hote.Url, HoteDeTest.Machine, ["cheval-correct"]);
        var images = Channel.CreateUnbounded<FrameDistante>();
        session.FramePrete += f => images.Writer.TryWrite(f);
        var canal = await hote.Canal.Task.WaitAsync(Delai);

        using var source = new SKBitmap(40, 24);
        source.Erase(SKColors.OrangeRed);
        var jpeg = source.Encode(SKEncodedImageFormat.Jpeg, 90).ToArray();
        await hote.EnvoyerAsync(canal.Encrypt(FrameMessage.Create(FrameFormat.Jpeg, 40, 24, jpeg).ToByteArray()));

        var image = await images.Reader.ReadAsync().AsTask().WaitAsync(Delai);
        Assert.Equal((40, 24, FrameFormat.Jpeg), (image.Bitmap.PixelSize.Width, image.Bitmap.PixelSize.Height, image.Format));
        Assert.Equal(EtatSession.Direct, session.Etat);
    }

    [Fact]
    public async Task Une_image_H264_arrive_decodee_dans_FramePrete()
    {
        if (!FFmpegChargement.TenterChargement())
            Assert.Skip("FFmpeg 7.1 absent (RALNERO_FFMPEG_DIR, scripts/construire-ffmpeg.sh) : " + FFmpegChargement.DernierEchec);
        AvaloniaDeTest.Initialiser();
        await using var hote = HoteDeTest.Demarrer("cheval-correct");
        await using var session = new ControllerSession(hote.Url, HoteDeTest.Machine, ["cheval-correct"]);
        var images = Channel.CreateUnbounded<FrameDistante>();
        session.FramePrete += f => images.Writer.TryWrite(f);
        var canal = await hote.Canal.Task.WaitAsync(Delai);
        await hote.EnvoyerAsync(new VideoSettingsAckMessage { Codec = "h264" });

        using var encodeur = new EncodeurH264(64, 48, 30, 1_000_000);
        var bgra = new byte[64 * 48 * 4];
        Array.Fill(bgra, (byte)0x80);
        for (var i = 0; i < 10 && images.Reader.Count == 0; i++)
        {
            if (encodeur.Encoder(bgra, 64 * 4) is { } trame)
                await hote.EnvoyerAsync(canal.Encrypt(FrameMessage.Create(FrameFormat.H264, 64, 48, trame.Octets).ToByteArray()));
            await Task.Delay(50);
        }

        var image = await images.Reader.ReadAsync().AsTask().WaitAsync(Delai);
        Assert.IsType<WriteableBitmap>(image.Bitmap);
        Assert.Equal((64, 48, FrameFormat.H264), (image.Largeur, image.Hauteur, image.Format));
    }

    /// <summary>Micro silencieux : un bloc de 20 ms toutes les 20 ms, comme une vraie capture.</summary>
    private sealed class MicroMuet : ICaptureMicro
    {
        private Timer? _minuteur;
        public int Demarrages;

        public void Demarrer(Action<ReadOnlySpan<float>> surEchantillons, Action<string> surEchec)
        {
            Demarrages++;
            _minuteur = new Timer(_ => surEchantillons(new float[960]), null, 0, 20);
        }

        public void Arreter() => _minuteur?.Dispose();
        public void Dispose() => _minuteur?.Dispose();
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public async Task Le_micro_part_quand_l_hote_l_accepte_et_que_la_licence_le_permet(bool licenceMicro)
    {
        if (!FFmpegChargement.TenterChargement())
            Assert.Skip("FFmpeg 7.1 absent (RALNERO_FFMPEG_DIR, scripts/construire-ffmpeg.sh) : " + FFmpegChargement.DernierEchec);
        var capture = new MicroMuet();
        var fabrique = PlateformeControleur.FabriqueCaptureMicro;
        PlateformeControleur.FabriqueCaptureMicro = _ => capture;
        try
        {
            await using var hote = HoteDeTest.Demarrer("cheval-correct");
            await using var session = new ControllerSession(hote.Url, HoteDeTest.Machine, ["cheval-correct"])
            {
                Droits = licenceMicro ? new DroitsLicence { Options = [OptionsLicence.Micro] } : DroitsLicence.GratuitParDefaut,
            };
            var applique = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
            session.ReglageAgentChange += _ => applique.TrySetResult();
            await hote.Canal.Task.WaitAsync(Delai);

            await hote.EnvoyerAsync(new VideoSettingsAckMessage { Micro = true });
            await applique.Task.WaitAsync(Delai);

            Assert.Equal(licenceMicro, session.MicroDisponible);
            Assert.Equal(licenceMicro ? 1 : 0, capture.Demarrages);
            if (licenceMicro)
                Assert.IsType<MicroMessage>(await hote.AttendreAsync(FluxE2E.Micro, m => m is MicroMessage));
        }
        finally
        {
            PlateformeControleur.FabriqueCaptureMicro = fabrique;
        }
    }
}
