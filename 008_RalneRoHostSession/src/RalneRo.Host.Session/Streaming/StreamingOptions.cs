using System.Net.WebSockets;
using System.Runtime.InteropServices;
using RalneRo.Controller.Client.Fichiers;
using RalneRo.Controller.Client.PressePapiers;
using RalneRo.Host.Session.Attache;
using RalneRo.Host.Session.Audio;
using RalneRo.Host.Session.Bureau;
using RalneRo.Host.Session.Capture;
using RalneRo.Host.Session.Input;
using RalneRo.Host.Session.Lanceur;
using RalneRo.Host.Session.Manette;
using RalneRo.Host.Session.Micro;
using RalneRo.Host.Session.Service;
using RalneRo.Media;
using RalneRo.Protocol;
using RalneRo.Transport;
using Microsoft.Extensions.Logging;

namespace RalneRo.Host.Session.Streaming;

/// <summary>
/// Options du <see cref="StreamingEngine"/> : composants injectés (sinon ceux
/// de l'OS), délais de connexion au relais et fabriques des sous-systèmes. Un
/// composant laissé <c>null</c> prend la valeur par défaut de la plateforme.
/// </summary>
public sealed class StreamingOptions
{
    // -- Composants --
    public IScreenCapturer? Capturer { get; init; }
    public IInputSimulator? Entree { get; init; }
    public ILogger? Logger { get; init; }
    public ISasProvider? Sas { get; init; }
    public IBureauSuivi? Bureau { get; init; }

    /// <summary>Session Windows servie par un agent secondaire (route <c>/agent/N</c>) ;
    /// <c>null</c> pour l'agent console.</summary>
    public int? SessionWindows { get; init; }

    /// <summary>Sessions de bureau annoncées aux contrôleurs ; <c>null</c> = pas d'annonce.</summary>
    public Func<IReadOnlyList<SessionBureau>>? FournisseurSessions { get; init; }

    // -- Réseau et routes --
    public Func<IPrise>? FabriquePriseUdp { get; init; }
    public OptionsLiaison? OptionsLiaison { get; init; }
    public IContexteRelaisSession? RelaisSession { get; init; }
    public Func<double>? AleaRelaisSession { get; init; }
    public IResolutionRelais? ResolutionRelais { get; init; }
    public Func<Uri, WebSocket>? UsineWebSocket { get; init; }

    // -- Délais --
    public TimeSpan DelaiReconnexionInitial { get; init; } = TimeSpan.FromSeconds(1);
    public TimeSpan DelaiReconnexionMax { get; init; } = TimeSpan.FromSeconds(30);

    /// <summary>Étalement aléatoire du départ vers un autre relais quand le sien est vidé.</summary>
    public TimeSpan AleaChangementRelais { get; init; } = TimeSpan.FromSeconds(5);

    /// <summary>Durée après laquelle une connexion est tenue pour saine, même fermée sans motif.</summary>
    public TimeSpan DureeConnexionSaine { get; init; } = TimeSpan.FromSeconds(30);

    public TimeSpan DelaiConnexionRelais { get; init; } = TimeSpan.FromSeconds(10);
    public TimeSpan KeepAlive { get; init; } = TimeSpan.FromSeconds(15);
    public TimeSpan DelaiMonteeCodec { get; init; } = TimeSpan.FromSeconds(5);

    /// <summary>Sans contrôleur depuis ce délai, l'encodeur et la capture GPU sont libérés.</summary>
    public TimeSpan DelaiLiberationGpu { get; init; } = TimeSpan.FromSeconds(30);

    /// <summary>Capture sans image en session Bureau à distance au-delà de ce délai : client réduit.</summary>
    public TimeSpan DelaiSansImageClientRdp { get; init; } = TimeSpan.FromSeconds(5);

    public TimeSpan PeriodeCurseur { get; init; } = TimeSpan.FromMilliseconds(200);

    // -- Identité annoncée (hello, découverte) --
    public string Version { get; init; } = VersionAgent.Courante;
    public string Os { get; init; } = NomOs();

    // -- Vidéo et fabriques --
    /// <summary>Encodeurs vidéo proposés ; <c>null</c> = H.264 si FFmpeg se charge (sondes H.265/AV1 en plus).</summary>
    public IReadOnlyList<string>? CodecsVideo { get; init; }

    /// <summary>(codec, largeur, hauteur, fps, débit bit/s) → encodeur.</summary>
    public Func<string, int, int, int, long, IEncodeurVideo>? FabriqueEncodeurVideo { get; init; }

    public Func<SurveillantPressePapiers?>? FabriquePressePapiers { get; init; }
    public Func<ISystemeFichiers>? FabriqueSystemeFichiers { get; init; }
    public Func<DependancesSalon>? FabriqueSalon { get; init; }
    public Func<IBusManettes>? FabriqueManettes { get; init; }
    public Func<ILogger, MicroHote>? FabriqueMicro { get; init; }
    public Func<ICaptureAudio>? FabriqueCaptureAudio { get; init; }

    // -- Curseur --
    public Func<bool?>? LecteurCurseur { get; init; }
    public Func<FormeCurseur?>? LecteurFormeCurseur { get; init; }
    public Func<string?>? DescriptionCurseur { get; init; }

    private static string NomOs() =>
        OperatingSystem.IsWindows() ? "Windows"
        : OperatingSystem.IsLinux() ? "Linux"
        : OperatingSystem.IsMacOS() ? "macOS"
        : RuntimeInformation.OSDescription;
}
