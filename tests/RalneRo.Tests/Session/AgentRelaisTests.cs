using System.Net;
using System.Threading.Channels;
using Microsoft.Extensions.Logging.Abstractions;
using RalneRo.Controller.Client;
using RalneRo.Controller.Core.Machines;
using RalneRo.Controller.Core.Session;
using RalneRo.Host.Session.Decouverte;
using RalneRo.Host.Session.Interface;
using RalneRo.Host.Session.Local;
using RalneRo.Host.Session.Streaming;
using RalneRo.Media;
using RalneRo.Protocol;
using RalneRo.Protocol.Decouverte;
using RalneRo.Tests.Client;
using Xunit;

namespace RalneRo.Tests.Session;

/// <summary>
/// L'agent (<see cref="StreamingEngine"/> assemblé par <see cref="HostRuntime"/>) et une session
/// contrôleur de Controller.Client, joints par le remplaçant du relais ou par le serveur local.
/// </summary>
public sealed class AgentRelaisTests
{
    private static async Task<FrameDistante> ImageAsync(ControllerSession session, Channel<FrameDistante> images, Func<FrameDistante, bool> voulue)
    {
        using var delai = new CancellationTokenSource(AgentDeTest.Delai);
        while (true)
        {
            var image = await images.Reader.ReadAsync(delai.Token);
            session.RenduTermine();
            if (voulue(image)) return image;
        }
    }

    private static Channel<FrameDistante> Images(ControllerSession session)
    {
        var images = Channel.CreateUnbounded<FrameDistante>();
        session.FramePrete += f => images.Writer.TryWrite(f);
        AvaloniaDeTest.Initialiser();
        return images;
    }

    [Fact]
    public async Task Par_le_relais_les_images_arrivent_et_souris_et_touche_atteignent_l_ecran_a_l_echelle()
    {
        using var agent = new AgentDeTest(ControleRelais.Url);
        await using var session = new ControllerSession(ControleRelais.Url, agent.MachineId, [AgentDeTest.MotDePasse]);
        var images = Images(session);

        var premiere = await ImageAsync(session, images, _ => true);
        Assert.Equal((640, 360, FrameFormat.Jpeg), (premiere.Largeur, premiere.Hauteur, premiere.Format));
        using var hote = new HoteLocalDirect(agent.Runtime);
        Assert.Equal(EtatConnexion.Connecte, hote.Instantane.Connexion);
        Assert.Single(hote.Instantane.Controleurs);

        // Image réduite de moitié : un point de l'image vaut deux pixels de l'écran.
        session.AppliquerPreset(new PresetVideo("essai", "Essai", 32, 80, 30, 50));
        await ImageAsync(session, images, f => f.Largeur == 320);
        session.EnvoyerSouris(100, 50);
        session.EnvoyerTouche(0x41, true);

        Assert.Equal("Entrée (simulée) : souris (200,100)", await agent.Entrees.AttendreAsync("Entrée (simulée) : souris"));
        Assert.Equal("Entrée (simulée) : touche 0x41 pressée", await agent.Entrees.AttendreAsync("Entrée (simulée) : touche"));
    }

    [Fact]
    public async Task Par_le_relais_les_images_H264_arrivent_avec_FFmpeg()
    {
        if (!FFmpegChargement.TenterChargement())
            Assert.Skip("FFmpeg 7.1 absent (RALNERO_FFMPEG_DIR, scripts/construire-ffmpeg.sh) : " + FFmpegChargement.DernierEchec);
        using var agent = new AgentDeTest(ControleRelais.Url, codecs: ["h264"]);
        await using var session = new ControllerSession(ControleRelais.Url, agent.MachineId, [AgentDeTest.MotDePasse]);

        var image = await ImageAsync(session, Images(session), f => f.Format != FrameFormat.Jpeg);

        Assert.Equal((640, 360, FrameFormat.H264), (image.Largeur, image.Hauteur, image.Format));
    }

    [Fact]
    public async Task Un_mauvais_mot_de_passe_est_refuse_sans_canal()
    {
        using var agent = new AgentDeTest(ControleRelais.Url);
        var refus = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        await using var session = new ControllerSession(ControleRelais.Url, agent.MachineId, ["mauvais"]);
        session.MotDePasseRefuse += () => refus.TrySetResult();

        await refus.Task.WaitAsync(AgentDeTest.Delai);

        Assert.Equal(EtatSession.Echec, session.Etat);
        Assert.Equal(0, agent.Runtime.Moteur.CanauxEtablis);
    }

    [Fact]
    public async Task Le_son_demande_par_le_controleur_demarre_puis_arrete_la_capture_de_l_hote()
    {
        if (EncodeurOpus.Tester() is { } motif)
            Assert.Skip("Opus indisponible (FFmpeg 7.1 avec libopus) : " + motif);
        using var agent = new AgentDeTest(ControleRelais.Url, son: new CaptureSilence());
        await using var session = new ControllerSession(ControleRelais.Url, agent.MachineId, [AgentDeTest.MotDePasse]);
        await AgentDeTest.AttendreQueAsync(() => session.Chiffre);

        session.DefinirSon(true);
        await AgentDeTest.AttendreQueAsync(() => agent.Runtime.Moteur.SonEnCours);
        session.DefinirSon(false);
        await AgentDeTest.AttendreQueAsync(() => !agent.Runtime.Moteur.SonEnCours);
    }

    [Fact]
    public async Task Par_adresse_IP_le_serveur_local_sert_le_controleur_sans_relais()
    {
        int port = AgentDeTest.PortLibre();
        AgentDeTest? poste = null;
        using var local = new ServeurLocal(() => new PosteLocalInfo(poste!.MachineId, "AgentDeTest", "Linux", "1.0"),
            NullLogger.Instance, new IPEndPoint(IPAddress.Loopback, port));
        local.Definir(true);
        await AgentDeTest.AttendreQueAsync(() => local.Actif);
        // Relais injoignable : le poste reste joignable sur le réseau local.
        using var agent = poste = new AgentDeTest($"http://127.0.0.1:{AgentDeTest.PortLibre()}", local: local);
        await using var session = new ControllerSession($"http://127.0.0.1:{port}", agent.MachineId, [AgentDeTest.MotDePasse]);

        var image = await ImageAsync(session, Images(session), _ => true);
        session.EnvoyerTouche(0x42, true);

        Assert.Equal(FrameFormat.Jpeg, image.Format);
        Assert.StartsWith("lan-", Assert.Single(agent.Runtime.Moteur.Controlleurs));
        Assert.Equal("Entrée (simulée) : touche 0x42 pressée", await agent.Entrees.AttendreAsync("Entrée (simulée) : touche"));
    }

    [Fact]
    public async Task La_decouverte_sur_le_reseau_local_trouve_le_poste()
    {
        int port = AgentDeTest.PortLibre(System.Net.Sockets.SocketType.Dgram);
        using var repondeur = new RepondeurDecouverte(() => new ReponseDecouverte("123456789", "AgentDeTest", "Linux", "1.0", 0),
            NullLogger.Instance, new IPEndPoint(IPAddress.Loopback, port));
        repondeur.Definir(true);
        await AgentDeTest.AttendreQueAsync(() => repondeur.PortLie != 0);

        var postes = await RechercheReseauLocal.RechercherAsync([new IPEndPoint(IPAddress.Loopback, port)], TimeSpan.FromSeconds(2));

        Assert.Equal(("123456789", "AgentDeTest"), (Assert.Single(postes).MachineId, postes[0].Nom));
    }
}
