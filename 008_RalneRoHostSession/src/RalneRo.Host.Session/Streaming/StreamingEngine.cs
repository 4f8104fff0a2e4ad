using System.Diagnostics;
using System.Globalization;
using System.Net.WebSockets;
using System.Text;
using System.Threading.Channels;
using RalneRo.Controller.Client.PressePapiers;
using RalneRo.Host.Session.Attache;
using RalneRo.Host.Session.Audio;
using RalneRo.Host.Session.Capture;
using RalneRo.Host.Session.Fichiers;
using RalneRo.Host.Session.Input;
using RalneRo.Host.Session.Linux;
using RalneRo.Host.Session.Bureau;
using RalneRo.Host.Session.Controle;
using RalneRo.Host.Session.Identity;
using RalneRo.Host.Session.Local;
using RalneRo.Host.Session.Lanceur;
using RalneRo.Host.Session.Manette;
using RalneRo.Host.Session.Micro;
using RalneRo.Host.Session.Service;
using RalneRo.Host.Session.Tunnels;
using RalneRo.Media;
using RalneRo.Protocol;
using RalneRo.Protocol.Control;
using RalneRo.Protocol.E2E;
using RalneRo.Transport;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace RalneRo.Host.Session.Streaming;

/// <summary>
/// Moteur de streaming de l'agent : une connexion WebSocket sortante vers le
/// relay, l'identité de l'hôte, puis la capture/injection ouvertes vers un
/// contrôleur branché sur CE relay.
///
/// Le relay relaie en aveugle : le contrôleur voit l'hôte « en ligne » (identité,
/// OS, version), reçoit les images et transmet les entrées. L'agent tient sa
/// connexion, se reconnecte en backoff exponentiel, et répond au flux (images
/// vers le contrôleur, entrées depuis le contrôleur).
/// </summary>
public sealed class StreamingEngine : IDisposable
{
    private const int TailleTamponLecture = 32768;
    private const int MaxPaquetOctets = 12582950;
    private const int EchecsVideoMax = 3;

    private readonly HostIdentity _identite;
    private readonly StreamingOptions _options;
    private readonly Microsoft.Extensions.Logging.ILogger _logger;
    private readonly IScreenCapturer _capturer;
    private readonly IInputSimulator _entree;
    private readonly EntreesPartagees _entrees;
    private readonly ISasProvider _sas;
    private readonly IBureauSuivi _bureau;
    private bool _bureauBranche;
    private readonly object _verrouMoniteurs = new();
    private readonly object _verrouDemarrage = new();
    private readonly SemaphoreSlim _lockEnvoi = new(1, 1);
    private readonly ViewerChannels _canaux;

    private CancellationTokenSource? _cts;
    private Task? _boucle;
    private volatile EtatStreaming _etat = new(EtatConnexion.Arrete, "Arrêté");
    private WebSocket? _websocketCourant;

    /// <summary>
    /// Vrai quand la dernière session s'est tenue sur le réseau local sans que
    /// le relais ait été joint.
    /// </summary>
    private bool _sessionSansRelais;
    private MonitorInfo[] _moniteurs = Array.Empty<MonitorInfo>();
    private int _indexMoniteur;

    // -- Déduplication de capture (bande passante) --
    // Si l'image capturée est identique à la précédente émise, on ne ré-envoie
    // pas le payload.
    // Contenu brut de la dernière image émise : repli de la comparaison quand la
    // capture ne donne pas de numéro de version.
    private byte[]? _derniereBruteEmise;
    // Version de la dernière image émise (0 = non suivie : comparaison au contenu).
    private long _versionEmise;
    private int _exigerFrame; // 1 = renvoyer la prochaine frame même identique
    private int _cleDemandee; // 1 = un contrôleur veut une image clé : la prochaine frame vidéo en est une

    // -- Encodage vidéo GPU + négociation de codec --
    private readonly NegociationCodec _negociation;
    private readonly HashSet<string> _refusEncodeursJournalises = new(StringComparer.Ordinal);
    private Task<SondesMaterielles>? _sondeMateriel;
    private string? _codecEncode;
    private IEncodeurVideo? _encodeur;
    private long _debitEncode = -1;
    private readonly DebitSortie _debitSortie = new();
    private bool _tamponCourtEncode;

    private int _echecsVideo;
    private string? _codecEchecs;
    private bool _grisEncode, _netteteEncode;
    private int _encodeurObsolete;
    private string? _codecActif;
    private bool _disposed;

    // -- Synchro presse-papiers --
    private readonly SurveillantPressePapiers? _surveillantPp;
    // Sessions de presse-papiers par canal établi : une session par contrôleur.
    private readonly Dictionary<string, SessionPressePapiers> _sessionsPp = new(StringComparer.Ordinal);
    private readonly object _verrouPp = new();
    private volatile bool _pressePapiersPartage;
    private readonly Channel<byte[]> _filePp = Channel.CreateUnbounded<byte[]>(
        new UnboundedChannelOptions { SingleReader = true, SingleWriter = false });

    // -- Sous-systèmes (tunnels, fichiers, salon, routes) --
    private readonly AdaptationDebit _adaptation = new();
    private long _dernierRebatiDebit;
    private readonly RoutesControleurs _routes;
    private readonly object _verrouReception = new();
    private string? _hoteRelais;
    private readonly TunnelsHote _tunnels;
    private readonly ManetteHote _manettes;
    private readonly MicroHote _micro;
    private readonly FichiersHote _fichiers;
    private readonly SalonHote _salon;
    private readonly Channel<byte[]> _fileMesure = Channel.CreateBounded<byte[]>(
        new BoundedChannelOptions(32) { FullMode = BoundedChannelFullMode.DropOldest, SingleReader = true, SingleWriter = false });
    private readonly Channel<RouteSessionMessage> _fileRoutes = Channel.CreateUnbounded<RouteSessionMessage>(
        new UnboundedChannelOptions { SingleReader = true, SingleWriter = false });

    // -- Synchro audio --
    private readonly object _verrouSon = new();
    private ICaptureAudio? _captureSon;
    private PompeAudio? _pompeSon;
    private readonly Channel<byte[]> _fileSon = Channel.CreateBounded<byte[]>(
        new BoundedChannelOptions(16) { FullMode = BoundedChannelFullMode.DropOldest, SingleReader = true, SingleWriter = true });
    /// Test de l'encodeur Opus, tenté au plus une fois à la première interrogation ;
    /// <c>null</c> = disponible, sinon le motif de l'échec.
    private readonly Lazy<string?> _refusOpus = new(EncodeurOpus.Tester);

    // -- Reconnexion au relais --
    private int _derniereFermeture;
    private readonly PolitiqueReconnexion _politiqueReconnexion = new((Random?)null);
    private volatile bool _helloOkRecu;
    private volatile bool _changementAttache;
    private long _helloOkLe;

    /// <summary>Relais effectivement joint (peut diverger de ServeurUrl si la résolution
    /// d'attache a choisi un autre relais du pool).</summary>
    private volatile string? _relaisCourant;

    // -- Cadence d'écran des contrôleurs --
    private readonly Dictionary<string, int> _cadencesEcran = new(StringComparer.Ordinal);

    /// Images encore émises après une image identique, pour laisser l'encodeur affiner.
    internal const int ImagesAffinage = 30;
    private int _affinagesRestants;

    // -- Client Bureau à distance réduit --
    private DateTime? _sansImageDepuisUtc;
    private bool _clientRdpSignale;
    private DateTime _clientRdpEmisUtc = DateTime.MinValue;
    private static readonly TimeSpan BattementClientRdp = TimeSpan.FromSeconds(10);

    internal const long PlancherLissageBits = 20_000_000L;
    private readonly HashSet<string> _imagesControleurs = new(StringComparer.Ordinal);
    private readonly HashSet<string> _collageDiffereControleurs = new(StringComparer.Ordinal);
    private readonly object _verrouSalon = new();

    private const long PeriodeSurveillanceMoniteursMs = 2000L;
    private long _derniereSurveillanceMoniteurs;

    /// Rendez-vous sur le réseau local ; <c>null</c> ou inactif = relais seul.
    public ServeurLocal? RendezVousLocal { get; set; }

    /// Journal du moteur.
    internal Microsoft.Extensions.Logging.ILogger Journal => _logger;

    /// Le son est-il partageable sur cette machine.
    public bool SonPossible => MotifSonIndisponible is null;

    /// Motif pour lequel le son n'est pas partageable ; <c>null</c> = possible.
    public string? MotifSonIndisponible => _options.FabriqueCaptureAudio is not null
        || System.OperatingSystem.IsWindows() || System.OperatingSystem.IsLinux()
            ? _refusOpus.Value
            : "capture du son pas encore prise en charge sur cet OS";

    /// Capture du son en cours (l'état vrai : la demande peut échouer).
    public bool SonEnCours { get { lock (_verrouSon) return _captureSon is not null; } }

    /// Autorisations courantes et chiffres adoptés (panneau d'info, journaux).
    public VideoRegulation Regulation { get; } = new();

    /// Codec vidéo effectivement encodé — <c>null</c> sans encodeur ouvert.
    public string? CodecVideoActif => Volatile.Read(ref _codecActif);

    /// Remplace l'encodeur ouvert : prise en compte au prochain tick.
    public void ChangerEncodeurVideo() => Interlocked.Exchange(ref _encodeurObsolete, 1);

    /// <summary>Relais effectivement joint (peut diverger de ServeurUrl si la résolution
    /// d'attache a choisi un autre relais du pool).</summary>
    public string? RelaisCourant => _relaisCourant;

    /// État courant du streaming (connecté / reconnexion / arrêté), pour UI et CLI.
    public EtatStreaming EtatCourant => _etat ?? new EtatStreaming(EtatConnexion.Arrete, "Arrêté");
    public event Action<EtatStreaming>? EtatChange;

    public bool EstConnecte => EtatCourant.Etat == EtatConnexion.Connecte;

    /// Diagnostic : contrôleurs dont le handshake E2E a abouti sur le canal courant.
    public int CanauxEtablis => _canaux.CompteurEtablis;
    public System.Collections.Generic.IReadOnlyList<string> Controlleurs => _canaux.ControlleursConnectes;

    public StreamingEngine(HostIdentity identite, StreamingOptions? options = null)
    {
        ArgumentNullException.ThrowIfNull(identite);
        _identite = identite;
        _options = options ?? new StreamingOptions();
        _logger = _options.Logger ?? NullLogger.Instance;
        _capturer = _options.Capturer ?? CreerCapturerParDefaut(_logger);
        _entree = _options.Entree ?? CreerEntreeParDefaut(_logger);
        _entrees = new(_entree);
        _sas = _options.Sas ?? new PipeSasProvider("RalneRo.Sas");
        _bureau = _options.Bureau ?? CreerBureauParDefaut(_logger);
        _canaux = new ViewerChannels(identite, _logger);
        _negociation = new NegociationCodec { DelaiMontee = _options.DelaiMonteeCodec };
        _indexMoniteur = identite.Etat.IndexMoniteur;
        _negociation.DefinirEncodeurs(_options.CodecsVideo
            ?? (VideoDisponible ? (IReadOnlyList<string>)["h264"] : []));
        Regulation.DefinirCodec(_negociation.Courant);

        if (_options.CodecsVideo is null && _options.FabriqueEncodeurVideo is null && VideoDisponible)
        {
            var preference = identite.Etat.EncodeurVideo;
            _sondeMateriel = Task.Run(() =>
            {
                // H.265 et AV1 sont sondés séparément : un échec de l'un ne doit pas masquer l'autre.
                var h265 = EncodeurH264.H265MaterielDisponible(preference, out var motifH265);
                var av1 = EncodeurH264.Av1MaterielDisponible(preference, out var motifAv1);
                return new SondesMaterielles(h265, motifH265, av1, motifAv1);
            });
        }

        _pressePapiersPartage = identite.Etat.PressePapiers;
        _surveillantPp = _options.FabriquePressePapiers is { } fabriquePp
            ? fabriquePp()
            : SurveillantPressePapiers.Systeme;
        if (_surveillantPp is not null)
        {
            _surveillantPp.Copie += SurCopieLocale;
            _surveillantPp.Echec += SurEchecPressePapiers;
        }
        SessionPressePapiers.PurgerReception(DossierReceptionPressePapiers);
        Regulation.CollageDiffereDisponible = _pressePapiersPartage == true
            && _surveillantPp?.DiffereDisponible == true;
        Regulation.ImagesPressePapiersDisponibles = _pressePapiersPartage == true
            && _surveillantPp?.ImagesDisponibles == true;
        Regulation.SonPartage = identite.Etat.PartageSon && SonPossible;
        _tunnels = new TunnelsHote(_canaux, _logger, identite.Etat.Tunnels);
        Regulation.TunnelsAutorises = identite.Etat.Tunnels;
        _fichiers = new FichiersHote(EmettrePressePapiers,
            _options.FabriqueSystemeFichiers ?? FabriqueSystemeFichiersParDefaut(),
            _logger, identite.Etat.TransfertFichiers);
        Regulation.FichiersAutorises = identite.Etat.TransfertFichiers;
        // Dossier d'état de l'hôte (comme le trousseau)
        string dossierEtat = identite.Magasin.Dossier;
        _salon = new SalonHote(EmettreSalon,
            _options.FabriqueSalon ?? (() => System.OperatingSystem.IsWindows()
                ? DependancesSalon.Windows(dossierEtat, _bureau.AccorderThread, () => identite.CleSteamGridDb)
                : System.OperatingSystem.IsLinux()
                ? SalonLinux.Dependances(dossierEtat, () => identite.CleSteamGridDb)
                : throw new PlatformNotSupportedException("Mode Salon pas encore pris en charge sur cet OS")),
            _logger, identite.Etat.ModeSalon, identite.Etat.SalonResolutionAssortie, MoniteurCapture,
            SurModeAffichageChange);
        Regulation.SalonActif = identite.Etat.ModeSalon;
        _routes = new RoutesControleurs(_logger, _canaux.SecretTransport,
            identite.Etat.ConnexionDirecte,
            _options.FabriquePriseUdp, _options.OptionsLiaison);
        _routes.ContexteRelaisSession = _options.RelaisSession is { } relaisSession
            ? new Func<ContexteRelaisSession>(relaisSession.ContexteSession)
            : null;
        _routes.AleaRelaisSession = _options.AleaRelaisSession ?? Random.Shared.NextDouble;
        _routes.RouteChangee += (_, _) =>
        {
            // Redemande immédiate d'image clé pour la nouvelle route.
            Volatile.Write(ref _cleDemandee, 1);
            ExigerProchaineFrame();
        };
        _routes.EnvoyerControle = EnvoyerTexteSafeAsync;
        _routes.RouteEffectiveChangee += (viewerId, route) => _fileRoutes.Writer.TryWrite(
            new RouteSessionMessage { ViewerId = viewerId, Route = route });
        _routes.ChiffrerVideoDirecte = identite.Etat.ChiffrerVideoDirecte;
        Regulation.DirectAutorise = identite.Etat.ConnexionDirecte;
        Regulation.SessionsAnnoncees = _options.FournisseurSessions is not null;
        _manettes = new ManetteHote(_canaux, _logger,
            _options.FabriqueManettes?.Invoke() ?? CreerBusManettesParDefaut(_logger),
            identite.Etat.Manette,
            OperatingSystem.IsWindows() ? InventaireXInput() : null);
        Regulation.ManetteDisponible = _manettes.Disponible;
        _micro = _options.FabriqueMicro?.Invoke(_logger)
            ?? new MicroHote(_logger, identite.Etat.Micro, identite.Etat.SortieMicro);
        Regulation.MicroDisponible = _micro.Disponible;
        if (!SonPossible)
            _logger.LogInformation("Son non partageable sur cette machine : {Motif}.", MotifSonIndisponible);
    }

    /// <summary>Capture vidéo par défaut sous Windows : GDI est forcé par la variable
    /// d'environnement RALNERO_CAPTURE=gdi, sinon la capture hybride DXGI puis GDI.</summary>
    [System.Runtime.Versioning.SupportedOSPlatform("windows")]
    private static IScreenCapturer CreerCapturerParDefautWindows(Microsoft.Extensions.Logging.ILogger logger)
    {
        if (!string.Equals(Environment.GetEnvironmentVariable("RALNERO_CAPTURE"), "gdi", StringComparison.OrdinalIgnoreCase))
            return new WindowsHybridCapturer(logger);
        logger.LogInformation("Capture GDI forcée (RALNERO_CAPTURE=gdi) : DXGI désactivé.");
        return new WindowsScreenCapturer(logger);
    }

    /// <summary>Inventaire des manettes XInput réellement présentes.</summary>
    [System.Runtime.Versioning.SupportedOSPlatform("windows")]
    private static System.Func<string> InventaireXInput() => () => new SourceXInput().Inventaire();

    /// <summary>
    /// Système de fichiers par défaut : celui de l'utilisateur sous Windows,
    /// le système de fichiers local ailleurs.
    /// </summary>
    private static System.Func<RalneRo.Controller.Client.Fichiers.ISystemeFichiers> FabriqueSystemeFichiersParDefaut()
        => System.OperatingSystem.IsWindows()
            ? SystemeFichiersUtilisateur.Fabriquer
            : static () => RalneRo.Controller.Client.Fichiers.SystemeFichiersLocal.Instance;

    private static ICaptureAudio CreerCaptureAudioParDefaut(Microsoft.Extensions.Logging.ILogger logger)
        => System.OperatingSystem.IsWindows() ? new CaptureBoucleWasapi(logger)
         : System.OperatingSystem.IsLinux() ? new CaptureSonPulse(logger)
         : throw new PlatformNotSupportedException("Pas de capture du son pour cet OS (injecter StreamingOptions.FabriqueCaptureAudio).");

    /// <summary>Injecteur d'entrées Windows.</summary>
    [System.Runtime.Versioning.SupportedOSPlatform("windows")]
    private static IInputSimulator CreerEntreeParDefautWindows(Microsoft.Extensions.Logging.ILogger logger)
        => new WindowsInputSimulator(logger);

    /// <summary>Bus manettes par défaut : ViGEmBus sur Windows, /dev/uinput sur
    /// Linux. Ailleurs, un bus absent portant son motif.</summary>
    private static IBusManettes CreerBusManettesParDefaut(Microsoft.Extensions.Logging.ILogger logger)
        => System.OperatingSystem.IsWindows() ? new BusViGEm()
         : System.OperatingSystem.IsLinux() ? new RalneRo.Host.Session.Linux.BusUinput(logger)
         : new BusManettesAbsent("manette virtuelle pas encore prise en charge sur cet OS");

    private static IScreenCapturer CreerCapturerParDefaut(Microsoft.Extensions.Logging.ILogger logger)
    {
        if (System.OperatingSystem.IsWindows())
            return CreerCapturerParDefautWindows(logger);
        if (System.OperatingSystem.IsLinux())
            return new CaptureX11(logger);
        throw new PlatformNotSupportedException("Pas de capteur d'écran pour cet OS dans le MVP (injecter StreamingOptions.Capturer).");
    }

    private static IInputSimulator CreerEntreeParDefaut(Microsoft.Extensions.Logging.ILogger logger)
    {
        if (System.OperatingSystem.IsWindows())
            return CreerEntreeParDefautWindows(logger);
        if (System.OperatingSystem.IsLinux())
            return new EntreesX11(logger);
        throw new PlatformNotSupportedException("Pas d'injecteur d'entrées pour cet OS dans le MVP (injecter StreamingOptions.Entree).");
    }

    [System.Runtime.Versioning.SupportedOSPlatform("windows")]
    private static IBureauSuivi CreerBureauParDefautWindows(Microsoft.Extensions.Logging.ILogger logger)
        => new WindowsDesktopTracker(logger);

    private static IBureauSuivi CreerBureauParDefaut(Microsoft.Extensions.Logging.ILogger logger)
        => System.OperatingSystem.IsWindows() ? CreerBureauParDefautWindows(logger) : new BureauUnique();

    /// <summary>
    /// Démarre la boucle de connexion au relay et le suivi du bureau courant.
    /// </summary>
    public void Start()
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        lock (_verrouDemarrage)
        {
        if (_boucle is not null) return;
        _cts = new CancellationTokenSource();
        _boucle = Task.Run(() => BoucleConnexionAsync(_cts.Token));
        if (!_bureauBranche)
        {
            _bureauBranche = true;
            _bureau.Changement += nouveau =>
            {
                _capturer.ChangementBureau();
                ExigerProchaineFrame();
                _ = EnvoyerTexteSafeAsync(new DesktopChangedMessage { DesktopId = _bureau.Courant });
            };
            _bureau.Demarrer(); // fil dédié sur le bureau courant de l'hôte
        }
        }
    }

    public void Stop()
    {
        CancellationTokenSource? cts;
        Task? boucle;
        lock (_verrouDemarrage)
        {
            cts = _cts;
            boucle = _boucle;
            _cts = null;
            _boucle = null;
        }
        cts?.Cancel();
        if (boucle is not null)
        {
            try { boucle.Wait(TimeSpan.FromSeconds(5)); }
            catch (AggregateException) { /* annulation attendue */ }
        }
        DefinirEtat(new EtatStreaming(EtatConnexion.Arrete, "Arrêté"));
    }

    /// <summary>
    /// Plafonne la cadence et la qualité que la régulation auto peut atteindre.
    /// </summary>
    public void DefinirPlafonds(int fps, int qualite) =>
        Regulation.DefinirPlafonds(fps, qualite);

    /// Cadence d'écran annoncée par un contrôleur ; <c>null</c> : contrôleur parti.
    /// La cadence est plafonnée à l'écran le plus lent des contrôleurs.
    private void DefinirCadenceEcran(string viewerId, int? hz)
    {
        int plafond;
        lock (_cadencesEcran)
        {
            if (hz is { } valeur) _cadencesEcran[viewerId] = valeur;
            else if (!_cadencesEcran.Remove(viewerId)) return;
            plafond = _cadencesEcran.Count == 0 ? 0 : _cadencesEcran.Values.Min();
        }
        var message = Regulation.DefinirPlafondEcran(plafond);
        if (message is null) return;
        _logger.LogInformation("Cadence {Fps} i/s : {Raison}.", message.Fps,
            plafond > 0 ? $"plafonnée à l'écran le plus lent des contrôleurs ({plafond} Hz)"
                        : "plus aucun plafond d'écran");
        ExigerProchaineFrame();
        _ = EnvoyerTexteSafeAsync(message);
    }

    /// Autorisation du partage du son (réglage utilisateur, accusé par SettingsAck).
    public void DefinirPartageSon(bool autorise)
    {
        Regulation.SonPartage = autorise && SonPossible;
        ActualiserSon();
        _ = EnvoyerTexteSafeAsync(Regulation.AccuseCourant());
    }

    /// Autorisation du transfert de fichiers (réglage utilisateur, accusé par SettingsAck).
    public void DefinirTransfertFichiers(bool autorise)
    {
        _fichiers.Definir(autorise);
        Regulation.FichiersAutorises = autorise;
        _ = EnvoyerTexteSafeAsync(Regulation.AccuseCourant());
    }

    /// Mode Salon (réglage utilisateur, accusé par SettingsAck).
    public void DefinirModeSalon(bool actif)
    {
        if (_salon.Actif == actif) return;
        _salon.Definir(actif);
        Regulation.SalonActif = actif;
        _ = EnvoyerTexteSafeAsync(Regulation.AccuseCourant());
    }

    /// Appliqué à chaud (réglage de résolution assortie du Salon).
    public void DefinirResolutionAssortie(bool actif) => _salon.DefinirResolutionAssortie(actif);

    /// Sources de jaquettes configurées ou retirées : le Salon suit sans redémarrage.
    public void SourcesJaquettesChangees() => _salon.SourcesJaquettesChangees();

    /// Écran de capture courant — la bande du Salon en est la source.
    private MonitorInfo MoniteurCapture()
    {
        lock (_verrouMoniteurs)
        {
            return MoniteurCourantSansVerrou();
        }
    }

    /// Mode d'affichage changé : relance la capture tout de suite, puis une
    /// seconde fois 1,5 s plus tard.
    private void SurModeAffichageChange()
    {
        RelancerCapture();
        _ = Task.Delay(1500)
            .ContinueWith(_ => RelancerCapture(),
                TaskScheduler.Default);
    }

    private void RelancerCapture()
    {
        _capturer.ChangementBureau();
        ExigerProchaineFrame();
    }

    /// Autorisation des tunnels TCP (réglage utilisateur, accusé par SettingsAck).
    public void DefinirTunnels(bool autorises)
    {
        _tunnels.Definir(autorises);
        Regulation.TunnelsAutorises = autorises;
        _ = EnvoyerTexteSafeAsync(Regulation.AccuseCourant());
    }

    public void DefinirConnexionDirecte(bool autorisee)
    {
        _routes.Autorisee = autorisee;
        Regulation.DirectAutorise = autorisee;
        _ = EnvoyerTexteSafeAsync(Regulation.AccuseCourant());
    }

    /// Chiffrement de la vidéo en Direct UDP sur le réseau local.
    public void DefinirChiffrementVideoDirecte(bool chiffrer)
    {
        if (_routes.ChiffrerVideoDirecte == chiffrer) return;
        _routes.ChiffrerVideoDirecte = chiffrer;
        _logger.LogInformation("Vidéo en Direct UDP sur le réseau local : {Forme}.",
            chiffrer ? "chiffrement imposé" : "en clair autorisée");
    }

    /// Route effective vers un contrôleur identifié.
    public RouteLiaison RouteVers(string viewerId) => _routes.Route(viewerId);

    /// Motif de l'indisponibilité de la manette contrôleur (pilote ViGEm absent…),
    /// <c>null</c> si elle est utilisable.
    public string? MotifManetteIndisponible => _manettes.MotifPilote;

    /// Autorisation du réglage « Manette contrôleur » (accusé par SettingsAck).
    public void DefinirManette(bool autorisee)
    {
        _manettes.Definir(autorisee);
        Regulation.ManetteDisponible = _manettes.Disponible;
        _ = EnvoyerTexteSafeAsync(Regulation.AccuseCourant());
    }

    /// Vérification sur demande (bouton des réglages) : relit le pilote. Le motif
    /// renvoyé est <c>null</c> si la manette est désormais utilisable.
    public string? ReverifierManette()
    {
        var motif = _manettes.Reverifier();
        Regulation.ManetteDisponible = _manettes.Disponible;
        _ = EnvoyerTexteSafeAsync(Regulation.AccuseCourant());
        return motif;
    }

    /// Motif de l'indisponibilité du micro virtuel ; <c>null</c> = utilisable.
    public string? MotifMicroIndisponible => _micro.MotifIndisponible;

    /// Autorisation du réglage « Micro contrôleur » (accusé par SettingsAck).
    public void DefinirMicro(bool autorise)
    {
        _micro.Definir(autorise);
        Regulation.MicroDisponible = _micro.Disponible;
        _ = EnvoyerTexteSafeAsync(Regulation.AccuseCourant());
    }

    /// Sortie d'écoute du micro (réglage utilisateur).
    public void DefinirSortieMicro(string? sortie) => _micro.DefinirSortie(sortie);

    /// <summary>
    /// Relance la connexion (ex: après un changement de paramètres). Ferme
    /// proprement la connexion en cours puis démarre une nouvelle boucle de
    /// connexion sur la nouvelle URL/identité.
    /// </summary>
    public void Redemarrer()
    {
        Stop();
        Start();
    }

    /// <summary>
    /// Construit l'URL WebSocket agent à partir de l'URL HTTP du relay :
    /// "http://host:port" → "ws://host:port" + chemin agent (machine, et session
    /// Windows le cas échéant).
    /// </summary>
    public static Uri ConstruireUrlWs(string serveurUrl, string machineId, int? sessionWindows = null)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(serveurUrl);
        ArgumentException.ThrowIfNullOrWhiteSpace(machineId);
        if (!Uri.TryCreate(serveurUrl.TrimEnd('/') + "/", UriKind.Absolute, out var baseUri)
            || (baseUri.Scheme != Uri.UriSchemeHttp && baseUri.Scheme != Uri.UriSchemeHttps))
        {
            throw new ArgumentException($"Url de serveur invalide : « {serveurUrl} » (http/https attendu).",
                nameof(serveurUrl));
        }
        return new Uri((baseUri.Scheme == Uri.UriSchemeHttps ? "wss" : "ws") + "://" + baseUri.Authority
            + RoutesRelais.CheminAgent(machineId, sessionWindows));
    }

    private async Task BoucleConnexionAsync(CancellationToken ct)
    {
        // Backoff exponentiel si le relay est injoignable.
        var delai = _options.DelaiReconnexionInitial;
        // Motif de la prochaine tentative, transmis au résolveur de relais.
        var motif = MotifConnexion.Demarrage;
        while (!ct.IsCancellationRequested)
        {
            string? relais = null;
            _helloOkRecu = false;
            _changementAttache = false;
            Interlocked.Exchange(ref _helloOkLe, 0);
            try
            {
                // Effacée avant la connexion : seule la fermeture de cette connexion compte.
                Volatile.Write(ref _derniereFermeture, (int)TypeFermetureRelais.Autre);
                relais = await ResoudreRelaisAsync(motif, ct);
                _sessionSansRelais = false;
                await ConnexionAsync(relais, ct);
                if (_sessionSansRelais)
                {
                    // Session tenue sur le réseau local sans joindre le relais :
                    // échec signalé pour ce relais, délai doublé.
                    _options.ResolutionRelais?.SignalerResultat(relais, false);
                    delai = TimeSpan.FromSeconds(Math.Min(delai.TotalSeconds * 2, _options.DelaiReconnexionMax.TotalSeconds));
                    motif = MotifConnexion.Reconnexion;
                    continue;
                }

                // Connexion saine : la prochaine coupure repart du délai court,
                // sauf si un autre agent utilise le même identifiant.
                delai = Volatile.Read(ref _derniereFermeture) == (int)TypeFermetureRelais.AgentRemplace
                    ? _options.DelaiReconnexionMax
                    : _options.DelaiReconnexionInitial;
            }
            catch (OperationCanceledException)
            {
                break;
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Connexion au relay interrompue.");
            }

            var fermeture = (TypeFermetureRelais)Volatile.Read(ref _derniereFermeture);
            if (relais is not null && !ct.IsCancellationRequested
                && fermeture == TypeFermetureRelais.ChangementRelais)
            {
                Interlocked.Exchange(ref _derniereFermeture, (int)TypeFermetureRelais.Autre);
                _options.ResolutionRelais?.SignalerVidage(relais);
                var attenteVidage = TimeSpan.FromMilliseconds(Random.Shared.NextDouble()
                    * Math.Max(0, _options.AleaChangementRelais.TotalMilliseconds));
                _logger.LogWarning("Le relais {Relais} est en maintenance : "
                    + "changement de relais dans {Delai} ms.",
                    relais, (int)attenteVidage.TotalMilliseconds);
                DefinirEtat(new EtatStreaming(EtatConnexion.Reconnexion,
                    "Relais en maintenance : changement de relais",
                    DateTimeOffset.UtcNow + attenteVidage));
                try { await Task.Delay(attenteVidage, ct); }
                catch (OperationCanceledException) { break; }
                motif = MotifConnexion.VidageRelais;
                delai = _options.DelaiReconnexionInitial;
                continue;
            }

            if (relais is not null && !ct.IsCancellationRequested)
                _options.ResolutionRelais?.SignalerResultat(relais, ConnexionSaine(fermeture));
            if (ct.IsCancellationRequested) break;

            // Bascule déclenchée par la surveillance : on se connecte aussitôt au
            // relais que le serveur désigne.
            if (_changementAttache)
            {
                motif = MotifConnexion.Changement;
                delai = _options.DelaiReconnexionInitial;
                continue;
            }

            var immediat = _politiqueReconnexion.SurFermeture(
                (TypeFermetureRelais)Interlocked.Exchange(ref _derniereFermeture, (int)TypeFermetureRelais.Autre),
                DateTimeOffset.UtcNow);
            if (immediat is { } attente)
            {
                _logger.LogInformation("Le relais redémarre : reconnexion dans {Delai} ms.", (int)attente.TotalMilliseconds);
                delai = attente;
            }

            motif = immediat is not null
                ? MotifConnexion.RedemarrageRelais
                : MotifConnexion.Reconnexion;
            DefinirEtat(new EtatStreaming(EtatConnexion.Reconnexion,
                $"Reconnexion dans {delai.TotalSeconds:0} s", DateTimeOffset.UtcNow + delai));
            try { await Task.Delay(delai, ct); }
            catch (OperationCanceledException) { break; }
            delai = immediat is not null
                ? _options.DelaiReconnexionInitial
                : TimeSpan.FromSeconds(Math.Min(delai.TotalSeconds * 2, _options.DelaiReconnexionMax.TotalSeconds));
            relais = null;
        }

        _canaux.FermerTout();
        DefinirEtat(new EtatStreaming(EtatConnexion.Arrete, "Arrêté"));
    }

    /// <summary>Une connexion est « saine » quand le relais nous a acceptés (HelloOk
    /// reçu) et que la fermeture est connue, que la surveillance a demandé une
    /// bascule, ou que la connexion a tenu au moins
    /// <see cref="StreamingOptions.DureeConnexionSaine"/>.</summary>
    private bool ConnexionSaine(TypeFermetureRelais fermeture) =>
        _helloOkRecu
        && (fermeture != TypeFermetureRelais.Autre
            || _changementAttache
            || (Interlocked.Read(ref _helloOkLe) is var depuis
                && depuis != 0
                && Stopwatch.GetElapsedTime(depuis) >= _options.DureeConnexionSaine));

    /// <summary>
    /// Résout l'URL de relais pour la prochaine tentative via le résolveur injecté.
    /// Sans résolveur, l'URL configurée est résolue directement. Un résolveur qui
    /// lance une exception ne doit pas empêcher la reconnexion : on retombe alors
    /// sur le relais par défaut.
    /// </summary>
    private async Task<string> ResoudreRelaisAsync(MotifConnexion motif, CancellationToken ct)
    {
        var personnalise = _identite.Etat.ServeurUrl;
        if (_options.ResolutionRelais is not { } resolution)
            return ServeurRelais.Resoudre(personnalise);
        try
        {
            return await resolution.ResoudreAsync(personnalise, motif, _canaux.ControlleursConnectes.Count, ct);
        }
        catch (Exception ex) when (ex is not OperationCanceledException || !ct.IsCancellationRequested)
        {
            _logger.LogWarning(ex, "Choix du relais d'attache impossible : relais par défaut.");
            return ServeurRelais.Resoudre(personnalise);
        }
    }

    /// <summary>
    /// Pendant une connexion au relais, interroge périodiquement le résolveur : à la
    /// première réponse qui désigne un autre relais, lève <see cref="_changementAttache"/>
    /// et se termine, ce qui coupe la session pour basculer.
    /// </summary>
    private async Task SurveillerAttacheAsync(string relais, CancellationToken ct)
    {
        try
        {
            var resolution = _options.ResolutionRelais;
            if (resolution is null)
            {
                await Task.Delay(Timeout.Infinite, ct);
                return; // sans résolveur, pas de surveillance
            }
            while (!ct.IsCancellationRequested)
            {
                await Task.Delay(resolution.PeriodeSurveillance, ct);
                try
                {
                    var nouveau = await resolution.SurveillerAsync(_identite.Etat.ServeurUrl, relais,
                        () => _canaux.ControlleursConnectes.Count, ct);
                    if (nouveau is not null)
                    {
                        _changementAttache = true;
                        return;
                    }
                }
                catch (Exception ex) when (ex is not OperationCanceledException)
                {
                    _logger.LogWarning(ex, "Surveillance du relais d'attache en échec (nouvel essai au prochain tour).");
                }
            }
        }
        catch (OperationCanceledException) { }
    }

    private async Task ConnexionAsync(string relais, CancellationToken ct)
    {
        _relaisCourant = relais;
        var url = ConstruireUrlWs(relais, _identite.MachineId, _options.SessionWindows);
        _hoteRelais = url.Host;
        DefinirEtat(new EtatStreaming(EtatConnexion.Connexion, $"Connexion à {url.Host}:{url.Port}"));

        var ws = _options.UsineWebSocket?.Invoke(url) ?? CreerClientWebSocket();
        _websocketCourant = ws;
        // Rendez-vous sur le réseau local, s'il est actif.
        var local = RendezVousLocal is { Actif: true } l ? l : null;
        LiaisonAgent? liaison = null;
        try
        {
            var sansRelais = false; // joignable sur le réseau local seulement
            if (ws is ClientWebSocket connexionRelais)
            {
                // Le délai porte sur la connexion seule, pas sur la session.
                using var delaiConnexion = CancellationTokenSource.CreateLinkedTokenSource(ct);
                delaiConnexion.CancelAfter(_options.DelaiConnexionRelais);
                try
                {
                    try
                    {
                        await connexionRelais.ConnectAsync(url, delaiConnexion.Token);
                    }
                    catch (OperationCanceledException) when (!ct.IsCancellationRequested)
                    {
                        throw new TimeoutException($"Relais {url.Host} injoignable : pas de réponse en {_options.DelaiConnexionRelais.TotalSeconds:0} s.");
                    }
                }
                catch (Exception ex) when (local is not null && !ct.IsCancellationRequested)
                {
                    _logger.LogWarning("Relais {Hote} injoignable ({Erreur}) : poste joignable sur le réseau local seulement.",
                        url.Host, ex.Message);
                    sansRelais = true;
                }
            }
            else await Task.CompletedTask;
            if (local is not null)
            {
                var amont = sansRelais ? null : ws;
                if (sansRelais) ws.Dispose();
                liaison = new LiaisonAgent(amont, local, _logger,
                    c => ConnecterClientAsync(url, c),
                    () => DefinirEtat(new EtatStreaming(EtatConnexion.Reconnexion, "Relais perdu : session sur le réseau local en cours")));
                ws = liaison;
                _websocketCourant = ws;
                if (sansRelais)
                    DefinirEtat(new EtatStreaming(EtatConnexion.Reconnexion, "Hors ligne : joignable sur le réseau local par adresse IP"));
            }
            if (!sansRelais)
                _logger.LogInformation("Connecté au relay {Url}.", url);

            // CTS dédié permettant d'arrêter toutes les boucles si l'une échoue.
            using var sessionCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            var st = sessionCts.Token;

            try
            {
                // Sondes matérielles intégrées avant le Hello, qui annonce les codecs.
                await IntegrerSondesMateriellesAsync();

                await EnvoyerTexteAsync(ws, ConstruireHello(), st);
                await EnvoyerTexteAsync(ws, new DesktopChangedMessage { DesktopId = _bureau.Courant }, st);
                await EnvoyerTexteAsync(ws, new MonitorsEventMessage { Monitors = RafraichirMoniteurs() }, st);
                if (_clientRdpSignale) // après le Hello
                    await EnvoyerTexteAsync(ws, new RdpReduitMessage { Reduit = true }, st);

                // Vide les éléments accumulés pendant la déconnexion : ils
                // appartiennent à des sessions terminées.
                while (_fileSon.Reader.TryRead(out _)) { }
                while (_filePp.Reader.TryRead(out _)) { }
                while (_fileMesure.Reader.TryRead(out _)) { }
                while (_fileRoutes.Reader.TryRead(out _)) { }

                var lecture = BoucleLectureAsync(ws, st);
                var emission = BoucleEmissionAsync(ws, st);
                var son = BoucleSonAsync(ws, st);
                var pressePapiers = BouclePressePapiersAsync(ws, st);
                var mesure = BoucleMesureAsync(ws, st);
                var routes = BoucleRoutesAsync(ws, st);
                var curseur = BoucleCurseurAsync(st);
                _tunnels.Vider();
                var tunnels = _tunnels.BoucleEnvoiAsync((trame, c) => EnvoyerBinaireAsync(ws, trame, c), st);
                _manettes.Vider();
                var manettes = _manettes.BoucleEnvoiAsync((trame, c) => EnvoyerBinaireAsync(ws, trame, c), st);
                var surveillance = SurveillerAttacheAsync(relais, st);

                // Dès que la lecture, l'émission ou la surveillance se termine, on
                // annule les autres boucles.
                await Task.WhenAny(lecture, emission, surveillance);
                sessionCts.Cancel();
                try
                {
                    await Task.WhenAll(lecture, emission, son, pressePapiers, mesure, routes, curseur, tunnels, manettes, surveillance);
                }
                catch (OperationCanceledException) { /* annulation attendue */ }
            }
            finally
            {
                _routes.FermerTout();
                _adaptation.Reinitialiser();
                Regulation.DefinirFacteurAdaptation(1.0);
                _canaux.FermerTout();
                _entrees.RelacherTout(); // plus de lien : plus de bouton enfoncé
                _negociation.OublierControleurs();
                FermerToutesSessionsPressePapiers();
                _fichiers.FermerTout();
                _salon.FermerTout();
                _tunnels.FermerTout();
                _manettes.FermerTout();
                _micro.FermerTout();
                ActualiserSon();
                if (ws.State is WebSocketState.Open or WebSocketState.CloseReceived)
                {
                    try
                    {
                        await ws.CloseAsync(WebSocketCloseStatus.NormalClosure, "Agent arreté", CancellationToken.None);
                    }
                    catch (WebSocketException) { }
                }
            }
        }
        finally
        {
            // Session sur le réseau local sans que le relais ait été joint.
            _sessionSansRelais = liaison is not null && !liaison.AmontJoint;
            _websocketCourant = null;
            ws.Dispose();
        }
    }

    /// <summary>Connexion au relais demandée par la liaison du réseau local, dans le
    /// délai de connexion configuré.</summary>
    private async Task<WebSocket> ConnecterClientAsync(Uri url, CancellationToken ct)
    {
        var client = CreerClientWebSocket();
        try
        {
            using var delai = CancellationTokenSource.CreateLinkedTokenSource(ct);
            delai.CancelAfter(_options.DelaiConnexionRelais);
            await client.ConnectAsync(url, delai.Token);
            _logger.LogInformation("Connecté au relay {Url} (liaison du réseau local conservée).", url);
            return client;
        }
        catch { client.Dispose(); throw; }
    }

    /// Options communes de toutes les connexions relais (keep-alive configuré).
    private ClientWebSocket CreerClientWebSocket() => new()
    {
        Options = { KeepAliveInterval = _options.KeepAlive }
    };

    /// Résultat des sondes H.265/AV1 intégré à la négociation avant le `Hello` ;
    /// sans sonde en cours, rien ne change.
    private async Task IntegrerSondesMateriellesAsync()
    {
        if (Interlocked.Exchange(ref _sondeMateriel, null) is not { } sonde) return;
        SondesMaterielles resultat;
        try { resultat = await sonde.ConfigureAwait(false); }
        catch (Exception ex) { resultat = new(false, ex.Message, false, ex.Message); }
        if (resultat.H265)
            _logger.LogInformation("Encodage H.265 matériel disponible : "
                + "proposé en priorité aux contrôleurs qui le décodent.");
        else _logger.LogInformation("Pas d'encodage H.265 matériel sur cette machine : {Motif}",
            resultat.MotifH265);
        if (resultat.Av1)
            _logger.LogInformation("Encodage AV1 matériel disponible : "
                + "proposé en premier aux contrôleurs qui le décodent.");
        else if (DecodeurH264.Av1Desactive)
            _logger.LogInformation("Encodage AV1 désactivé (RALNERO_AV1=non).");
        else _logger.LogInformation("Pas d'encodage AV1 matériel sur cette machine "
            + "(NVIDIA RTX 40, Intel Arc, AMD RX 7000 ou plus récent requis) : {Motif}",
            resultat.MotifAv1);
        if (resultat.H265 || resultat.Av1)
            _negociation.DefinirEncodeurs(
                [.. (resultat.Av1 ? new[] { "av1" } : []), .. (resultat.H265 ? new[] { "h265" } : []), "h264"]);
        if (resultat.H265 || resultat.Av1)
            Regulation.DefinirCodec(_negociation.Courant);
    }

    private HelloAgentMessage ConstruireHello() => new()
    {
        MachineId = _identite.MachineId,
        MachineKey = _identite.MachineKeyPubBase64,
        Name = _identite.Etat.MachineName,
        Version = _options.Version,
        Os = _options.Os,
        Capabilities = Array.Empty<string>(),
        // Codecs proposés en ordre de préférence : AV1, puis H.265, puis H.264.
        Codecs = _negociation.Encodeurs,
        Monitors = RafraichirMoniteurs(),
        BinaryRouting = true
    };

    /// La vidéo est disponible si un encodeur est injecté ou si la librairie
    /// FFmpeg native est chargeable.
    private bool VideoDisponible => _options.FabriqueEncodeurVideo is not null
        || FFmpegChargement.TenterChargement();

    /// <summary>
    /// Boucle d'émission des images. Tant qu'un canal est établi, la minuterie
    /// haute résolution est demandée, pour que la cadence ne soit pas plafonnée
    /// par la résolution par défaut du système.
    /// </summary>
    private async Task BoucleEmissionAsync(WebSocket ws, CancellationToken ct)
    {
        var resolutionFine = false;
        try
        {
            await BoucleEmissionCoreAsync(ws, ct, actif =>
            {
                if (actif == resolutionFine) return;
                resolutionFine = actif;
                if (actif) ResolutionMinuterie.Demander(); else ResolutionMinuterie.Rendre();
            });
        }
        finally
        {
            if (resolutionFine) ResolutionMinuterie.Rendre();
        }
    }

    private async Task BoucleEmissionCoreAsync(WebSocket ws, CancellationToken ct, Action<bool> minuterieFine)
    {
        using var attentePrecise = new AttentePrecise();
        var chrono = Stopwatch.StartNew();
        long echeance = Stopwatch.GetTimestamp();
        int canauxVus = 0;
        var bilan = new BilanCadence();
        long sansCanalDepuis = 0; // < 0 : canal vu au tick précédent ; > 0 : sans canal depuis
        while (!ct.IsCancellationRequested)
        {
            if (_canaux.CompteurEtablis == 0)
            {
                minuterieFine(false);
                canauxVus = 0;
                _derniereBruteEmise = null;
                _versionEmise = 0;
                _affinagesRestants = 0;
                if (sansCanalDepuis < 0)
                    sansCanalDepuis = Environment.TickCount64;
                else if (sansCanalDepuis > 0
                    && Environment.TickCount64 - sansCanalDepuis >= _options.DelaiLiberationGpu.TotalMilliseconds)
                {
                    LibererRessourcesGpu();
                    sansCanalDepuis = 0;
                }
                await Task.Delay(250, ct);
                echeance = Stopwatch.GetTimestamp();
                continue;
            }

            minuterieFine(true);
            sansCanalDepuis = -1;
            ActualiserCodec();
            bool cadenceConstante = Regulation.CadenceConstante;
            bool entrant = _canaux.CompteurEtablis > canauxVus;
            canauxVus = _canaux.CompteurEtablis;
            chrono.Restart();
            var (image, inchangee, imageCle) = ConstruireFrame(entrant);
            var dureeConstruction = chrono.Elapsed;
            if (image is null)
            {
                if (!inchangee)
                {
                    await Task.Delay(250, ct);
                    echeance = Stopwatch.GetTimestamp();
                    continue;
                }
            }
            else
            {
                var trames = new List<byte[]>();
                var enClair = new List<string>();
                _canaux.EnvoyerPourTous(image,
                    (viewerId, paquet) => trames.Add(viewerId is not null
                        ? RoutingHeader.Encoder(viewerId, paquet, imageCle)
                        : paquet),
                    _routes.AuMoinsUneLiaison ? new Func<string, bool>(_routes.VideoEnClairEnvisageable) : null,
                    enClair.Add);
                foreach (var trame in trames)
                    await EnvoyerBinaireAsync(ws, trame, ct);
                foreach (var viewerId in enClair)
                    await EnvoyerVideoClaireAsync(ws, viewerId, image, imageCle, ct);

                var ajustement = Regulation.MesurerFrame(chrono.Elapsed, image.Length);
                if (ajustement is not null)
                {
                    _logger.LogInformation("Régulation auto : fps={Fps} qualité={Qualite} (encode+envoi {Ms:0} ms).",
                        ajustement.Fps, ajustement.Quality, chrono.Elapsed.TotalMilliseconds);
                    _ = EnvoyerTexteSafeAsync(ajustement);
                }
            }

            long periode = Stopwatch.Frequency / Math.Max(1, Regulation.Fps);
            echeance += periode;
            long maintenant = Stopwatch.GetTimestamp();
            if (maintenant - echeance > (cadenceConstante ? 2 * periode : periode))
                echeance = maintenant;
            if (cadenceConstante)
                bilan.Compter(image is not null, dureeConstruction, chrono.Elapsed, Regulation.Fps, _logger);
            long reste = echeance - maintenant;
            if (reste > 0)
                await attentePrecise.AttendreAsync(TimeSpan.FromSeconds((double)reste / Stopwatch.Frequency), ct);
            else
                await Task.Yield();
        }
    }

    /// <summary>
    /// Capture et encode une image. <c>Inchangee</c> : image identique à la
    /// dernière émise, rien à envoyer mais la cadence est tenue.
    /// </summary>
    private (byte[]? Image, bool Inchangee, bool? ImageCle) ConstruireFrame(bool viewerEntrant)
    {
        try
        {
            _bureau.AccorderThread();
            MonitorInfo moniteur;
            lock (_verrouMoniteurs)
            {
                moniteur = MoniteurCourantSansVerrou();
            }
            if (moniteur.Width <= 0)
            {
                SurveillerMoniteurs(true);
                SurCaptureSansImage();
                return (null, false, null);
            }

            var capture = _capturer.Capturer(_indexMoniteur);
            if (capture is null || !capture.EstCoherent)
            {
                SurCaptureSansImage();
                return (null, false, null);
            }
            SurveillerMoniteurs(capture.Width != moniteur.Width || capture.Height != moniteur.Height);
            SurCaptureRetablie();

            bool forcer = viewerEntrant || Interlocked.Exchange(ref _exigerFrame, 0) == 1;
            bool cadenceConstante = Regulation.CadenceConstante;
            bool affinage = false;
            if (!forcer && !cadenceConstante && MemeImageQueLEmise(capture))
            {
                if (!Regulation.EstVideo || _affinagesRestants <= 0)
                    return (null, true, null);
                _affinagesRestants--;
                affinage = true;
            }

            if (Regulation.EstVideo)
            {
                var (video, cle) = ConstruireFrameVideo(capture, forcer);
                if (video is not null)
                {
                    MemoriserEmise(capture);
                    if (!affinage) _affinagesRestants = ImagesAffinage;
                }
                return (video, false, cle);
            }

            if (_encodeur is not null) RelacherEncodeur();
            _routes.ReglerDebitVideo(0);
            var encodee = FrameEncoder.Encode(capture, Regulation.Scale, Regulation.Qualite);
            MemoriserEmise(capture);
            return (encodee.VersMessageClair(), false, null);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Capture/encodage de frame impossible, on passe le tick.");
            SurCaptureSansImage();
            return (null, false, null);
        }
    }

    private bool MemeImageQueLEmise(CapturedScreen capture)
    {
        if (capture.Version == 0)
        {
            var precedente = _derniereBruteEmise;
            return precedente is not null && precedente.Length == capture.Bgra.Length
                && precedente.AsSpan().SequenceEqual(capture.Bgra);
        }
        return capture.Version == _versionEmise;
    }

    private void MemoriserEmise(CapturedScreen capture)
    {
        _versionEmise = capture.Version;
        _derniereBruteEmise = capture.Version != 0 ? null : capture.Bgra;
    }

    /// <summary>En session Bureau à distance, une capture sans image prolongée signale
    /// un client probablement réduit : les contrôleurs en sont prévenus périodiquement.</summary>
    private void SurCaptureSansImage()
    {
        if (_options.SessionWindows is not { } session) return;
        var maintenant = DateTime.UtcNow;
        _sansImageDepuisUtc ??= maintenant;
        if (maintenant - _sansImageDepuisUtc.Value < _options.DelaiSansImageClientRdp) return;
        if (_clientRdpSignale && maintenant - _clientRdpEmisUtc < BattementClientRdp) return;
        if (!_clientRdpSignale)
        {
            _clientRdpSignale = true;
            _logger.LogWarning("Aucune image capturée depuis {Delai:F0} s en session Bureau à distance {Session} : "
                + "la fenêtre du client Bureau à distance est probablement réduite (Windows ne dessine plus la session réduite).",
                _options.DelaiSansImageClientRdp.TotalSeconds, session);
        }
        _clientRdpEmisUtc = maintenant;
        _ = EnvoyerTexteSafeAsync(new RdpReduitMessage { Reduit = true });
    }

    private void SurCaptureRetablie()
    {
        _sansImageDepuisUtc = null;
        if (!_clientRdpSignale) return;
        _clientRdpSignale = false;
        _logger.LogInformation("Capture rétablie en session Bureau à distance {Session}.", _options.SessionWindows);
        _ = EnvoyerTexteSafeAsync(new RdpReduitMessage { Reduit = false });
    }

    private void LibererRessourcesGpu()
    {
        if (_encodeur is not null) RelacherEncodeur();
        try
        {
            _capturer.LibererRessources();
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            _logger.LogDebug(ex, "Libération des ressources de capture en échec.");
        }
        _logger.LogInformation("Aucun contrôleur depuis {Delai:F0} s : encodeur et capture GPU libérés.",
            _options.DelaiLiberationGpu.TotalSeconds);
    }

    internal static long DebitVideoBits(int qualite) => DebitVideoBits(ModeVideo.Fluide, qualite);

    internal static long DebitVideoBits(ModeVideo mode, int qualite) =>
        VideoRegulation.DebitPourQualite(mode, qualite, null);

    private (byte[]? Image, bool? ImageCle) ConstruireFrameVideo(CapturedScreen capture, bool forcer)
    {
        var (largeur, hauteur) = DimensionsCodees(capture.Width, capture.Height, Regulation.Scale, Regulation.Codec);
        long debit = Regulation.DebitVideoBits;
        bool tamponCourt = Regulation.DebitExpliciteBits > 0;
        if (Interlocked.Exchange(ref _encodeurObsolete, 0) == 1)
            RelacherEncodeur();
        bool gris = Regulation.NiveauxDeGris;
        bool nettete = Regulation.PrioriteNettete;
        string codec = Regulation.Codec;

        // Seul le débit a changé : modification à chaud si l'encodeur le permet.
        if (_encodeur is not null && _debitEncode != debit && _codecEncode == codec
            && _encodeur.Largeur == largeur && _encodeur.Hauteur == hauteur && _encodeur.Fps == Regulation.Fps
            && _tamponCourtEncode == tamponCourt && _grisEncode == gris && _netteteEncode == nettete)
        {
            if (_encodeur.ModifierDebit(debit))
            {
                _logger.LogDebug("Débit vidéo modifié à chaud : {Debit} bit/s ({Codec}).", debit, _encodeur.Codec);
                _debitEncode = debit;
                _debitSortie.Oublier(debit);
            }
            else if (!tamponCourt && Environment.TickCount64 - _dernierRebatiDebit < 3000)
            {
                debit = _debitEncode;
            }
            else
            {
                _dernierRebatiDebit = Environment.TickCount64;
            }
        }

        if (_encodeur is null || _codecEncode != codec || _encodeur.Largeur != largeur || _encodeur.Hauteur != hauteur
            || _encodeur.Fps != Regulation.Fps || _debitEncode != debit || _tamponCourtEncode != tamponCourt
            || _grisEncode != gris || _netteteEncode != nettete)
        {
            RelacherEncodeur();
            if (_codecEchecs != codec)
            {
                _codecEchecs = codec;
                _echecsVideo = 0;
            }
            try
            {
                Func<string, int, int, int, long, IEncodeurVideo> fabrique = _options.FabriqueEncodeurVideo ?? CreerEncodeur;
                _encodeur = fabrique(codec, largeur, hauteur, Regulation.Fps, debit);
                _codecEncode = codec;
                _grisEncode = gris;
                _netteteEncode = nettete;
                _tamponCourtEncode = tamponCourt;
                _adaptation.PasPublication = _encodeur.DebitReglableAChaud ? 0.05 : 0.25;
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                _logger.LogWarning(ex, "Encodeur {Codec} {Largeur}×{Hauteur} impossible à ouvrir : codec retiré, renégociation.",
                    codec, largeur, hauteur);
                RelacherEncodeur();
                RenoncerCodecVideo(Regulation.Codec);
                return (null, null);
            }
            _debitEncode = debit;
            _debitSortie.Oublier(debit);
            _routes.ReglerDebitVideo(DebitLissage(debit, _debitSortie.OctetsParSeconde));
            Volatile.Write(ref _codecActif, _encodeur.Codec);
            JournaliserCandidatsEcartes(_encodeur);
            _logger.LogInformation("Encodeur vidéo ouvert : {Codec} {Largeur}×{Hauteur} @{Fps} {Debit} bit/s{Nettete}.",
                _encodeur.Codec, _encodeur.Largeur, _encodeur.Hauteur, _encodeur.Fps, _debitEncode,
                nettete ? " (priorité netteté : QP ≤ 24, pic ×3)" : "");
            forcer = true;
        }

        bool cleDemandee = Interlocked.Exchange(ref _cleDemandee, 0) == 1;
        if (forcer | cleDemandee)
            _encodeur.DemanderImageCle();

        TrameH264? trame;
        try
        {
            trame = _encodeur.Encoder(capture.Bgra, capture.Width * 4);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            if (++_echecsVideo < EchecsVideoMax)
            {
                _logger.LogWarning(ex, "Encodeur {Codec} : refus d'encodage ({Echecs}/{Max}), contexte jeté et rouvert au tick suivant.",
                    _encodeur.Codec, _echecsVideo, EchecsVideoMax);
                RelacherEncodeur();
                return (null, null);
            }
            _logger.LogWarning(ex, "Encodeur {Codec} incapable d'encoder en service ({Echecs} refus consécutifs) : retour au JPEG de secours.",
                _encodeur.Codec, _echecsVideo);
            RelacherEncodeur();
            RenoncerCodecVideo(Regulation.Codec);
            return (null, null);
        }
        _echecsVideo = 0;
        if (trame is null) return (null, null);

        var message = FrameMessage.Create(FrameFormats.PourCodec(_codecEncode), _encodeur.Largeur, _encodeur.Hauteur, trame.Octets)
            .ToByteArray();
        _debitSortie.Ajouter(trame.Octets.Length, DebitSortie.MaintenantMicro());
        _routes.ReglerDebitVideo(DebitLissage(_debitEncode, _debitSortie.OctetsParSeconde));
        return (message, trame.EstImageCle);
    }

    /// Dimensions encodées : réduites selon l'échelle, avec un minimum par codec,
    /// et arrondies au pair.
    internal static (int Largeur, int Hauteur) DimensionsCodees(int sourceLargeur, int sourceHauteur, int echelle, string? codec = null)
    {
        var (largeur, hauteur) = FrameEncoder.DimensionsReduites(sourceLargeur, sourceHauteur, echelle);
        bool minimumEleve = codec is "h265" or "av1";
        int largeurMin = minimumEleve ? 256 : 16;
        int hauteurMin = minimumEleve ? 144 : 16;
        return (Math.Max(largeurMin, largeur) & ~1, Math.Max(hauteurMin, hauteur) & ~1);
    }

    internal static long DebitLissage(long debitBits, double productionOctetsParSeconde = 0)
        => debitBits > 0
            ? Math.Max(PlancherLissageBits, Math.Max(debitBits, (long)(productionOctetsParSeconde * 8)))
            : 0;

    internal static FamilleVideo FamillePour(string codec) => codec switch
    {
        "av1" => FamilleVideo.Av1,
        "h265" => FamilleVideo.H265,
        _ => FamilleVideo.H264,
    };

    private void JournaliserCandidatsEcartes(IEncodeurVideo encodeur)
    {
        if (encodeur is not EncodeurH264 { CandidatsEcartes: { Count: > 0 } candidats } h264) return;
        foreach (var refus in candidats)
        {
            if (_refusEncodeursJournalises.Add(refus))
                _logger.LogWarning("Encodeur écarté avant {Codec} : {Refus}", h264.Codec, refus);
        }
    }

    private IEncodeurVideo CreerEncodeur(string codec, int largeur, int hauteur, int fps, long debit)
    {
        var preference = _identite.Etat.EncodeurVideo;
        bool gris = Regulation.NiveauxDeGris;
        bool nettete = Regulation.PrioriteNettete;
        var famille = FamillePour(codec);
        long? tampon = Regulation.DebitExpliciteBits <= 0 ? null : debit / 10;
        return new EncodeurH264(largeur, hauteur, fps, debit, null, preference, gris, tampon, famille, nettete);
    }

    private void ActualiserCodec()
    {
        var codec = _negociation.Evaluer();
        if (codec is null) return;
        _logger.LogInformation("Codec vidéo négocié : {Codec} ({Controleurs} contrôleur(s), encodeurs {Encodeurs}).",
            codec, _negociation.Controleurs, string.Join("/", _negociation.Encodeurs));
        var accuse = Regulation.DefinirCodec(codec);
        ExigerProchaineFrame();
        _ = EnvoyerTexteSafeAsync(accuse);
    }

    private void RenoncerCodecVideo(string codec)
    {
        _negociation.RetirerEncodeur(codec);
        ActualiserCodec();
    }

    private void RelacherEncodeur()
    {
        _encodeur?.Dispose();
        _encodeur = null;
        _codecEncode = null;
        _debitEncode = -1;
        _debitSortie.Oublier(0);
        Volatile.Write(ref _codecActif, null);
    }

    private void ExigerProchaineFrame() => Volatile.Write(ref _exigerFrame, 1);

    private async Task BoucleLectureAsync(WebSocket ws, CancellationToken ct)
    {
        var tampon = new byte[TailleTamponLecture];
        while (!ct.IsCancellationRequested)
        {
            var (type, donnees) = await LireTrameAsync(ws, tampon, ct);
            switch (type)
            {
                case WebSocketMessageType.Text:
                    await TraiterTexteAsync(ws, Encoding.UTF8.GetString(donnees), ct);
                    break;
                case WebSocketMessageType.Binary:
                    lock (_verrouReception)
                        TraiterBinaire(donnees);
                    break;
                case WebSocketMessageType.Close:
                    var fermeture = FermeturesRelais.Classer((int?)ws.CloseStatus, ws.CloseStatusDescription);
                    Volatile.Write(ref _derniereFermeture, (int)fermeture);
                    if (fermeture == TypeFermetureRelais.AgentRemplace)
                        _logger.LogWarning("Le relay a fermé le canal agent : un autre agent utilise le même ID ({Description}). "
                            + "Nouvel essai dans {Delai} s.", ws.CloseStatusDescription, _options.DelaiReconnexionMax.TotalSeconds);
                    else if (fermeture == TypeFermetureRelais.ChangementRelais)
                        _logger.LogWarning("Le relay a fermé le canal agent : relais vidé par son administrateur ({Description}).",
                            ws.CloseStatusDescription);
                    else
                        _logger.LogInformation("Le relay a fermé le canal agent ({Code} {Description}).",
                            (int?)ws.CloseStatus, ws.CloseStatusDescription);
                    return;
            }
        }
    }

    private static async Task<(WebSocketMessageType Type, byte[] Donnees)> LireTrameAsync(WebSocket ws, byte[] tampon, CancellationToken ct)
    {
        using var assembleur = new MemoryStream();
        var type = WebSocketMessageType.Binary;
        int total = 0;
        bool fin = false;
        while (!fin)
        {
            var resultat = await ws.ReceiveAsync(new ArraySegment<byte>(tampon), ct);
            if (resultat.MessageType == WebSocketMessageType.Close)
                return (WebSocketMessageType.Close, Array.Empty<byte>());
            if (resultat.MessageType != WebSocketMessageType.Binary)
                type = resultat.MessageType;
            total += resultat.Count;
            if (total > MaxPaquetOctets)
                throw new InvalidOperationException($"Trame de plus de {MaxPaquetOctets} octets : déconnexion.");
            assembleur.Write(tampon, 0, resultat.Count);
            fin = resultat.EndOfMessage;
        }
        return (type, assembleur.ToArray());
    }

    private async Task TraiterTexteAsync(WebSocket ws, string json, CancellationToken ct)
    {
        if (!ControlJson.TryParse(json, out var message) || message is null)
        {
            _logger.LogDebug("Trame texte non reconnue du relay, ignorée.");
            return;
        }

        switch (message)
        {
            case HelloOkMessage helloOk:
                _helloOkRecu = true;
                Interlocked.Exchange(ref _helloOkLe, Stopwatch.GetTimestamp());
                DefinirEtat(new EtatStreaming(EtatConnexion.Connecte, "Connecté (machine " + helloOk.MachineId + ")"));
                _logger.LogInformation("hello-ok reçu : agent en ligne = {Online}, port UDP du relais = {Udp}.",
                    helloOk.Online, helloOk.Udp?.Port.ToString(CultureInfo.InvariantCulture) ?? "aucun");
                _routes.DefinirServeur(_hoteRelais, helloOk.Udp?.Port, _relaisCourant);
                break;

            case CandidatsMessage candidats when candidats.ViewerId is not null:
                foreach (var reponse in await _routes.SurCandidatsAsync(candidats, LivrerUdp, ct))
                    await EnvoyerTexteAsync(ws, reponse, ct);
                break;

            case RelaisUdpMessage relaisUdp:
                _routes.SurRelaisUdp(relaisUdp);
                break;

            case E2EOfferMessage offre:
                if (_canaux.TraiterOffre(offre, out var accuses))
                {
                    foreach (var accuseE2E in accuses)
                        await EnvoyerTexteAsync(ws, accuseE2E, ct);
                }
                else
                {
                    await AlerterEchecE2EAsync(ws, ct);
                }
                break;

            case E2EConfirmMessage confirmation:
                if (!_canaux.TraiterConfirm(confirmation))
                {
                    await AlerterEchecE2EAsync(ws, ct);
                    break;
                }
                if (confirmation.ViewerId is not null)
                {
                    _negociation.ControleurArrive(confirmation.ViewerId);
                    ActualiserCodec();
                }
                OuvrirSessionPressePapiers(confirmation.ViewerId);
                _tunnels.Ouvrir(confirmation.ViewerId);
                await EnvoyerTexteAsync(ws, Regulation.AccuseCourant(), ct);
                AnnoncerSessions(confirmation.ViewerId);
                break;

            case ViewerLeftMessage depart:
                _routes.Retirer(depart.ViewerId);
                _adaptation.Oublier(depart.ViewerId);
                _canaux.Retirer(depart.ViewerId);
                _entrees.RelacherControleur(depart.ViewerId);
                FermerSessionPressePapiers(depart.ViewerId);
                _fichiers.Fermer(depart.ViewerId);
                _salon.Fermer(depart.ViewerId);
                _tunnels.Fermer(depart.ViewerId);
                _manettes.Fermer(depart.ViewerId);
                _micro.Fermer(depart.ViewerId);
                ActualiserSon();
                _negociation.ControleurParti(depart.ViewerId);
                ActualiserCodec();
                DefinirCadenceEcran(depart.ViewerId, null);
                break;

            case DecodeursMessage decodeurs when decodeurs.ViewerId is not null:
                _negociation.DefinirDecodeurs(decodeurs.ViewerId, decodeurs.Decodeurs);
                var ecran = EcranControleur.Depuis(decodeurs);
                _logger.LogInformation("Décodeurs annoncés par {Viewer} : {Decodeurs}{Ecran}.",
                    decodeurs.ViewerId, string.Join("/", decodeurs.Decodeurs),
                    ecran is { } ecranConnu ? $" (écran {ecranConnu})"
                    : decodeurs.CadenceEcranValide is { } hz ? $" (écran {hz} Hz)"
                    : "");
                ActualiserCodec();
                DefinirCadenceEcran(decodeurs.ViewerId, decodeurs.CadenceEcranValide);
                _salon.DefinirEcran(decodeurs.ViewerId, ecran);
                DefinirImagesControleur(decodeurs.ViewerId, decodeurs.PressePapiersImages.GetValueOrDefault());
                DefinirCollageDiffereControleur(decodeurs.ViewerId, decodeurs.CollageDiffere.GetValueOrDefault());
                break;

            case RequestKeyframeMessage:
                Volatile.Write(ref _cleDemandee, 1);
                ExigerProchaineFrame();
                break;

            default:
                _logger.LogDebug("Message de contrôle ignoré côté agent : {Type}.", message.Type);
                break;
        }
    }

    private async Task AlerterEchecE2EAsync(WebSocket ws, CancellationToken ct)
    {
        try
        {
            await EnvoyerTexteAsync(ws, new ErrorMessage
            {
                Code = "e2e-failed",
                Message = "Handshake E2E refusé par l'agent (aucun mot de passe ou trop de canaux)."
            }, ct);
        }
        catch (OperationCanceledException) { }
        catch (WebSocketException) { }
    }

    private void TraiterBinaire(byte[] paquet)
    {
        _bureau.AccorderThread();
        if (!_canaux.TraiterBinaire(paquet, out var message, out var viewerId, out var flux, out var trous)
            || message is null)
            return;

        switch (message)
        {
            case TunnelEcouteMessage or TunnelOuvertureMessage or TunnelDonneesMessage or TunnelEtatMessage:
                _tunnels.Recevoir(viewerId, message, flux, trous);
                return;
            case ManetteMessage manette:
                _manettes.Recevoir(viewerId, manette, flux);
                return;
            case MicroMessage micro:
                _micro.Recevoir(viewerId, micro, flux, trous);
                return;
            case PingMessage ping:
                RepondrePing(viewerId, ping, flux);
                return;
            case PongMessage:
                return;
            case BasculeRouteMessage bascule when flux == FluxE2E.Mesure:
                _routes.SurMarqueur(viewerId, bascule.Connexion);
                return;
            case RelaisSessionMessage relaisSession when flux == FluxE2E.Mesure && viewerId is not null:
                _ = _routes.SurRelaisSessionAsync(viewerId, relaisSession);
                return;
            case RapportReceptionMessage rapport when flux == FluxE2E.Mesure && viewerId is not null:
                SurRapportReception(viewerId, rapport);
                return;
            case RequeteFichiersMessage or AnnonceTransfertMessage or MorceauTransfertMessage or EtatTransfertFichiersMessage:
                _fichiers.Recevoir(viewerId, message, flux);
                return;
            case RequeteSalonMessage or CatalogueSalonMessage or JaquetteSalonMessage or EtatSalonMessage:
                _salon.Recevoir(viewerId, message, flux);
                return;
            case PressePapiersTexteMessage or PressePapiersFichiersMessage or MorceauFichierMessage
                or EtatTransfertMessage or PressePapiersImageMessage:
                if (_pressePapiersPartage)
                    RecevoirPressePapiers(viewerId, message);
                return;
            case MouseMoveMessage deplacement:
                var (x, y) = VersEcranGlobal(deplacement.X, deplacement.Y);
                _entrees.DeplacerSouris(x, y);
                return;
            case SourisRelativeMessage relatif:
                _entrees.DeplacerSourisRelative(relatif.Dx, relatif.Dy);
                return;
            case MouseButtonMessage bouton:
                _entrees.AppliquerBoutonSouris(viewerId, bouton.Button, bouton.Pressed);
                return;
            case MouseWheelMessage molette:
                _entrees.Molette(molette.Delta);
                return;
            case KeyMessage touche:
                _entrees.AppliquerTouche(viewerId, touche.VirtualKey, touche.Pressed);
                return;
            case TexteSaisiMessage texte:
                _entrees.FrapperTexte(texte.Texte);
                return;
            case VideoSettingsMessage reglage:
                var accuseReglage = Regulation.AppliquerReglage(reglage);
                _logger.LogInformation("Réglage vidéo 0x14 appliqué : codec={Codec} mode={Mode} qualité={Qualite} fps={Fps} échelle={Scale} débit={Debit}.",
                    accuseReglage.Codec, accuseReglage.Mode, accuseReglage.Quality, accuseReglage.Fps, accuseReglage.Scale,
                    reglage.Debit == 0 ? "auto" : $"{reglage.DebitBits / 1e6:0.#} Mbit/s");
                ExigerProchaineFrame();
                _ = EnvoyerTexteSafeAsync(accuseReglage);
                return;
            case SelectDisplayMessage selection:
                ChangerMoniteur(selection.Index);
                return;
            case SasMessage:
                _ = EnvoyerSasEnTache();
                return;
            case ReleaseAllMessage:
                _entrees.RelacherControleur(viewerId);
                _manettes.Neutraliser(viewerId);
                _logger.LogInformation("Release-all reçu de {Viewer} : ses touches et boutons relâchés.", viewerId);
                return;
            case AudioEnableMessage audio:
                _logger.LogInformation("Son {Etat} par un contrôleur{Refus}.",
                    audio.Actif ? "demandé" : "coupé",
                    audio.Actif && !Regulation.SonPartage
                        ? " (partage du son désactivé ou impossible sur cet hôte : ignoré)"
                        : "");
                ActualiserSon();
                return;
            default:
                _logger.LogDebug("Message binaire {Type} non attendu côté agent, ignoré.", message.Type);
                return;
        }
    }

    private async Task EnvoyerSasEnTache()
    {
        try
        {
            var motif = await _sas.EnvoyerSasAsync(CancellationToken.None);
            if (motif is null)
            {
                _logger.LogInformation("SAS (Ctrl+Alt+Suppr) injecté par le service RalneRo.");
                return;
            }
            _logger.LogWarning("SAS demandé mais non injecté : {Motif}", motif);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _logger.LogWarning(ex, "SAS demandé mais le service a levé une exception.");
        }
    }

    /// Démarre ou arrête la capture du son selon l'autorisation, la connexion et
    /// les demandes des contrôleurs.
    private void ActualiserSon()
    {
        lock (_verrouSon)
        {
            bool voulu = !_disposed && Regulation.SonPartage && _websocketCourant is not null
                && _canaux.CompteurSonDemande > 0;
            if (voulu && _captureSon is null)
            {
                PompeAudio? pompe = null;
                ICaptureAudio? capture = null;
                try
                {
                    pompe = new PompeAudio(EmettreSon, FormatAudio.DebitParDefaut);
                    capture = _options.FabriqueCaptureAudio?.Invoke() ?? CreerCaptureAudioParDefaut(_logger);
                    var cible = pompe;
                    capture.Demarrer(echantillons => cible.Ajouter(echantillons));
                    _pompeSon = pompe;
                    _captureSon = capture;
                    _logger.LogInformation("Partage du son démarré (Opus {Codec}).", pompe.Codec);
                }
                catch (Exception ex)
                {
                    capture?.Dispose();
                    pompe?.Dispose();
                    _logger.LogWarning("Partage du son impossible : {Motif}", ex.Message);
                }
                return;
            }
            if (!voulu && _captureSon is not null)
            {
                ArreterSonSansVerrou();
                _logger.LogInformation("Partage du son arrêté.");
            }
        }
    }

    private void ArreterSonSansVerrou()
    {
        _captureSon?.Arreter();
        _captureSon?.Dispose();
        _captureSon = null;
        _pompeSon?.Dispose();
        _pompeSon = null;
    }

    private void EmettreSon(AudioMessage message)
    {
        try
        {
            var trame = message.ToByteArray();
            _canaux.EnvoyerAudioPourDemandeurs(trame,
                (viewerId, paquet) => _fileSon.Writer.TryWrite(RoutingHeader.EncoderAudio(viewerId, paquet)));
        }
        catch (ObjectDisposedException) { }
    }

    private string DossierReceptionPressePapiers => Path.Combine(_identite.Magasin.Dossier, "presse-papiers");

    /// Autorisation du partage du presse-papiers (réglage utilisateur).
    public void DefinirPressePapiers(bool partage)
    {
        _pressePapiersPartage = partage;
        Regulation.CollageDiffereDisponible = partage && _surveillantPp?.DiffereDisponible == true;
        Regulation.ImagesPressePapiersDisponibles = partage && _surveillantPp?.ImagesDisponibles == true;
        if (!partage)
            FermerToutesSessionsPressePapiers();
    }

    private void OuvrirSessionPressePapiers(string? viewerId)
    {
        if (viewerId is null || _surveillantPp is null || !_pressePapiersPartage) return;
        var session = new SessionPressePapiers(message => EmettrePressePapiers(viewerId, message),
            _surveillantPp, DossierReceptionPressePapiers, _logger);
        session.Notification += (texte, _) =>
            _logger.LogInformation("Presse-papiers ({Viewer}) : {Texte}", viewerId, texte);
        session.Progression += progression => SuiviCopies.Publier(progression, session.AnnulerTransfert);
        SessionPressePapiers? ancienne;
        lock (_verrouPp)
        {
            _sessionsPp.Remove(viewerId, out ancienne);
            _sessionsPp[viewerId] = session;
            session.DefinirImages(_imagesControleurs.Contains(viewerId));
            session.DefinirCollageDiffere(_collageDiffereControleurs.Contains(viewerId));
        }
        ancienne?.Dispose();
    }

    private void DefinirImagesControleur(string viewerId, bool accepte)
    {
        SessionPressePapiers? session;
        lock (_verrouPp)
        {
            if (accepte) _imagesControleurs.Add(viewerId);
            else _imagesControleurs.Remove(viewerId);
            _sessionsPp.TryGetValue(viewerId, out session);
        }
        session?.DefinirImages(accepte);
    }

    private void DefinirCollageDiffereControleur(string viewerId, bool gere)
    {
        SessionPressePapiers? session;
        lock (_verrouPp)
        {
            if (gere) _collageDiffereControleurs.Add(viewerId);
            else _collageDiffereControleurs.Remove(viewerId);
            _sessionsPp.TryGetValue(viewerId, out session);
        }
        session?.DefinirCollageDiffere(gere);
    }

    private void FermerSessionPressePapiers(string viewerId)
    {
        SessionPressePapiers? session;
        lock (_verrouPp)
        {
            _sessionsPp.Remove(viewerId, out session);
            _imagesControleurs.Remove(viewerId);
            _collageDiffereControleurs.Remove(viewerId);
        }
        session?.Dispose();
    }

    private void FermerToutesSessionsPressePapiers()
    {
        SessionPressePapiers[] sessions;
        lock (_verrouPp)
        {
            sessions = _sessionsPp.Values.ToArray();
            _sessionsPp.Clear();
        }
        foreach (var session in sessions)
            session.Dispose();
    }

    private void SurCopieLocale(ContenuPressePapiers contenu)
    {
        // Fichiers déposés par la réception elle-même : pas d'écho.
        if (contenu is FichiersCopies fichiers
            && fichiers.Chemins.All(c => SessionPressePapiers.DansReception(DossierReceptionPressePapiers, c)))
            return;
        SessionPressePapiers.PurgerReception(DossierReceptionPressePapiers);
        if (!_pressePapiersPartage) return;

        SessionPressePapiers[] sessions;
        lock (_verrouPp)
        {
            sessions = _sessionsPp.Values.ToArray();
        }
        if (sessions.Length == 0 && CanauxEtablis > 0)
            _logger.LogWarning("Presse-papiers : copie locale ({Nature}) mais aucune session de presse-papiers ouverte pour les {N} canal(aux) établi(s).",
                DecrireCopie(contenu), CanauxEtablis);
        else if (sessions.Length != 0)
            _logger.LogInformation("Presse-papiers : copie locale ({Nature}) partagée avec {N} contrôleur(s).",
                DecrireCopie(contenu), sessions.Length);
        foreach (var session in sessions)
            session.Partager(contenu);
    }

    private void SurEchecPressePapiers(string motif) =>
        _logger.LogWarning("Presse-papiers : {Motif}.", motif);

    private static string DecrireCopie(ContenuPressePapiers contenu) => contenu switch
    {
        TexteCopie texte => $"texte, {texte.Valeur.Length} caractère(s)",
        FichiersCopies fichiers => $"{fichiers.Chemins.Count} élément(s) de fichiers",
        ImageCopiee image => "image, " + RalneRo.Controller.Client.Fichiers.FormatTaille.Octets(image.Png.Length),
        _ => "inconnu",
    };

    private void RecevoirPressePapiers(string? viewerId, DataMessage message)
    {
        SessionPressePapiers? session = null;
        if (viewerId is not null)
        {
            lock (_verrouPp)
            {
                _sessionsPp.TryGetValue(viewerId, out session);
            }
        }
        if (session is null)
        {
            _logger.LogWarning("Presse-papiers : message 0x{Type:X2} de {Viewer} sans session ouverte, ignoré.",
                (byte)message.Type, viewerId ?? "(canal sans identité)");
            return;
        }
        if (message is PressePapiersTexteMessage texte)
            _logger.LogInformation("Presse-papiers : texte reçu de {Viewer} ({N} caractère(s)).", viewerId, texte.Texte.Length);
        session.Recevoir(message);
    }

    private void EmettrePressePapiers(string viewerId, DataMessage message)
    {
        var trame = message.ToByteArray();
        bool emis;
        lock (_filePp)
        {
            emis = _canaux.EnvoyerPressePapiers(viewerId, trame,
                paquet => _filePp.Writer.TryWrite(RoutingHeader.EncoderFiable(viewerId, paquet)));
        }
        if (!emis)
            _logger.LogWarning("Presse-papiers : plus de canal chiffré vers {Viewer}, message 0x{Type:X2} non émis.",
                viewerId, (byte)message.Type);
    }

    private void EmettreSalon(string viewerId, DataMessage message)
    {
        var trame = message.ToByteArray();
        bool emis;
        lock (_verrouSalon)
        {
            emis = _canaux.EnvoyerSalon(viewerId, trame,
                paquet => _filePp.Writer.TryWrite(RoutingHeader.EncoderFiable(viewerId, paquet)));
        }
        if (!emis)
            _logger.LogDebug("Mode Salon : plus de canal chiffré vers {Viewer}, message 0x{Type:X2} non émis.",
                viewerId, (byte)message.Type);
    }

    private void RepondrePing(string? viewerId, PingMessage ping, FluxE2E flux)
    {
        if (flux != FluxE2E.Mesure || viewerId is null)
        {
            _logger.LogDebug("Ping 0x1C hors du flux mesure ou sans identité, ignoré.");
            return;
        }
        var reponse = ping.Reponse().ToByteArray();
        lock (_fileMesure)
        {
            _canaux.EnvoyerMesure(viewerId, reponse,
                paquet => _fileMesure.Writer.TryWrite(RoutingHeader.EncoderFiable(viewerId, paquet)));
        }
    }

    private void AnnoncerSessions(string? viewerId)
    {
        var fournisseur = _options.FournisseurSessions;
        if (fournisseur is null || viewerId is null) return;
        IReadOnlyList<SessionBureau> sessions;
        try
        {
            sessions = fournisseur();
        }
        catch (Exception ex)
        {
            _logger.LogWarning("Énumération des sessions Windows impossible : {Erreur}", ex.Message);
            return;
        }
        var trame = new SessionsBureauMessage(sessions).ToByteArray();
        lock (_fileMesure)
        {
            _canaux.EnvoyerMesure(viewerId, trame,
                paquet => _fileMesure.Writer.TryWrite(RoutingHeader.EncoderFiable(viewerId, paquet)));
        }
        _logger.LogInformation("Sessions annoncées à {Viewer} : {Sessions}.", viewerId,
            string.Join(", ", sessions.Select(s =>
                $"{s.Id} {(s.Genre == GenreSession.Console ? "console" : "RDP")}{(s.Courante ? "*" : "")}")));
    }

    /// Annonce périodique de la visibilité et de la forme du curseur de l'hôte :
    /// à chaque changement, et à chaque contrôleur nouvellement identifié.
    private async Task BoucleCurseurAsync(CancellationToken ct)
    {
        var lecteur = _options.LecteurCurseur;
        if (lecteur is null) return;
        var informes = new HashSet<string>(StringComparer.Ordinal);
        var informesForme = new HashSet<string>(StringComparer.Ordinal);
        bool? dernier = null;
        FormeCurseur? derniereForme = null;
        using var minuteur = new PeriodicTimer(_options.PeriodeCurseur);
        try
        {
            while (await minuteur.WaitForNextTickAsync(ct))
            {
                var viewers = _canaux.ViewersIdentifies();
                informes.IntersectWith(viewers);
                informesForme.IntersectWith(viewers);
                if (viewers.Count == 0) continue;

                bool? affiche;
                FormeCurseur? forme = null;
                try
                {
                    _bureau.AccorderThread();
                    affiche = lecteur();
                    forme = _options.LecteurFormeCurseur?.Invoke();
                }
                catch (Exception ex)
                {
                    _logger.LogDebug(ex, "Lecture de l'état du curseur impossible.");
                    affiche = null;
                }

                if (forme is { } formeLue)
                {
                    bool formeChangee = formeLue != derniereForme;
                    derniereForme = formeLue;
                    var trameForme = new FormeCurseurMessage(formeLue).ToByteArray();
                    foreach (var viewerId in viewers)
                    {
                        if (!informesForme.Add(viewerId) && !formeChangee) continue;
                        lock (_fileMesure)
                        {
                            _canaux.EnvoyerMesure(viewerId, trameForme,
                                paquet => _fileMesure.Writer.TryWrite(RoutingHeader.EncoderFiable(viewerId, paquet)));
                        }
                    }
                }

                if (affiche is { } visible)
                {
                    bool change = visible != dernier;
                    dernier = visible;
                    if (change)
                        _logger.LogInformation("Curseur de l'hôte : {Etat} (0x0F) — {Lecture}.",
                            visible ? "affiché" : "caché",
                            _options.DescriptionCurseur?.Invoke() ?? "lecteur sans description");
                    var trame = new CurseurMessage(visible).ToByteArray();
                    foreach (var viewerId in viewers)
                    {
                        if (!informes.Add(viewerId) && !change) continue;
                        lock (_fileMesure)
                        {
                            _canaux.EnvoyerMesure(viewerId, trame,
                                paquet => _fileMesure.Writer.TryWrite(RoutingHeader.EncoderFiable(viewerId, paquet)));
                        }
                    }
                }
            }
        }
        catch (OperationCanceledException) { }
    }

    private async Task BoucleMesureAsync(WebSocket ws, CancellationToken ct)
    {
        try
        {
            await foreach (var trame in _fileMesure.Reader.ReadAllAsync(ct))
                await EnvoyerBinaireAsync(ws, trame, ct);
        }
        catch (OperationCanceledException) { }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "Boucle d'envoi des pongs interrompue.");
        }
    }

    private async Task BoucleRoutesAsync(WebSocket ws, CancellationToken ct)
    {
        try
        {
            await foreach (var message in _fileRoutes.Reader.ReadAllAsync(ct))
                await EnvoyerTexteAsync(ws, message, ct);
        }
        catch (OperationCanceledException) { }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "Boucle d'annonce des routes interrompue.");
        }
    }

    private async Task BouclePressePapiersAsync(WebSocket ws, CancellationToken ct)
    {
        try
        {
            await foreach (var trame in _filePp.Reader.ReadAllAsync(ct))
                await EnvoyerBinaireAsync(ws, trame, ct);
        }
        catch (OperationCanceledException) { }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "Boucle d'envoi du presse-papiers interrompue.");
        }
    }

    private async Task BoucleSonAsync(WebSocket ws, CancellationToken ct)
    {
        try
        {
            await foreach (var trame in _fileSon.Reader.ReadAllAsync(ct))
                await EnvoyerBinaireAsync(ws, trame, ct);
        }
        catch (OperationCanceledException) { }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "Boucle d'envoi du son interrompue.");
        }
    }

    private IReadOnlyList<MonitorInfo> RafraichirMoniteurs()
    {
        lock (_verrouMoniteurs)
        {
            try
            {
                _moniteurs = _capturer.EnumererMoniteurs().ToArray();
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Énumération des moniteurs impossible.");
            }
            if (_indexMoniteur >= _moniteurs.Length)
                _indexMoniteur = 0;
            return _moniteurs;
        }
    }

    /// Relit la disposition des écrans (au plus toutes les 2 s, sauf si forcé) et
    /// l'annonce aux contrôleurs si elle a changé.
    private void SurveillerMoniteurs(bool forcer)
    {
        long maintenant = Environment.TickCount64;
        if (!forcer && maintenant - _derniereSurveillanceMoniteurs < PeriodeSurveillanceMoniteursMs) return;
        _derniereSurveillanceMoniteurs = maintenant;
        MonitorInfo[] avant;
        lock (_verrouMoniteurs)
        {
            avant = _moniteurs;
        }
        var apres = RafraichirMoniteurs();
        if (avant.AsSpan().SequenceEqual(apres.ToArray())) return;
        _logger.LogInformation("Disposition des écrans modifiée : {Moniteurs}.",
            string.Join(", ", apres.Select(m => $"#{m.Index} {m.Width}x{m.Height} @({m.X},{m.Y})")));
        _ = EnvoyerTexteSafeAsync(new MonitorsEventMessage { Monitors = apres });
    }

    private MonitorInfo MoniteurCourantSansVerrou()
    {
        if (_indexMoniteur < 0 || _indexMoniteur >= _moniteurs.Length)
            return default;
        return _moniteurs[_indexMoniteur];
    }

    private void ChangerMoniteur(int index)
    {
        IReadOnlyList<MonitorInfo> moniteurs;
        lock (_verrouMoniteurs)
        {
            moniteurs = _moniteurs;
        }
        if (index < 0 || index >= moniteurs.Count)
        {
            _logger.LogWarning("Sélection de moniteur {Index} hors bornes ({N} connus), ignorée.", index, moniteurs.Count);
            return;
        }
        lock (_verrouMoniteurs)
        {
            _indexMoniteur = index;
        }
        _identite.Modifier(etat => etat with { IndexMoniteur = index });
        ExigerProchaineFrame();
        _logger.LogInformation("Moniteur {Index} sélectionné par le contrôleur.", index);
    }

    private (int X, int Y) VersEcranGlobal(int frameX, int frameY)
    {
        MonitorInfo moniteur;
        lock (_verrouMoniteurs)
        {
            moniteur = MoniteurCourantSansVerrou();
        }
        if (moniteur.Width <= 0 || moniteur.Height <= 0)
            return (frameX, frameY);
        return CoordinateMapper.MapFrameToScreen(frameX, frameY, Regulation.Scale, moniteur);
    }

    private async Task EnvoyerTexteAsync(WebSocket ws, ControlMessage message, CancellationToken ct)
    {
        var trame = Encoding.UTF8.GetBytes(ControlJson.Serialize(message));
        await _lockEnvoi.WaitAsync(ct);
        try
        {
            await ws.SendAsync(new ArraySegment<byte>(trame), WebSocketMessageType.Text, true, ct);
        }
        finally
        {
            _lockEnvoi.Release();
        }
    }

    private async Task EnvoyerBinaireAsync(WebSocket ws, byte[] paquet, CancellationToken ct)
    {
        await _lockEnvoi.WaitAsync(ct);
        try
        {
            await EnvoyerBinaireSousVerrouAsync(ws, paquet, ct);
        }
        finally
        {
            _lockEnvoi.Release();
        }
    }

    /// Envoi d'une trame routée : par une liaison directe si elle la prend, sinon
    /// par le WebSocket. À appeler sous <see cref="_lockEnvoi"/>.
    private async Task EnvoyerBinaireSousVerrouAsync(WebSocket ws, byte[] paquet, CancellationToken ct)
    {
        if (_routes.AuMoinsUneLiaison
            && RoutingHeader.TrySplit(paquet, out var viewerId, out var charge)
            && _routes.Envoyer(viewerId, charge, connexion => MarqueurBascule(viewerId, connexion)) is { } resultat)
        {
            if (resultat.MarqueurWebSocket is { } marqueur)
                await ws.SendAsync(new ArraySegment<byte>(RoutingHeader.EncoderFiable(viewerId, marqueur)),
                    WebSocketMessageType.Binary, true, ct);
            if (resultat.Pris) return;
        }
        await ws.SendAsync(new ArraySegment<byte>(paquet), WebSocketMessageType.Binary, true, ct);
    }

    private async Task EnvoyerVideoClaireAsync(WebSocket ws, string viewerId, byte[] image, bool? imageCle, CancellationToken ct)
    {
        await _lockEnvoi.WaitAsync(ct);
        try
        {
            var resultat = _routes.EnvoyerVideoClaire(viewerId, image, connexion => MarqueurBascule(viewerId, connexion));
            if (resultat?.MarqueurWebSocket is { } marqueur)
                await ws.SendAsync(new ArraySegment<byte>(RoutingHeader.EncoderFiable(viewerId, marqueur)),
                    WebSocketMessageType.Binary, true, ct);
            if (resultat?.Pris == true) return;
            var chiffre = _canaux.ChiffrerPrincipal(viewerId, image);
            if (chiffre is not null)
                await EnvoyerBinaireSousVerrouAsync(ws, RoutingHeader.Encoder(viewerId, chiffre, imageCle), ct);
        }
        finally
        {
            _lockEnvoi.Release();
        }
    }

    private void SurRapportReception(string viewerId, RapportReceptionMessage rapport)
    {
        if (!Regulation.AdaptationApplicable)
        {
            _adaptation.Oublier(viewerId);
            return;
        }
        if (_adaptation.Rapporter(viewerId, rapport, DateTime.UtcNow) is not { } facteur) return;
        var accuse = Regulation.DefinirFacteurAdaptation(facteur);
        if (accuse is null) return;
        _logger.LogInformation("Adaptation au réseau : débit à {Pct} % du nominal ({Kbits} kbit/s) — {Viewer} : "
            + "{Perdues}/{Total} images perdues, RTT {Rtt} ms.",
            accuse.AdaptationPct, accuse.DebitKbits, viewerId, rapport.ImagesPerdues,
            rapport.ImagesRecues + rapport.ImagesPerdues,
            rapport.RttMs == RapportReceptionMessage.RttInconnu ? "?" : (object)rapport.RttMs);
        _ = EnvoyerTexteSafeAsync(accuse);
    }

    /// <summary>
    /// Marqueur de bascule de route chiffré pour ce contrôleur ; <c>null</c> sans
    /// canal établi.
    /// </summary>
    private byte[]? MarqueurBascule(string viewerId, uint connexion)
    {
        byte[]? paquet = null;
        _canaux.EnvoyerMesure(viewerId, new BasculeRouteMessage(connexion).ToByteArray(),
            p => paquet = p);
        return paquet;
    }

    private void LivrerUdp(byte[] enveloppe)
    {
        lock (_verrouReception)
            TraiterBinaire(enveloppe);
    }

    private async Task EnvoyerTexteSafeAsync(ControlMessage message)
    {
        try
        {
            if (_websocketCourant is { State: WebSocketState.Open } ws)
                await EnvoyerTexteAsync(ws, message, CancellationToken.None);
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "Accusé de contrôle non remis (connexion fermée).");
        }
    }

    /// Met à jour l'état et prévient les abonnés.
    private void DefinirEtat(EtatStreaming etat)
    {
        _etat = etat;
        EtatChange?.Invoke(etat);
    }

    public void Dispose()
    {
        if (_disposed) return; // idempotent
        _disposed = true;
        Stop();
        lock (_verrouSon) ArreterSonSansVerrou();
        RelacherEncodeur();
        if (_surveillantPp is not null)
        {
            _surveillantPp.Copie -= SurCopieLocale;
            _surveillantPp.Echec -= SurEchecPressePapiers;
        }
        FermerToutesSessionsPressePapiers();
        _fichiers.Dispose();
        _salon.Dispose();
        _tunnels.Dispose();
        _manettes.Dispose();
        _micro.Dispose();
        _canaux.Dispose();
        _capturer.Dispose();
        _entree.Dispose();
        _bureau.Dispose();
        _lockEnvoi.Dispose();
    }

    /// Résultat des sondes d'encodage matériel H.265 et AV1.
    private readonly record struct SondesMaterielles(bool H265, string? MotifH265, bool Av1, string? MotifAv1);

    /// <summary>
    /// Bilan de cadence en mode cadence constante : toutes les 10 s, journalise
    /// la cadence réellement émise quand elle reste sous la cible.
    /// </summary>
    private sealed class BilanCadence
    {
        private readonly Stopwatch _fenetre = Stopwatch.StartNew();
        private int _emises;
        private double _sommeMs;
        private double _sommeEncodageMs;
        private double _maxMs;
        private int _ticks;

        public void Compter(bool emise, TimeSpan construction, TimeSpan travail, int cible,
            Microsoft.Extensions.Logging.ILogger logger)
        {
            _ticks++;
            if (emise) _emises++;
            double travailMs = travail.TotalMilliseconds;
            _sommeMs += travailMs;
            _sommeEncodageMs += construction.TotalMilliseconds;
            _maxMs = Math.Max(_maxMs, travailMs);
            if (_fenetre.Elapsed < TimeSpan.FromSeconds(10)) return;

            double fps = _emises / _fenetre.Elapsed.TotalSeconds;
            if (fps < cible * 0.95)
            {
                double encodageMoyen = _sommeEncodageMs / Math.Max(1, _ticks);
                logger.LogInformation("Cadence Ultra : {Fps:0.0} i/s émises pour {Cible} visées — tick {Moy:0.0} ms "
                    + "(dont capture+encodage {Encodage:0.0}, max {Max:0.0}), budget {Budget:0.0} ms.{Piste}",
                    fps, cible, _sommeMs / Math.Max(1, _ticks), encodageMoyen, _maxMs, 1000d / cible,
                    encodageMoyen > 700d / cible
                        ? " Capture+encodage hors budget : GPU en économie d'énergie ? (pilote NVIDIA : gestion de l'alimentation → performances maximales)"
                        : "");
            }
            _fenetre.Restart();
            _emises = 0;
            _sommeMs = 0;
            _sommeEncodageMs = 0;
            _maxMs = 0;
            _ticks = 0;
        }
    }
}
