/*
 * Runs the controller side of one remote-control session. It gets a viewer token, opens a
 * WebSocket to the relay and runs one end-to-end handshake per password candidate. It then
 * exchanges encrypted input, video, audio, clipboard, file, tunnel and measurement traffic. Two
 * background tasks drive it: a connection loop that reconnects, re-resolves or moves relays, and a
 * send loop that drains one queue, preferring a direct UDP link for binary frames. Incoming frames
 * are decrypted and routed by stream, with video handed to a dedicated decoding thread. Features
 * switch on from the agent's settings acknowledgement, capped by the licence, and DisposeAsync
 * stops everything once.
 */
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text;
using Avalonia;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using RalneRo.Controller.Client.Fichiers;
using RalneRo.Controller.Client.Lanceur;
using RalneRo.Controller.Client.Mesure;
using RalneRo.Controller.Client.PressePapiers;
using RalneRo.Controller.Client.Tunnels;
using RalneRo.Controller.Core.Comptes;
using RalneRo.Controller.Core.Machines;
using RalneRo.Controller.Core.Relais;
using RalneRo.Controller.Core.Session;
using RalneRo.Media;
using RalneRo.Protocol;
using RalneRo.Protocol.Comptes;
using RalneRo.Protocol.Control;
using RalneRo.Protocol.Decouverte;
using RalneRo.Protocol.E2E;
using RalneRo.Protocol.Relais;
using RalneRo.Transport;

namespace RalneRo.Controller.Client;

public sealed partial class ControllerSession : IAsyncDisposable, RalneRo.Controller.Salon.ISessionSalon
{
    private readonly MachineListClient _api;
    private readonly GestionCompte _compte;
    /// <summary>
    /// Password candidates after the constructor drops empty entries, adds uppercase variants and
    /// removes duplicates; each handshake round starts one handshake per entry.
    /// </summary>
    private readonly IReadOnlyList<string> _candidatsInitiaux;
    private readonly string? _utilisateur;
    /// <summary>
    /// The connection loop and the send loop are both started at the end of the constructor and run
    /// until _cts is cancelled.
    /// </summary>
    private readonly Task _boucleConnexion;
    private readonly Task _boucleEmission;
    /// <summary>
    /// Set by the connection loop for the life of one socket and reset to null between connections;
    /// senders only queue data while it exists and reports Open.
    /// </summary>
    private volatile ClientWebSocket? _ws;
    /// <summary>
    /// One pending handshake per distinct candidate, alive from DemarrerHandshake until an
    /// acknowledgement succeeds or LibererHandshakes disposes them.
    /// </summary>
    private Dictionary<string, E2EHandshake>? _handshakes;
    private CandidatsHandshake? _candidats;
    /// <summary>
    /// Null until a handshake completes; its presence is what Chiffre reports, and most senders
    /// silently drop data while it is null.
    /// </summary>
    private SecureChannel? _canal;
    private SessionPressePapiers? _pressePapiers;
    private string? _viewerId;
    private long _framesRecues;
    private long _octetsRecus;
    /// <summary>
    /// Render gate set to 1 with CompareExchange when an image is handed to subscribers; further
    /// bitmap frames are dropped until RenduTermine puts it back to 0.
    /// </summary>
    private int _enAttenteRendu;
    private WriteableBitmap? _bitmapVideo;
    /// <summary>
    /// Once true, the connection loop stops, PilerEnvoyer discards frames and delayed password
    /// refusals and the duration limit no longer act.
    /// </summary>
    private volatile bool _arretDefinitif;
    /// <summary>
    /// Set to 1 by the first DisposeAsync; later calls return at once.
    /// </summary>
    private int _libere;
    private readonly Thread _filDecodage;
    /// <summary>
    /// Images queued for decoding but not yet taken by the decoding thread; gap-only and codec-only
    /// work items are not counted.
    /// </summary>
    private int _imagesEnFile;
    /// <summary>
    /// Stamped into every TravailVideo when queued; the decoding thread skips items whose stamp no
    /// longer matches the current value.
    /// </summary>
    private int _generationVideo;
    /// <summary>
    /// Backlog at which the decoding thread reports the waiting images as lost before decoding the
    /// next one.
    /// </summary>
    internal const int RetardMaxImagesDecodage = 6;
    private readonly ReceptionAudio _audio;
    /// <summary>
    /// Duration measured from the first encrypted channel when the relay closes the socket for the
    /// licence time limit; used by MinutesLimite when the licence itself gives no minutes.
    /// </summary>
    private int _minutesLimiteRelais;
    private DateTimeOffset? _premierCanalUtc;
    /// <summary>
    /// Makes ArmerLimiteDuree start its timer only once, even when the channel is rebuilt after
    /// reconnections.
    /// </summary>
    private int _limiteDureeArmee;
    /// <summary>
    /// Bumped on every acknowledgement outcome and on refusal; a delayed refusal only fires if the
    /// value it captured is still current.
    /// </summary>
    private int _generationRefus;
    /// <summary>
    /// Lets MotDePasseRefuse be raised at most once per session.
    /// </summary>
    private int _refusSignale;
    /// <summary>
    /// Relay currently used; starts as the server URL and is replaced by relay resolution, relay
    /// moves and the move watcher, always through Volatile or Interlocked.
    /// </summary>
    private string _relaisUrl;
    private readonly ResolutionRelais _resolution;
    /// <summary>
    /// Relay where the machine was last reached, normalised; relay resolution prefers it, and it is
    /// cleared if that relay is drained.
    /// </summary>
    private volatile string? _dernierRelaisConnu;
    /// <summary>
    /// Allows AcheterJetonAsync to re-resolve the relay only once after an unknown-machine answer;
    /// reset when the machine is found on a relay.
    /// </summary>
    private bool _resolutionApres404;
    /// <summary>
    /// Set to 1 by the move watcher before aborting the socket, so the connection loop treats the
    /// resulting cancellation as a move and reconnects at once instead of stopping.
    /// </summary>
    private int _demenagementDemande;
    private CancellationTokenSource? _veilleDemenagement;
    private bool _decodageVideoImpossible;
    private ClientFichiers? _fichiers;
    private ClientLanceur? _lanceur;
    private LiaisonPair? _liaison;
    /// <summary>
    /// Secret exported by the completed handshake; a direct link cannot be proposed without it.
    /// </summary>
    private byte[]? _secretTransport;
    /// <summary>
    /// UDP port announced by the relay in hello_ok; null or out of range means no UDP endpoint can
    /// be built.
    /// </summary>
    private int? _portUdpServeur;
    /// <summary>
    /// Connection identifier received with the host candidates; the UDP relay path uses this value
    /// plus one.
    /// </summary>
    private uint? _connexionDirecte;
    /// <summary>
    /// Relay token that arrived before the host candidates; SurCandidatsHote consumes it once the
    /// connection identifier is known.
    /// </summary>
    private byte[]? _jetonRelaisEnAttente;
    private readonly SondesRelaisSession _sondesRelais;
    /// <summary>
    /// Link for which a session relay was already requested, so a second designation for the same
    /// link is ignored.
    /// </summary>
    private LiaisonPair? _relaisSessionDemandePour;
    /// <summary>
    /// Received and lost image counts for the current second; EmettreRapportReception swaps both to
    /// zero on every tick.
    /// </summary>
    private int _imagesRecuesRapport;
    private int _imagesPerduesRapport;
    /// <summary>
    /// True when direct candidates are skipped and only the UDP relay path of the link is used.
    /// </summary>
    private bool _relaisUdpSeul;
    /// <summary>
    /// Guards ProposerConnexionDirecteAsync so only one proposal runs at a time.
    /// </summary>
    private int _propositionEnCours;
    /// <summary>
    /// Shared by all sessions in the process: the clipboard reception folder is purged by the first
    /// session that opens a clipboard session.
    /// </summary>
    private static int _tamponReceptionPurge;
    /// <summary>
    /// Whether the agent accepts clipboard images; kept so a clipboard session opened later gets
    /// the same setting.
    /// </summary>
    private volatile bool _imagesHote;

    // ---------- Événements ----------
    /// <summary>Changement d'état (Inactif/Connexion/Handshake/Direct/Reconnexion/Echec…).</summary>
    public event Action<EtatSession>? EtatChange;

    /// <summary>Frame reçue, DÉJÀ décodée en bitmap — livrée hors thread d'UI.</summary>
    public event Action<FrameDistante>? FramePrete;

    /// <summary>Image décodée à rendre directement, sans passer par un bitmap.</summary>
    public event Action<FrameDirecte>? FrameDirectePrete;

    /// <summary>Notification d'état/erreur.</summary>
    public event Action<NotificationSession>? Notifie;

    /// <summary>Le mot de passe a été refusé par l'autre bout.</summary>
    public event Action? MotDePasseRefuse;

    /// <summary>La durée autorisée est écoulée : la session a été fermée.</summary>
    public event Action? LimiteDureeAtteinte;

    /// <summary>Instant UTC où la licence fermera la session ; null = aucune limite de durée.</summary>
    public DateTimeOffset? FinImposee { get; private set; }

    /// <summary>VRAI sitôt que la durée de licence est écoulée.</summary>
    public bool DureeEcoulee { get; private set; }

    /// <summary>Minutes de la limite : celles de la licence, sinon celles constatées à la
    /// fermeture par le relais.</summary>
    public int MinutesLimite => Droits.DureeSessionMinutes > 0 ? Droits.DureeSessionMinutes : _minutesLimiteRelais;

    /// <summary>Liste des écrans exposée par l'agent (au handshake + leur mise à
    /// jour à chaud).</summary>
    public event Action<IReadOnlyList<MonitorInfo>>? MoniteursArrivent;

    /// <summary>Bureau SÉCURISÉ actuel (UAC/Ctrl+Alt+Suppr/session verrouillée).</summary>
    public event Action<bool>? BureauChange;

    /// <summary>Capture RDP réduite par l'agent.</summary>
    public event Action<bool>? CaptureRdpBloquee;

    /// <summary>Stats affichage mises à jour chaque seconde (images/s, Kio/s).</summary>
    public event Action<double, double>? Stats;

    /// <summary>Réglage vidéo appliqué par l'agent.</summary>
    public event Action<VideoSettingsAckMessage>? ReglageAgentChange;

    /// <summary>Son distant : l'état a changé.</summary>
    public event Action? SonChange;

    public string MachineId { get; }
    public string ServeurUrl { get; }

    /// <summary>Relais ACTUELLEMENT utilisé.</summary>
    public string RelaisUrl => Volatile.Read(ref _relaisUrl);

    /// <summary>VRAI quand le contrôleur passe par le pool de relais (cf.
    /// <see cref="ResolutionRelais.PoolActif"/>).</summary>
    public bool PoolRelais => ResolutionRelais.PoolActif(ServeurUrl);

    /// <summary>Le relais où le poste a été joint, pour y rester. Jamais levé avec un
    /// serveur personnalisé.</summary>
    public event Action<string>? RelaisRetenu;

    /// <summary>Nom remonté par l'agent au hello_ok ; id en repli.</summary>
    public string NomMachine { get; private set; }

    /// <summary>ViewerId remis par le relais au hello_ok.</summary>
    public string? ViewerId => _viewerId;

    /// <summary>Vrai une fois le canal chiffré établi.</summary>
    public bool Chiffre => _canal is not null;

    public EtatSession Etat { get; private set; }
    public (int Largeur, int Hauteur) DimensionsFrame { get; private set; }

    /// <summary>Écran demandé (index 0-based) ; appliqué au prochain handshake.</summary>
    public int MoniteurChoisi { get; set; }

    /// <summary>Preset choisi, <b>plafonné par les droits de licence</b>.</summary>
    public PresetVideo Preset
    {
        // The setter runs every value through ControllerPresets.Limiter with the current rights,
        // so a preset above the licence is lowered before it is stored.
        get => _preset;
        set => _preset = ControllerPresets.Limiter(value, Droits);
    }

    /// <summary>Repli kbit/s choisi par l'utilisateur (0 = pas choisi).</summary>
    public ushort DebitVideo { get; private set; }

    /// <summary>Le repli tel qu'il est effectivement considéré après plafonnement de
    /// licence.</summary>
    public ushort DebitVideoApplique => ControllerPresets.LimiterDebit(DebitVideo, Droits);

    /// <summary>L'agent accepte un repli kbit/s réglé depuis le contrôleur.</summary>
    public bool DebitReglable { get; private set; }

    /// <summary>L'agent a annoncé l'Ultra ET la licence le permet.</summary>
    public bool UltraAutorise { get; private set; }

    public bool LicencePermet(string option) => Droits.Permet(option);

    /// <summary>« Son » local actif (lecture du flux de l'agent sur le haut-parleur).</summary>
    public bool SonActif => _audio.Actif;

    /// <summary>L'agent a annoncé la capacité son et la licence la permet.</summary>
    public bool SonDisponible { get; private set; }

    /// <summary>Navigation et transferts de fichiers — UNE instance pour la session.</summary>
    public ClientFichiers Fichiers => _fichiers ??= new ClientFichiers(
        EnvoyerPressePapiers,
        SystemeFichiersLocal.Instance,
        PlateformeControleur.Journal);

    /// <summary>Lanceur d'applications — UNE instance pour toute la session.</summary>
    public ClientLanceur Lanceur
    {
        // Lazy creation without a lock: if two threads race, CompareExchange keeps the first
        // instance stored and the loser returns that one, so only one launcher is ever handed out.
        get
        {
            if (_lanceur is { } lanceur)
                return lanceur;
            var nouveau = new ClientLanceur(EnvoyerSalon, PlateformeControleur.Journal);
            return Interlocked.CompareExchange(ref _lanceur, nouveau, null) ?? nouveau;
        }
    }

    /// <summary>L'agent a annoncé le service fichiers et la licence le permet.</summary>
    public bool FichiersDisponibles { get; private set; }
    public event Action? FichiersDisponiblesChange;

    /// <summary>L'agent a annoncé les tunnels et la licence les permet.</summary>
    public bool TunnelsDisponibles { get; private set; }
    public event Action? TunnelsDisponiblesChange;

    /// <summary>L'agent a annoncé la capacité manette avec cette session.</summary>
    public bool ManetteDisponible { get; private set; }
    public event Action? ManetteDisponibleChange;

    /// <summary>L'agent a annoncé le micro distant et la licence le permet.</summary>
    public bool MicroDisponible { get; private set; }

    /// <summary>L'agent accepte la saisie de texte.</summary>
    public bool TexteDisponible { get; private set; }

    /// <summary>L'agent accepte les déplacements relatifs de la souris.</summary>
    public bool SourisRelativeDisponible { get; private set; }

    public event Action? MicroDisponibleChange;

    /// <summary>La manette distante a vibré.</summary>
    public event Action<VibrationManetteMessage>? VibrationRecue;

    /// <summary>Le curseur distant DOIT changer.</summary>
    public event Action? CurseurDistantChange;

    /// <summary>Forme déclarée du curseur de la machine.</summary>
    public FormeCurseur FormeCurseurDistant { get; private set; }

    public event Action? FormeCurseurDistantChange;

    /// <summary>La mesure de latence est active avec cette session.</summary>
    public bool MesureDisponible { get; private set; }

    /// <summary>Latence mesurée (aller-retour), lissée ; null tant qu'aucun pong n'est
    /// revenu.</summary>
    public double? RttMs { get; private set; }

    /// <summary>La vidéo arrive en clair sur la liaison directe.</summary>
    public bool VideoEnClair { get; private set; }

    /// <summary>Changement de la route, du RTT ou de la forme vidéo.</summary>
    public event Action? MesureChange;

    /// <summary>L'adaptation en direct est active avec cette session.</summary>
    public bool AdaptationDisponible { get; private set; }

    /// <summary>Encombrement du flux (0-100) annoncé par l'agent.</summary>
    public int? AdaptationPct { get; private set; }

    /// <summary>Relais UDP forcé pour CETTE session.</summary>
    public bool ToujoursRelais { get; init; }

    /// <summary>Session Windows précise ; <c>null</c> = bureau actuel.</summary>
    public int? SessionWindows { get; init; }

    /// <summary>Sessions du poste, à jour à chaque envoi de l'agent.</summary>
    public IReadOnlyList<SessionBureau>? SessionsBureau { get; private set; }

    public event Action<IReadOnlyList<SessionBureau>>? SessionsBureauRecues;

    /// <summary>Le panneau des sessions demande la reprise de la session choisie.</summary>
    public Func<SessionBureau, Task>? ChangerDeSession { get; set; }

    /// <summary>
    /// The first list completes the one-shot wait used by AttendreSessionsAsync; later lists only
    /// refresh SessionsBureau and raise the event.
    /// </summary>
    internal void RecevoirSessionsBureau(IReadOnlyList<SessionBureau> sessions)
    {
        SessionsBureau = sessions;
        _sessionsAttendues.TrySetResult(sessions);
        SessionsBureauRecues?.Invoke(sessions);
    }

    /// <summary>Attend la liste des sessions de l'agent ; null au délai.</summary>
    public async Task<IReadOnlyList<SessionBureau>?> AttendreSessionsAsync(
        TimeSpan delai, CancellationToken ct = default)
    {
        // Races the one-shot sessions task against a delay; the delay losing returns the list,
        // which can itself be null when the agent offers no sessions, is offline or the session
        // failed. If ct is cancelled the delay task ends first and the result is null.
        var attente = _sessionsAttendues.Task;
        return await Task.WhenAny(attente, Task.Delay(delai, ct)).ConfigureAwait(false) == attente
            ? await attente.ConfigureAwait(false) : null;
    }

    internal ReceptionAudio Audio => _audio;

    /// <summary>Dernier réglage vidéo appliqué par l'agent.</summary>
    public VideoSettingsAckMessage? DernierReglageAgent { get; private set; }

    /// <summary>
    /// Public entry point: delegates to the internal constructor with default audio, account, API
    /// client, relay resolution and relay probes.
    /// </summary>
    public ControllerSession(
        string serveurUrl, string machineId, IReadOnlyList<string> candidatsMotDePasse,
        string? utilisateur = null, string? dernierRelais = null)
        : this(serveurUrl, machineId, candidatsMotDePasse, utilisateur, null, null, null, null, dernierRelais, null)
    {
    }

    /// <summary>
    /// Decides the delay after a relay closure and how long unknown-machine answers are retried;
    /// told of each successful connection.
    /// </summary>
    private readonly PolitiqueReconnexion _politiqueReconnexion = new(null);
    /// <summary>
    /// Guards _fileEnvoi and the replacement of _signalEnvoi, so a producer either finds the new
    /// signal or the send loop sees the queued frame.
    /// </summary>
    private readonly object _syncFile = new();
    private readonly Queue<byte[]> _fileEnvoi = new();
    private TaskCompletionSource _signalEnvoi =
        new(TaskCreationOptions.RunContinuationsAsynchronously);
    private readonly CancellationTokenSource _cts = new();
    /// <summary>
    /// Held around encryption and enqueueing together, so frames enter the send queue in the order
    /// their counters were assigned.
    /// </summary>
    private readonly object _verrouChiffrement = new();
    private readonly ReceptionVideo _video = new(null);
    /// <summary>
    /// Serialises all use of _video between the decoding thread and DisposeAsync.
    /// </summary>
    private readonly object _verrouVideo = new();
    /// <summary>
    /// Unbounded queue from the receive paths to the decoding thread; CompleteAdding in
    /// DisposeAsync ends the thread's loop.
    /// </summary>
    private readonly BlockingCollection<TravailVideo> _travauxVideo = new(new ConcurrentQueue<TravailVideo>());
    /// <summary>
    /// Starts true so the first connection attempt resolves the relay when the relay pool is in
    /// use; failures set it again.
    /// </summary>
    private volatile bool _relaisAResoudre = true;
    private PresetVideo _preset = ControllerPresets.Defaut;

    /// <summary>Codec choisi par l'utilisateur, normalisé ; « auto » laisse l'agent décider.</summary>
    public string ChoixCodec { get; private set; } = "auto";
    /// <summary>
    /// Codecs the platform could only decode in software; replaced as a whole array so readers on
    /// other threads see a complete list.
    /// </summary>
    private volatile string[] _codecsExclus = Array.Empty<string>();

    /// <summary>
    /// Licence rights captured from the current account when the session is created unless set by
    /// the caller; presets, bit rates and features are capped against them.
    /// </summary>
    public DroitsLicence Droits { get; init; } = GestionCompte.Courant.Droits;

    /// <summary>Tunnels TCP/UDP — un service par session.</summary>
    public SessionTunnels Tunnels { get; } = new(RoleTunnels.Controleur, PlateformeControleur.Journal);

    /// <summary>Le curseur de la machine est visible.</summary>
    public bool CurseurDistantVisible { get; private set; } = true;

    /// <summary>Route actuelle du flux.</summary>
    public string Route { get; private set; } = RoutesSession.RelaisTcp;

    private readonly MesureRoute _mesure = new();
    /// <summary>
    /// Serialises SurBinaire between the WebSocket read loop and the UDP delivery callbacks, so
    /// decryption and dispatch never run concurrently.
    /// </summary>
    private readonly object _verrouReception = new();
    /// <summary>
    /// Guards the route, RTT and clear-video state that the route measurement changes together.
    /// </summary>
    private readonly object _verrouMesure = new();
    /// <summary>
    /// One-shot result for AttendreSessionsAsync: completed with the first session list, or with
    /// null on failure, offline agent or an agent without sessions.
    /// </summary>
    private readonly TaskCompletionSource<IReadOnlyList<SessionBureau>?> _sessionsAttendues =
        new(TaskCreationOptions.RunContinuationsAsynchronously);
    /// <summary>
    /// Tracks keys around a paste so Ctrl+V can trigger a file transfer and the held keys can be
    /// replayed afterwards.
    /// </summary>
    private readonly CollageAuDistant _collage = new();

    internal ControllerSession(
        string serveurUrl, string machineId, IReadOnlyList<string> candidatsMotDePasse,
        string? utilisateur, ReceptionAudio? receptionAudio,
        GestionCompte? compte = null, MachineListClient? api = null,
        ResolutionRelais? resolution = null, string? dernierRelais = null,
        SondesRelaisSession? sondesRelais = null)
    {
        // Optional collaborators fall back to the process-wide instances, so tests can inject
        // their own.
        _sondesRelais = sondesRelais ?? SondesRelaisSession.Courante;
        _compte = compte ?? GestionCompte.Courant;
        _api = api ?? new MachineListClient(null);
        _resolution = resolution ?? ResolutionRelais.Courante;
        _dernierRelaisConnu = ResolutionRelais.Normaliser(dernierRelais);
        _relaisUrl = serveurUrl;
        // Without an injected audio receiver, the platform's Opus decoder factory is used when
        // set, otherwise DecodeurOpus.
        _audio = receptionAudio ?? new ReceptionAudio(null, () =>
            PlateformeControleur.FabriqueDecodeurOpus?.Invoke() ?? new DecodeurOpus(), null);
        ArgumentException.ThrowIfNullOrWhiteSpace(serveurUrl);
        ArgumentException.ThrowIfNullOrWhiteSpace(machineId);
        ArgumentNullException.ThrowIfNull(candidatsMotDePasse);

        ServeurUrl = serveurUrl;
        MachineId = machineId;
        NomMachine = machineId;
        _utilisateur = utilisateur;
        // Builds the candidate list: empty entries are dropped, a candidate for which
        // CodeUsageUnique.VarianteMajuscule returns a variant is followed by that variant, and
        // duplicates are removed. For example "abc" with variant "ABC" and a second "abc" give
        // ["abc", "ABC"].
        _candidatsInitiaux = [..candidatsMotDePasse.Where(c => !string.IsNullOrEmpty(c))
                                                   .SelectMany(c => CodeUsageUnique.VarianteMajuscule(c) is { } majuscule
                                                       ? new[] { c, majuscule }
                                                       : new[] { c })
                                                   .Distinct()];
        // A session cannot start without at least one usable candidate.
        if (_candidatsInitiaux.Count == 0)
            throw new ArgumentException("Aucun mot de passe candidat fourni.", nameof(candidatsMotDePasse));
        _candidats = NouveauxCandidats();

        // The video receiver asks for a keyframe through the control plane, for instance after
        // lost images.
        _video.ImageCleDemandee += () => EnvoyerControle(new RequestKeyframeMessage());
        // The receiver only accepts codecs this controller currently announces, so a codec dropped
        // from the announcement is refused.
        _video.CodecAccepte = codec => DecodeursAnnonces.Contains(codec);
        // A codec that only decodes in software is excluded and the decoders are announced again,
        // so the agent can move to the next codec on the list.
        _video.DecodageLogiciel += codec =>
        {
            _codecsExclus = _codecsExclus.Append(codec).Distinct().ToArray();
            Notify($"{ChoixCodecs.Libelle(codec)} non décodable en matériel sur ce poste — codec suivant.", 1);
            AnnoncerDecodeurs();
        };
        _video.DecodeurImpossible += SurDecodeurImpossible;
        _video.ImagePrete += SurImageDecodee;
        // Background thread so it never keeps the process alive; it runs BoucleDecodage until the
        // work queue is completed.
        _filDecodage = new Thread(BoucleDecodage) { IsBackground = true, Name = "RalneRo décodage vidéo" };
        // Raising the priority can fail on some platforms; decoding then runs at normal priority.
        try { _filDecodage.Priority = ThreadPriority.AboveNormal; } catch { /* best-effort */ }
        _filDecodage.Start();
        // If the audio stack cannot start, sound is reported as unavailable for this session and
        // subscribers are told.
        _audio.Impossible += motif =>
        {
            SonDisponible = false;
            Notify($"Son indisponible sur ce poste : {motif}", 1);
            SonChange?.Invoke();
        };
        Tunnels.Notification += Notify;
        // Both loops start last, once every field and handler they use has been set.
        _boucleConnexion = Task.Run(() => BoucleConnexionAsync(_cts.Token));
        _boucleEmission = Task.Run(() => BoucleEmissionAsync(_cts.Token));
    }

    /// <summary>
    /// Stores the index and sends it as one little-endian 32-bit value; before the channel exists
    /// nothing is sent, and SurE2eAck re-sends MoniteurChoisi once the channel opens.
    /// </summary>
    public void SelectionnerMoniteur(int index)
    {
        MoniteurChoisi = index;
        EnvoyerDonnees((byte)MessageType.SelectDisplay, EnInt32LE(index));
    }

    /// <summary>
    /// The normalised choice is only re-announced when it changes and the channel is up; otherwise
    /// SurE2eAck announces it with the first decoder list.
    /// </summary>
    public void DefinirCodec(string choix)
    {
        var normalise = ChoixCodecs.Normaliser(choix);
        if (normalise == ChoixCodec)
            return;
        ChoixCodec = normalise;
        if (Chiffre)
            AnnoncerDecodeurs();
    }

    /// <summary>Décodeurs annoncés à l'agent : ceux du poste non exclus, filtrés par le
    /// choix de l'utilisateur ; aucun si le décodage vidéo est impossible.</summary>
    public IReadOnlyList<string> DecodeursAnnonces =>
        ChoixCodecs.Decodeurs(ChoixCodec, _decodageVideoImpossible
            ? Array.Empty<string>()
            : PlateformeControleur.DecodeursVideo().Where(c => !_codecsExclus.Contains(c)));

    /// <summary>
    /// Control message listing decoders and screen facts; optional fields stay null instead of
    /// false when a value is unknown or the feature is absent, and deferred paste is only offered
    /// when the licence allows files.
    /// </summary>
    private void AnnoncerDecodeurs()
    {
        var hello = new DecodeursMessage
        {
            Decodeurs = DecodeursAnnonces,
            CadenceEcran = PlafondCadence > 0 ? PlafondCadence : null,
            LargeurEcran = DefinitionEcran?.Largeur,
            HauteurEcran = DefinitionEcran?.Hauteur,
            PressePapiersImages = RalneRo.Controller.Client.PressePapiers.SurveillantPressePapiers.Systeme is { ImagesDisponibles: true }
                ? true : null,
            CollageDiffere = RalneRo.Controller.Client.PressePapiers.SurveillantPressePapiers.Systeme is { DiffereDisponible: true }
                && LicencePermet("fichiers") ? true : null,
        };
        EnvoyerControle(hello);
    }

    /// <summary>Définition d'écran du contrôleur annoncée à l'agent ; null tant qu'elle
    /// n'est pas connue.</summary>
    public (int Largeur, int Hauteur)? DefinitionEcran { get; set; }

    /// <summary>
    /// Sends the preset after licence and frame-rate capping, together with the bit rate fallback
    /// capped by the licence and whether the agent accepts it.
    /// </summary>
    public void AppliquerPreset(PresetVideo preset)
    {
        Preset = preset;
        EnvoyerDonnees((byte)MessageType.VideoSettings, PlafonnerCadence(Preset).VersOctetsReglage(
            ControllerPresets.LimiterDebit(DebitVideo, Droits), DebitReglable));
    }

    /// <summary>Cadence maximale souhaitée par le contrôleur (0 = aucune).</summary>
    public byte PlafondCadence { get; set; }

    /// <summary>
    /// Caps the frame rate only when a cap is set. With a cap of 60, a 30 fps preset is returned
    /// unchanged, a 120 fps preset becomes 60, and a preset with Fps 255 is always replaced by the
    /// cap.
    /// </summary>
    private PresetVideo PlafonnerCadence(PresetVideo preset)
    {
        if (PlafondCadence <= 0 || (preset.Fps != 255 && preset.Fps <= PlafondCadence))
            return preset;
        return preset with { Fps = PlafondCadence };
    }

    /// <summary>Repli kbit/s réglé depuis l'écran, appliqué à chaud si l'agent l'accepte.</summary>
    public void DefinirDebitVideo(ushort debit)
    {
        // The value is normalised then capped before comparison; if the agent does not accept live
        // bit rate changes, it is only stored and sent once the agent announces DebitReglable.
        debit = ControllerPresets.LimiterDebit(ControllerPresets.NormaliserDebit(debit), Droits);
        if (debit == DebitVideo)
            return;
        DebitVideo = debit;
        if (DebitReglable)
            AppliquerPreset(Preset);
    }

    /// <summary>
    /// Absolute position as two little-endian 32-bit values, eight bytes in all.
    /// </summary>
    public void EnvoyerSouris(int x, int y) =>
        EnvoyerDonnees((byte)MessageType.MouseMove, EnInt32LE(x, y));

    /// <summary>
    /// Dropped unless the agent accepts relative moves. SourisRelativeMessage.Decouper yields the
    /// pieces, each sent as two little-endian 16-bit values; the 4-byte stack buffer is reused
    /// because EnvoyerDonnees copies it.
    /// </summary>
    public void EnvoyerSourisRelative(int dx, int dy)
    {
        if (!SourisRelativeDisponible)
            return;
        Span<byte> octets = stackalloc byte[4];
        foreach (var delta in SourisRelativeMessage.Decouper(dx, dy))
        {
            BinaryPrimitives.WriteInt16LittleEndian(octets[..2], delta.Dx);
            BinaryPrimitives.WriteInt16LittleEndian(octets[2..], delta.Dy);
            EnvoyerDonnees((byte)MessageType.SourisRelative, octets);
        }
    }

    public void EnvoyerBoutonSouris(int bouton, bool enfonce)
    {
        // Only presses are reported to the paste tracker as other input; releases are sent without
        // it.
        if (enfonce)
            _collage.AutreEntree();
        EnvoyerDonnees((byte)MessageType.MouseButton, [(byte)bouton, enfonce ? (byte)1 : (byte)0]);
    }

    public void EnvoyerMolette(int delta) =>
        EnvoyerDonnees((byte)MessageType.MouseWheel, EnInt32LE(delta));

    /// <summary>Touche physique émise ; passe par le compositeur de touches mortes
    /// quand l'agent accepte la saisie de texte.</summary>
    public void EnvoyerTouche(int vk, bool enfonce)
    {
        // The dead-key composer is used only when the agent accepts text: composed text goes
        // through EnvoyerTexte and every other action as a raw key.
        if (Composeur is { } composeur && TexteDisponible)
        {
            foreach (var action in composeur.Traiter(vk, enfonce))
            {
                if (action.Texte is { } texte)
                    EnvoyerTexte(texte);
                else
                    EnvoyerToucheBrute(action.Vk, action.Enfonce);
            }
            return;
        }
        EnvoyerToucheBrute(vk, enfonce);
    }

    /// <summary>Compositeur de touches mortes actif.</summary>
    public ComposeurTouchesMortes? Composeur { get; set; }

    /// <summary>
    /// The paste tracker decides per key, knowing whether clipboard files are waiting: Retenir
    /// holds the key back, Coller starts the file paste in the background without sending the key,
    /// anything else sends it.
    /// </summary>
    private void EnvoyerToucheBrute(int vk, bool enfonce)
    {
        switch (_collage.Touche(vk, enfonce, _pressePapiers?.FichiersEnAttente ?? false))
        {
            case DecisionTouche.Retenir:
                return;
            case DecisionTouche.Coller:
                _ = CollerFichiersAuDistantAsync();
                return;
            default:
                EnvoyerDonnees((byte)MessageType.Key, CorpsEntrees.Touche(vk, enfonce));
                return;
        }
    }

    /// <summary>Envoie les fichiers copiés au collage (Ctrl+V), puis rejoue les touches
    /// retenues.</summary>
    private async Task CollerFichiersAuDistantAsync()
    {
        // Failures are reported but not rethrown, so held keys are still replayed below.
        var reussi = false;
        try
        {
            if (_pressePapiers is { } pressePapiers)
                reussi = await pressePapiers.EnvoyerFichiersEnAttenteAsync().ConfigureAwait(false);
        }
        catch (Exception exception)
        {
            Notify("Collage des fichiers impossible : " + exception.Message, 2);
        }

        // Terminer returns the held keys; each is noted and sent straight to the agent, bypassing
        // the paste decision so it cannot trigger another paste.
        var aRejouer = _collage.Terminer(reussi, out var rejoue);
        foreach (var (vk, enfonce) in aRejouer)
        {
            _collage.Noter(vk, enfonce);
            EnvoyerDonnees((byte)MessageType.Key, CorpsEntrees.Touche(vk, enfonce));
        }

        // The hint to paste manually is shown only when the files went through and no held keys
        // were replayed.
        if (reussi && !rejoue)
            Notify($"Fichiers prêts sur {NomMachine} : collez-les (Ctrl+V) où vous voulez.", 0);
    }

    /// <summary>Rejoue un combo en séquence dans la file d'envoi.</summary>
    public void EnvoyerCombo(ComboClavier combo)
    {
        // Each step goes through EnvoyerTouche, so the composer and paste handling apply to combos
        // as to typed keys.
        foreach (var (vk, enfonce) in combo.VersSequences())
            EnvoyerTouche(vk, enfonce);
    }

    /// <summary>SAS Ctrl+Alt+Suppr.</summary>
    public void EnvoyerSas() => EnvoyerDonnees((byte)MessageType.Sas, default);

    /// <summary>
    /// Local playback is toggled even without a channel; if sound is active when a channel opens,
    /// SurE2eAck sends the enable again.
    /// </summary>
    public void DefinirSon(bool actif)
    {
        _audio.Activer(actif);
        EnvoyerDonnees((byte)MessageType.AudioEnable, [actif ? (byte)1 : (byte)0]);
        SonChange?.Invoke();
    }

    public void EnvoyerManette(ManetteMessage etat)
    {
        // The first byte of the serialised message is its type and the rest its body, which is the
        // layout EnvoyerDonnees expects.
        var canonique = etat.ToByteArray();
        EnvoyerDonnees(canonique[0], canonique.AsSpan(1));
    }

    /// <summary>Trame micro vers l'agent ; abandonnée sous contre-pression.</summary>
    public void EnvoyerMicro(MicroMessage trame)
    {
        // Microphone frames are dropped while the channel, the feature or the socket is missing,
        // and also once more than eight frames wait in the send queue, so audio never piles up
        // behind other traffic.
        ArgumentNullException.ThrowIfNull(trame);
        if (_canal is not { } canal || !MicroDisponible || _ws is not { State: WebSocketState.Open })
            return;
        lock (_syncFile)
            if (_fileEnvoi.Count > 8)
                return;
        var octets = trame.ToByteArray();
        lock (_verrouChiffrement)
            PilerEnvoyer(canal.EncryptMicro(octets));
    }

    /// <summary>Saisie de texte vers l'agent. Retourne <c>false</c> et n'émet rien si
    /// l'agent ne l'annonce pas.</summary>
    public bool EnvoyerTexte(string texte)
    {
        // Each piece from TexteSaisiMessage.Decouper is sent as type byte plus body; false tells
        // the caller nothing was sent.
        ArgumentNullException.ThrowIfNull(texte);
        if (!TexteDisponible)
            return false;
        foreach (var message in TexteSaisiMessage.Decouper(texte))
        {
            var segment = message.ToByteArray();
            EnvoyerDonnees(segment[0], segment.AsSpan(1));
        }
        return true;
    }

    /// <summary>Relâche les touches et clics encore tenus côté machine distante.</summary>
    public void RelacherTout()
    {
        // Clears the paste tracker and the composer before asking the agent to release everything,
        // so no held local state survives the release.
        _collage.Vider();
        Composeur?.Reinitialiser();
        EnvoyerDonnees((byte)MessageType.ReleaseAll, default);
    }

    /// <summary>
    /// Shuts the session down once: stops loops, closes the socket briefly, then frees decoding,
    /// audio, clipboard, files, launcher, tunnels, link, channel and handshakes.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        if (Interlocked.Exchange(ref _libere, 1) == 1)
            return;
        // Set first so the loops, delayed timers and PilerEnvoyer stop acting while the rest of
        // the teardown runs.
        _arretDefinitif = true;

        try
        {
            RelacherTout();
            if (_ws is { State: WebSocketState.Open } ws)
            {
                // A polite close gets at most 600 ms; on failure or timeout the socket is aborted
                // instead.
                using var timeout = new CancellationTokenSource(TimeSpan.FromMilliseconds(600));
                try
                {
                    await ws.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "Fermeture demandée", timeout.Token)
                        .ConfigureAwait(false);
                }
                catch
                {
                    ws.Abort();
                }
            }
        }
        catch
        {
            // Le canal a déjà été interrompu.
        }

        ArreterVeilleDemenagement();
        // Cancelling _cts ends both loops, the stats timer and any watcher linked to it; the queue
        // is then cleared and the send loop woken.
        _cts.Cancel();
        VerrouillerFile();
        // Completing the queue ends the decoding thread's loop; the join is skipped when
        // DisposeAsync runs on that thread, which would otherwise wait for itself.
        _travauxVideo.CompleteAdding();
        if (!ReferenceEquals(Thread.CurrentThread, _filDecodage))
            _filDecodage.Join(TimeSpan.FromSeconds(2));
        // Disposed under the video lock so it cannot happen in the middle of a decode.
        lock (_verrouVideo)
            _video.Dispose();
        _audio.Dispose();
        _envoiMicro?.Dispose();
        FermerPressePapiers();
        _fichiers?.Dispose();
        _lanceur?.Dispose();
        Tunnels.Dispose();
        FermerLiaison();
        _canal?.Dispose();
        LibererHandshakes();
        _ws?.Dispose();
    }

    // --- Voie directe : le contrôleur sonde ses candidats puis les propose à l'agent ---
    private async Task ProposerConnexionDirecteAsync()
    {
        if (_liaison is not null || _canal is null || _secretTransport is not { } secret
            || Interlocked.Exchange(ref _propositionEnCours, 1) == 1)
            return;

        var canal = _canal;
        LiaisonPair? liaison = null;
        try
        {
            var serveur = await ResoudreServeurUdpAsync().ConfigureAwait(false);
            // Relay-only applies when the session forces it or the environment variable
            // RALNERO_CONNEXION equals relais-udp, compared without case.
            _relaisUdpSeul = ToujoursRelais || string.Equals(
                Environment.GetEnvironmentVariable("RALNERO_CONNEXION"), "relais-udp", StringComparison.OrdinalIgnoreCase);
            liaison = new LiaisonPair(
                SecureChannelRole.Controller, secret, new PriseUdp(0, true), serveur, LivrerUdp,
                new OptionsLiaison { OuvreursParalleles = OptionsLiaison.OuvreursConseilles, AccepterVideoClaire = true },
                LivrerVideoUdp);
            liaison.RouteChangee += route => DefinirRoute(RoutesLiaison.Libelle(route));
            liaison.RelaisSessionExpire += () => PlateformeControleur.Journal.LogWarning(
                "Session {Machine} : le relais de session a refusé notre jeton, retour au relais d'attache.", MachineId);
            // Started before candidate gathering so both waits overlap.
            var rttRelais = MesurerRelaisDeSessionAsync();
            IReadOnlyList<CandidatInfo> candidats = _relaisUdpSeul
                ? Array.Empty<CandidatInfo>()
                : await liaison.CollecterCandidatsAsync(_cts.Token).ConfigureAwait(false);
            var rtt = await rttRelais.ConfigureAwait(false);
            if (!ReferenceEquals(canal, _canal) || _arretDefinitif)
            {
                await liaison.DisposeAsync().ConfigureAwait(false);
                return;
            }
            _liaison = liaison;
            // Ownership moves to _liaison; clearing the local stops the finally block from
            // disposing the link now in use.
            liaison = null;
            EnvoyerControle(new CandidatsMessage
            {
                Candidats = candidats,
                VideoClaire = true,
                RttRelais = rtt.Count > 0 ? rtt : null,
            });
        }
        catch (Exception ex) when (ex is SocketException or OperationCanceledException or ObjectDisposedException)
        {
        }
        finally
        {
            if (liaison is not null)
                await liaison.DisposeAsync().ConfigureAwait(false);
            // Released in every outcome, including the early returns, so a later acknowledgement
            // can try again.
            Volatile.Write(ref _propositionEnCours, 0);
        }
    }

    /// <summary>
    /// Host candidates carry the connection identifier. The input path is turned on if requested,
    /// direct attempts start unless relay-only, and a relay token that arrived earlier is used now
    /// on identifier plus one.
    /// </summary>
    private void SurCandidatsHote(uint connexion, IReadOnlyList<CandidatInfo> candidats, bool voieEntrees)
    {
        if (_liaison is not { } liaison)
            return;
        if (voieEntrees && !liaison.VoieEntrees)
            liaison.ActiverVoieEntrees();
        _connexionDirecte = connexion;
        if (!_relaisUdpSeul)
            liaison.DemarrerDirect(connexion, candidats);
        if (Interlocked.Exchange(ref _jetonRelaisEnAttente, null) is { } jeton)
            liaison.DemarrerRelais(connexion + 1, jeton);
    }

    private void SurRelaisUdp(RelaisUdpMessage message)
    {
        if (_liaison is not { } liaison || !message.TryLireJeton(out var jeton))
            return;
        // With the identifier known the relay path starts at once; with connection 7 it uses 8.
        // Otherwise the token waits for SurCandidatsHote.
        if (_connexionDirecte is { } connexion)
        {
            liaison.DemarrerRelais(connexion + 1, jeton);
            return;
        }
        _jetonRelaisEnAttente = jeton;
    }

    /// <summary>
    /// Measures session relays only in pool mode and when RelaisSessionControleur.MesureUtile
    /// agrees; cancellation yields an empty list, and the caller then sends no RTT list.
    /// </summary>
    private async Task<IReadOnlyList<RttRelaisInfo>> MesurerRelaisDeSessionAsync()
    {
        try
        {
            var liste = PoolRelais ? _resolution.ListeEnCache() : null;
            if (!RelaisSessionControleur.MesureUtile(PoolRelais, _compte.Compte is not null, liste, RelaisUrl))
                return Array.Empty<RttRelaisInfo>();
            return await _sondesRelais.MesuresAsync(liste, SondesRelaisSession.Budget, _cts.Token, RelaisUrl)
                .ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is OperationCanceledException or ObjectDisposedException)
        {
            return Array.Empty<RttRelaisInfo>();
        }
    }

    /// <summary>
    /// Requests the session relay named by the agent, at most once per link. A grant must carry the
    /// relay, allocation and both tokens; the relay's UDP endpoint is resolved, the link starts on
    /// it, and the agent receives its connection, port and host token on the measurement stream.
    /// Any other outcome is logged and the attache relay stays in use.
    /// </summary>
    private async Task EtablirRelaisSessionAsync(RelaisSessionInfo designation)
    {
        var liaison = _liaison;
        var canal = _canal;
        if (liaison is null || canal is null
            || ReferenceEquals(Interlocked.Exchange(ref _relaisSessionDemandePour, liaison), liaison))
            return;
        try
        {
            var attache = RelaisUrl;
            var resultat = await RelaisSessionControleur.DemanderAsync(
                designation, _resolution.ListeEnCache(), attache, MachineId, SessionWindows,
                async (url, renouveler, ct) =>
                    (await _compte.JetonRelaisAsync(url, renouveler, ct, null).ConfigureAwait(false)).Jeton,
                _api, _cts.Token).ConfigureAwait(false);
            if (resultat is not
                {
                    Statut: StatutRelaisSession.Accorde,
                    Relais: { } relais,
                    Allocation: { } allocation,
                    JetonControleur: { } jetonControleur,
                    JetonHote: { } jetonHote,
                })
            {
                PlateformeControleur.Journal.LogInformation(
                    "Session {Machine} : relais de session {Relais} non retenu ({Statut} : {Motif}), relais d'attache {Attache}.",
                    MachineId, designation.Url, resultat.Statut, resultat.Motif, attache);
                return;
            }
            var serveur = await ResoudreUdpAsync(relais.Url, allocation.Port).ConfigureAwait(false);
            // The link or channel may have been replaced while awaiting; starting the relay on a
            // stale link is avoided.
            if (serveur is null || !ReferenceEquals(liaison, _liaison) || !ReferenceEquals(canal, _canal) || _arretDefinitif)
                return;
            if (!liaison.DemarrerRelaisSession(designation.Connexion, serveur, jetonControleur))
            {
                PlateformeControleur.Journal.LogWarning(
                    "Session {Machine} : connexion de session {Connexion} refusée par la liaison (identifiant ou serveur en conflit).",
                    MachineId, designation.Connexion);
                return;
            }
            EnvoyerMesure(canal, new RelaisSessionMessage(designation.Connexion, (ushort)allocation.Port, jetonHote));
            PlateformeControleur.Journal.LogInformation(
                "Session {Machine} : relais de session {Relais} ({Serveur}) en place, attache {Attache}.",
                MachineId, relais.Url, serveur, attache);
        }
        catch (Exception ex) when (ex is OperationCanceledException or ObjectDisposedException or SocketException)
        {
        }
    }

    /// <summary>
    /// Builds the route-switch marker for LiaisonPair.Envoyer, encrypted on the measurement stream
    /// under the same lock as other frames; null when there is no channel or it was disposed.
    /// </summary>
    private byte[]? MarqueurBascule(uint connexion)
    {
        if (_canal is not { } canal)
            return null;
        try
        {
            lock (_verrouChiffrement)
                return canal.EncryptMesure(new BasculeRouteMessage(connexion).ToByteArray());
        }
        catch (ObjectDisposedException)
        {
            return null;
        }
    }

    /// <summary>
    /// UDP deliveries take the same lock as the WebSocket read loop, so SurBinaire never runs twice
    /// at once.
    /// </summary>
    private void LivrerUdp(byte[] enveloppe)
    {
        lock (_verrouReception)
            SurBinaire(enveloppe);
    }

    private void LivrerVideoUdp(MessageVideo message)
    {
        lock (_verrouReception)
        {
            // Images sent in clear over the direct link skip decryption; everything else is
            // decrypted like WebSocket data.
            if (RalneRo.Protocol.Transport.VideoEnClair.EstImageClaire(message.Charge))
            {
                SurImageClaire(message.Charge, message.ImagesPerduesAvant);
                return;
            }
            SurBinaire(message.Charge, message.ImagesPerduesAvant);
        }
    }

    /// <summary>
    /// Clear images are ignored before a channel exists. Transport gaps are reported as lost images
    /// and queued for the decoder before the image itself.
    /// </summary>
    private void SurImageClaire(byte[] message, int trousTransport)
    {
        if (_canal is null)
            return;
        Interlocked.Add(ref _octetsRecus, message.Length);
        if (trousTransport > 0)
        {
            Interlocked.Add(ref _imagesPerduesRapport, trousTransport);
            EnfilerVideo(null, trousTransport, null);
        }
        if (DataMessage.TryRead(message, out var lu) && lu is FrameMessage frame)
        {
            NoterFormeVideo(true);
            Interlocked.Increment(ref _imagesRecuesRapport);
            SurFrame(frame);
        }
    }

    /// <summary>
    /// Builds the relay's UDP endpoint from the relay URL's host and the hello_ok port, which must
    /// lie between 1 and 65535. A literal IP is used as is; a name resolves through DNS, preferring
    /// the first IPv4 address, else the first of any family. DNS failure returns null.
    /// </summary>
    private async Task<EndPoint?> ResoudreServeurUdpAsync()
    {
        if (_portUdpServeur is not (> 0 and <= 65535) || !Uri.TryCreate(RelaisUrl, UriKind.Absolute, out var uri))
            return null;
        try
        {
            if (IPAddress.TryParse(uri.Host, out var adresse))
                return new IPEndPoint(adresse, _portUdpServeur.Value);
            var adresses = await Dns.GetHostAddressesAsync(uri.Host).ConfigureAwait(false);
            var choisie = adresses.FirstOrDefault(a => a.AddressFamily == AddressFamily.InterNetwork)
                ?? adresses.FirstOrDefault();
            return choisie is null ? null : new IPEndPoint(choisie, _portUdpServeur.Value);
        }
        catch (SocketException)
        {
            return null;
        }
    }

    /// <summary>
    /// Detaches the link and forgets identifier and token; the route falls back to relay TCP only
    /// when a link existed. Disposal runs in the background.
    /// </summary>
    private void FermerLiaison()
    {
        var liaison = Interlocked.Exchange(ref _liaison, null);
        _connexionDirecte = null;
        _jetonRelaisEnAttente = null;
        if (liaison is not null)
        {
            _ = liaison.DisposeAsync().AsTask();
            DefinirRoute(RoutesSession.RelaisTcp);
        }
    }

    /// <summary>
    /// A new route invalidates the measurement, the RTT and the clear-video flag; the event fires
    /// outside the lock and not at all when the route is unchanged.
    /// </summary>
    public void DefinirRoute(string route)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(route);
        lock (_verrouMesure)
        {
            if (Route == route)
                return;
            Route = route;
            _mesure.Reinitialiser();
            RttMs = null;
            VideoEnClair = false;
        }
        MesureChange?.Invoke();
    }

    private void NoterFormeVideo(bool enClair)
    {
        // The unlocked comparison avoids taking the lock and raising the event for every frame of
        // the same kind.
        if (VideoEnClair == enClair)
            return;
        lock (_verrouMesure)
            VideoEnClair = enClair;
        MesureChange?.Invoke();
    }

    /// <summary>
    /// Converts Stopwatch ticks to microseconds; with a frequency of 10,000,000, a timestamp of
    /// 25,000,000 gives 2,500,000.
    /// </summary>
    private static long MaintenantMicros() =>
        (long)(Stopwatch.GetTimestamp() * (1_000_000.0 / Stopwatch.Frequency));

    /// <summary>
    /// Sent once per second by the stats task when measurement is active; if ProchainPing reports
    /// the previous ping as lost, the RTT is cleared and subscribers told.
    /// </summary>
    private void EmettrePing()
    {
        if (_canal is not { } canal || !MesureDisponible || _ws is not { State: WebSocketState.Open })
            return;
        PingMessage ping;
        bool perdu;
        lock (_verrouMesure)
        {
            ping = _mesure.ProchainPing(MaintenantMicros(), out perdu);
            if (perdu)
                RttMs = null;
        }
        if (perdu)
            MesureChange?.Invoke();
        EnvoyerMesure(canal, ping);
    }

    private void EmettreRapportReception()
    {
        // Counters are reset on every tick even when nothing is sent, so a report covers one
        // second only.
        var recues = Interlocked.Exchange(ref _imagesRecuesRapport, 0);
        var perdues = Interlocked.Exchange(ref _imagesPerduesRapport, 0);
        if (_canal is not { } canal || !AdaptationDisponible || (recues == 0 && perdues == 0))
            return;
        // RTT rounded and clamped to 0..65534 ms, with 65535 meaning unknown; 12.6 ms gives 13.
        // Counts saturate at 65535.
        var rtt = RttMs is { } ms ? (ushort)Math.Clamp(Math.Round(ms), 0d, 65534d) : (ushort)65535;
        EnvoyerMesure(canal, new RapportReceptionMessage(
            (ushort)Math.Min(recues, 65535), (ushort)Math.Min(perdues, 65535), rtt));
    }

    /// <summary>
    /// Encrypted on the measurement stream; a channel disposed concurrently just drops the message.
    /// </summary>
    private void EnvoyerMesure(SecureChannel canal, DataMessage message)
    {
        var octets = message.ToByteArray();
        try
        {
            lock (_verrouChiffrement)
                PilerEnvoyer(canal.EncryptMesure(octets));
        }
        catch (ObjectDisposedException)
        {
        }
    }

    /// <summary>
    /// A pong that does not match a pending ping is ignored; otherwise the smoothed RTT is
    /// published.
    /// </summary>
    private void SurPong(PongMessage pong)
    {
        lock (_verrouMesure)
        {
            if (!_mesure.SurPong(pong, MaintenantMicros()))
                return;
            RttMs = _mesure.RttLisseMs;
        }
        MesureChange?.Invoke();
    }

    /// <summary>
    /// Frames are refused once the session stops; the send loop is woken outside the lock.
    /// </summary>
    private void PilerEnvoyer(byte[] trame)
    {
        lock (_syncFile)
        {
            if (_arretDefinitif || _cts.IsCancellationRequested)
                return;
            _fileEnvoi.Enqueue(trame);
        }
        SignalerEnvoi();
    }

    /// <summary>
    /// TrySetResult makes repeated wakeups harmless; the send loop swaps in a fresh signal each
    /// time the queue runs dry.
    /// </summary>
    private void SignalerEnvoi() => _signalEnvoi.TrySetResult();

    private void VerrouillerFile()
    {
        lock (_syncFile)
            _fileEnvoi.Clear();
        SignalerEnvoi();
    }

    /// <summary>
    /// Single consumer of the send queue. A fresh signal is created under the lock only when the
    /// queue is empty, so any frame queued afterwards completes it and no wakeup is lost. Frames
    /// dequeued while the socket is not open are dropped. Control frames, marked by a leading 255,
    /// go out as WebSocket text without that byte; binary frames go to the direct link first and
    /// fall back to the WebSocket when the link does not take them.
    /// </summary>
    private async Task BoucleEmissionAsync(CancellationToken ct)
    {
        try
        {
            while (!ct.IsCancellationRequested)
            {
                Task attente;
                lock (_syncFile)
                {
                    if (_fileEnvoi.Count == 0)
                    {
                        _signalEnvoi = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
                        attente = _signalEnvoi.Task;
                    }
                    else
                    {
                        attente = Task.CompletedTask;
                    }
                }
                if (!attente.IsCompleted)
                {
                    await attente.WaitAsync(ct).ConfigureAwait(false);
                    continue;
                }

                byte[] trame;
                lock (_syncFile)
                {
                    if (_fileEnvoi.Count == 0)
                        continue;
                    trame = _fileEnvoi.Dequeue();
                }
                if (_ws is not { State: WebSocketState.Open } ws)
                    continue;

                var texte = trame[0] == 255;
                if (!texte && _liaison is { } liaison)
                {
                    var resultat = liaison.Envoyer(trame, MarqueurBascule);
                    // A route-switch marker from the link is sent on the WebSocket before the
                    // frame is handled, so the agent sees it on the old path.
                    if (resultat.MarqueurWebSocket is { } marqueur)
                        await ws.SendAsync(new ArraySegment<byte>(marqueur), WebSocketMessageType.Binary, true, ct)
                            .ConfigureAwait(false);
                    if (resultat.Pris)
                        continue;
                }
                ReadOnlyMemory<byte> charge = texte ? trame.AsMemory(1) : trame;
                await ws.SendAsync(charge, texte ? WebSocketMessageType.Text : WebSocketMessageType.Binary, true, ct)
                    .ConfigureAwait(false);
            }
        }
        catch (OperationCanceledException)
        {
        }
        catch (WebSocketException)
        {
        }
        catch (ObjectDisposedException)
        {
        }
    }

    public void DemanderImageCle()
    {
        if (_canal is not null)
            EnvoyerControle(new RequestKeyframeMessage());
    }

    /// <summary>
    /// Control messages are JSON, not end-to-end encrypted, prefixed with 255 so the send loop
    /// sends them as text; they are queued even before the channel exists, which the handshake
    /// relies on.
    /// </summary>
    private void EnvoyerControle(ControlMessage message)
    {
        var json = Encoding.UTF8.GetBytes(ControlJson.Serialize(message));
        var trame = new byte[json.Length + 1];
        trame[0] = 255;
        json.CopyTo(trame, 1);
        PilerEnvoyer(trame);
    }

    /// <summary>
    /// Main-stream input data: type byte then body, encrypted and queued; silently dropped without
    /// a channel or open socket.
    /// </summary>
    private void EnvoyerDonnees(byte type, ReadOnlySpan<byte> corps)
    {
        if (_canal is not { } canal || _ws is not { State: WebSocketState.Open })
            return;
        var clair = new byte[corps.Length + 1];
        clair[0] = type;
        corps.CopyTo(clair.AsSpan(1));
        lock (_verrouChiffrement)
            PilerEnvoyer(canal.Encrypt(clair));
    }

    /// <summary>
    /// Unlike EnvoyerDonnees, a missing channel throws, so the clipboard and file services see the
    /// failure.
    /// </summary>
    private void EnvoyerPressePapiers(DataMessage message)
    {
        if (_canal is not { } canal || _ws is not { State: WebSocketState.Open })
            throw new InvalidOperationException("Canal chiffré fermé.");
        var octets = message.ToByteArray();
        lock (_verrouChiffrement)
            PilerEnvoyer(canal.EncryptPressePapiers(octets));
    }

    private void EnvoyerSalon(DataMessage message)
    {
        if (_canal is not { } canal || _ws is not { State: WebSocketState.Open })
            throw new InvalidOperationException("Canal chiffré fermé.");
        var octets = message.ToByteArray();
        lock (_verrouChiffrement)
            PilerEnvoyer(canal.EncryptSalon(octets));
    }

    /// <summary>
    /// Tunnel datagrams are dropped once more than 256 frames wait in the queue; stream tunnel data
    /// is never dropped here.
    /// </summary>
    private void EnvoyerTunnel(DataMessage message, VoieTunnel voie)
    {
        if (_canal is not { } canal || _ws is not { State: WebSocketState.Open })
            throw new InvalidOperationException("Canal chiffré fermé.");
        if (voie == VoieTunnel.Datagramme)
        {
            lock (_syncFile)
                if (_fileEnvoi.Count > 256)
                    return;
        }
        var octets = message.ToByteArray();
        lock (_verrouChiffrement)
            PilerEnvoyer(voie == VoieTunnel.Datagramme
                ? canal.EncryptTunnelDatagramme(octets)
                : canal.EncryptTunnel(octets));
    }

    /// <summary>
    /// Replaces any previous clipboard session. Without a system clipboard watcher there is no
    /// clipboard sharing; the first session in the process purges the reception folder before use.
    /// </summary>
    private void OuvrirPressePapiers()
    {
        FermerPressePapiers();
        if (SurveillantPressePapiers.Systeme is not { } surveillant)
            return;
        if (Interlocked.Exchange(ref _tamponReceptionPurge, 1) == 0)
            SessionPressePapiers.PurgerReception(DossierReception());
        var session = new SessionPressePapiers(EnvoyerPressePapiers, surveillant, DossierReception(), NullLogger.Instance)
        {
            FichiersPermis = LicencePermet("fichiers"),
            FichiersAuCollage = true,
        };
        session.Notification += Notify;
        session.Progression += p => SuiviCopies.Publier(p, session.AnnulerTransfert);
        session.DefinirImages(_imagesHote);
        _pressePapiers = session;
        surveillant.Copie += SurCopieLocale;
    }

    internal static string DossierReception() =>
        PlateformeControleur.DossierReceptionPressePapiers();

    /// <summary>
    /// Unsubscribes before disposing so no local copy reaches a disposed session.
    /// </summary>
    private void FermerPressePapiers()
    {
        if (SurveillantPressePapiers.Systeme is { } surveillant)
            surveillant.Copie -= SurCopieLocale;
        Interlocked.Exchange(ref _pressePapiers, null)?.Dispose();
    }

    /// <summary>
    /// Copies made only of files already inside the reception folder are not shared back; any other
    /// copy purges that folder and is shared with the agent.
    /// </summary>
    private void SurCopieLocale(ContenuPressePapiers contenu)
    {
        var dossier = DossierReception();
        if (contenu is FichiersCopies fichiers
            && fichiers.Chemins.All(c => SessionPressePapiers.DansReception(dossier, c)))
            return;
        SessionPressePapiers.PurgerReception(dossier);
        _pressePapiers?.Partager(contenu);
    }

    /// <summary>
    /// Little-endian 32-bit values back to back; (3, -1) gives 03 00 00 00 FF FF FF FF.
    /// </summary>
    private static byte[] EnInt32LE(params int[] valeurs)
    {
        var octets = new byte[valeurs.Length * 4];
        for (var i = 0; i < valeurs.Length; i++)
            BinaryPrimitives.WriteInt32LittleEndian(octets.AsSpan(i * 4), valeurs[i]);
        return octets;
    }

    /// <summary>
    /// Keeps one connection alive until stopped: resolve relay if needed, buy a viewer token,
    /// connect, say hello, read until the socket ends, then decide how to reconnect from the close
    /// reason.
    /// </summary>
    private async Task BoucleConnexionAsync(CancellationToken ct)
    {
        var tentatives = 0;
        while (!ct.IsCancellationRequested && !_arretDefinitif)
        {
            DefinitEtat(EtatSession.Connexion);
            Notify($"Connexion à {MachineId}…", 0);
            if (_relaisAResoudre)
            {
                _relaisAResoudre = false;
                if (PoolRelais)
                    await ResoudreRelaisAsync(null, ct);
            }

            // Without a token, the loop waits 5 seconds and re-resolves the relay on the next
            // pass, unless a permanent stop was declared.
            var jeton = await AcheterJetonAsync(ct);
            if (jeton is null)
            {
                if (_arretDefinitif || ct.IsCancellationRequested)
                    return;
                _relaisAResoudre = true;
                await AttendreAsync(TimeSpan.FromSeconds(5), ct);
                continue;
            }

            // The socket is disposed at the end of each pass; _ws is cleared first on every exit
            // path below so senders stop using it.
            using var ws = new ClientWebSocket();
            _ws = ws;
            var url = MachineListClient.UrlWebSocket(RelaisUrl, MachineId, jeton, SessionWindows);
            try
            {
                await ws.ConnectAsync(url, ct);
            }
            catch (OperationCanceledException)
            {
                break;
            }
            catch (WebSocketException ex)
            {
                Notify("Connexion WebSocket refusée : " + ex.Message, 1);
                _ws = null;
                tentatives = await ReconnexionAvecBackoffAsync(ct, tentatives);
                continue;
            }

            // A successful connect resets the backoff count and tells the reconnection policy.
            tentatives = 0;
            _politiqueReconnexion.SurConnexionEtablie();
            Notify("Relay connecté — échange du plan de contrôle.", 0);
            EnvoyerControle(new HelloControllerMessage { Controller = "desktop", User = _utilisateur });
            try
            {
                await BoucleLectureAsync(ws, ct);
            }
            catch (OperationCanceledException) when (Volatile.Read(ref _demenagementDemande) == 0)
            {
                break;
            }
            catch (Exception ex) when (ex is WebSocketException or OperationCanceledException)
            {
            }

            _ws = null;
            ArreterVeilleDemenagement();
            InterrompreCanal();
            if (_arretDefinitif || ct.IsCancellationRequested)
                break;
            DefinitEtat(EtatSession.Reconnexion);
            // A relay move reconnects at once to the relay the watcher already stored, without
            // backoff.
            if (Interlocked.Exchange(ref _demenagementDemande, 0) == 1)
            {
                tentatives = 0;
                continue;
            }

            var fermeture = FermeturesRelais.Classer((int?)ws.CloseStatus, ws.CloseStatusDescription);
            if (fermeture == TypeFermetureRelais.LimiteDureeLicence)
            {
                // Minutes from the first channel to the close, rounded; a channel opened 29 min 40
                // s earlier gives 30. Zero if no channel ever opened.
                _minutesLimiteRelais = _premierCanalUtc is { } debut
                    ? (int)Math.Round((DateTimeOffset.UtcNow - debut).TotalMinutes)
                    : 0;
                await TerminerLimiteDureeAsync().ConfigureAwait(false);
                break;
            }
            // A drained relay in pool mode leads to a lookup on another relay, then an immediate
            // reconnection.
            if (fermeture == TypeFermetureRelais.ChangementRelais && PoolRelais)
            {
                await DemenagerApresVidageAsync(ct).ConfigureAwait(false);
                tentatives = 0;
                continue;
            }
            if (_politiqueReconnexion.SurFermeture(fermeture, DateTimeOffset.UtcNow) is { } delai)
            {
                PlateformeControleur.Journal.LogInformation(
                    "Session {Machine} : le relais redémarre, reconnexion dans {Delai} ms.",
                    MachineId, (int)delai.TotalMilliseconds);
                Notify("Le relais redémarre — reconnexion…", 1);
                await AttendreAsync(delai, ct);
                tentatives = 0;
                continue;
            }
            if (PoolRelais)
                _relaisAResoudre = true;
            tentatives = await ReconnexionAvecBackoffAsync(ct, tentatives);
        }
    }

    /// <summary>
    /// Backoff delays in seconds are 2^(n-1) capped at 15: attempts 1 to 5 wait 1, 2, 4, 8 then 15.
    /// From the third attempt the relay is resolved again.
    /// </summary>
    private async Task<int> ReconnexionAvecBackoffAsync(CancellationToken ct, int tentativesPrecedentes)
    {
        var tentatives = tentativesPrecedentes + 1;
        if (tentatives >= 3)
            _relaisAResoudre = true;
        var delai = Math.Min(Math.Pow(2, tentatives - 1), 15);
        Notify($"Reconnexion dans {delai:0} s…", 1);
        await AttendreAsync(TimeSpan.FromSeconds(delai), ct);
        return tentatives;
    }

    /// <summary>
    /// Resolves the relay for this machine, preferring the last relay it was seen on, and skipping
    /// exclu when given; cancellation keeps the current relay. The user is told unless the relay is
    /// unchanged and equals the fixed default relay compared here.
    /// </summary>
    private async Task ResoudreRelaisAsync(string? exclu, CancellationToken ct)
    {
        RelaisResolu resolu;
        try
        {
            resolu = await _resolution.ResoudreAsync(MachineId, ServeurUrl, _dernierRelaisConnu ?? RelaisUrl, ct, exclu)
                .ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            return;
        }
        var precedent = Interlocked.Exchange(ref _relaisUrl, resolu.Url);
        var origine = resolu.Origine switch
        {
            OrigineRelais.Annuaire => "annuaire de la gestion",
            OrigineRelais.Repli => "repli : premier relais qui voit le poste",
            OrigineRelais.ParDefaut => "aucun relais ne voit le poste",
            _ => "serveur personnalisé",
        };
        PlateformeControleur.Journal.LogInformation(
            "Session {Machine} : relais {Relais} ({Origine}).", MachineId, resolu.Url, origine);
        if (ListeRelais.Cle(precedent) != ListeRelais.Cle(resolu.Url)
            || ListeRelais.Cle(resolu.Url) != ListeRelais.Cle("https://relais-principal.example"))
            Notify($"Connexion à {MachineId} par le relais {HoteRelais(resolu.Url)}…", 0);
    }

    /// <summary>
    /// Shows only the authority part (host and port) of the relay URL, or the raw string when it
    /// does not parse.
    /// </summary>
    private static string HoteRelais(string url) =>
        Uri.TryCreate(url, UriKind.Absolute, out var uri) ? uri.Authority : url;

    /// <summary>
    /// Looks for the machine on another relay after the current one was drained. A last known relay
    /// equal to the drained one is forgotten so later resolutions do not go back to it, and no
    /// extra resolution is scheduled since one just ran.
    /// </summary>
    private async Task DemenagerApresVidageAsync(CancellationToken ct)
    {
        var quitte = RelaisUrl;
        PlateformeControleur.Journal.LogInformation(
            "Session {Machine} : le relais {Relais} est vidé par son administrateur, recherche du poste sur un autre relais.",
            MachineId, quitte);
        Notify("Le relais est en maintenance — reconnexion par un autre relais…", 1);
        RelaisResolu resolu;
        try
        {
            resolu = await _resolution.ResoudreApresVidageAsync(MachineId, ServeurUrl, quitte, ct).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            return;
        }
        Volatile.Write(ref _relaisUrl, resolu.Url);
        if (ListeRelais.Cle(_dernierRelaisConnu ?? "") == ListeRelais.Cle(quitte))
            _dernierRelaisConnu = null;
        _relaisAResoudre = false;
        PlateformeControleur.Journal.LogInformation(
            "Session {Machine} : relais {Relais} retenu après le vidage ({Origine}).",
            MachineId, resolu.Url, resolu.Origine);
        Notify($"Connexion à {MachineId} par le relais {HoteRelais(resolu.Url)}…", 0);
    }

    /// <summary>
    /// Pool mode only: starts a watcher linked to the session token, cancelling and disposing any
    /// previous one.
    /// </summary>
    private void VeillerDemenagement()
    {
        if (!PoolRelais || _arretDefinitif)
            return;
        var veille = CancellationTokenSource.CreateLinkedTokenSource(_cts.Token);
        Annuler(Interlocked.Exchange(ref _veilleDemenagement, veille));
        _ = VeillerDemenagementAsync(veille.Token);
    }

    private void ArreterVeilleDemenagement() =>
        Annuler(Interlocked.Exchange(ref _veilleDemenagement, null));

    private static void Annuler(CancellationTokenSource? cts)
    {
        if (cts is null)
            return;
        cts.Cancel();
        cts.Dispose();
    }

    /// <summary>
    /// After 5 seconds, then every 15, asks the directory where the machine is. A relay different
    /// from the current one becomes RelaisUrl, the move flag is set and the socket aborted, so the
    /// connection loop reconnects there.
    /// </summary>
    private async Task VeillerDemenagementAsync(CancellationToken ct)
    {
        try
        {
            await Task.Delay(DelaiVeilleDemenagement, ct).ConfigureAwait(false);
            while (!ct.IsCancellationRequested)
            {
                var reponse = await _resolution.AnnuaireAsync(MachineId, ct).ConfigureAwait(false);
                var actuel = RelaisUrl;
                if (reponse.Relais is { } relais
                    && ListeRelais.Cle(relais) != ListeRelais.Cle(actuel)
                    && !ct.IsCancellationRequested)
                {
                    PlateformeControleur.Journal.LogInformation(
                        "Session {Machine} : le poste a rejoint le relais {Relais} (annuaire), reconnexion.",
                        MachineId, relais);
                    Notify($"{MachineId} a rejoint le relais {HoteRelais(relais)} — reconnexion…", 1);
                    Volatile.Write(ref _relaisUrl, relais);
                    Volatile.Write(ref _demenagementDemande, 1);
                    _ws?.Abort();
                    return;
                }
                await Task.Delay(PeriodeVeilleDemenagement, ct).ConfigureAwait(false);
            }
        }
        catch (OperationCanceledException)
        {
        }
    }

    /// <summary>
    /// The machine is reachable here, so the move watcher stops and a later unknown-machine answer
    /// may re-resolve again. In pool mode the relay is remembered and announced; a failing handler
    /// is logged rather than breaking the session.
    /// </summary>
    private void SurPosteJointSurRelais()
    {
        ArreterVeilleDemenagement();
        _resolutionApres404 = false;
        if (!PoolRelais)
            return;
        var relais = RelaisUrl;
        _dernierRelaisConnu = relais;
        try
        {
            RelaisRetenu?.Invoke(relais);
        }
        catch (Exception ex)
        {
            PlateformeControleur.Journal.LogWarning(ex, "Session {Machine} : relais joint non retenu.", MachineId);
        }
    }

    /// <summary>
    /// Up to three counted tries for a viewer token. Retries that decrement essai do not use up a
    /// try: a first refused hold ticket, a first refused rights token, a switch to no account and
    /// retries of an unknown machine. Licence limits, a machine unknown everywhere and other server
    /// errors stop the session for good. Rate limiting and HTTP failures wait and use a try.
    /// </summary>
    private async Task<string?> AcheterJetonAsync(CancellationToken ct)
    {
        var renouvelerDroits = false;
        var droitsRenouveles = false;
        var priseRedemandee = false;
        // A local server is used without any account token.
        var sansCompte = AccesLocal.EstServeurLocal(RelaisUrl);
        for (var essai = 1; essai <= 3 && !ct.IsCancellationRequested && !_arretDefinitif; essai++)
        {
            string? jetonDroits = null;
            string? prise = null;
            if (!sansCompte)
            {
                // A hold on the machine is requested when the relay already refused one or the
                // licence limits simultaneous sessions.
                var machinePrise = priseRedemandee || _compte.Droits.SessionsSimultanees > 0 ? MachineId : null;
                var resultat = await _compte.JetonRelaisAsync(RelaisUrl, renouvelerDroits, ct, machinePrise)
                    .ConfigureAwait(false);
                renouvelerDroits = false;
                if (resultat.Avertissement is { } avertissement)
                    PlateformeControleur.Journal.LogWarning("Session {Machine} : {Avertissement}", MachineId, avertissement);
                if (resultat.SessionOubliee)
                    Notify("Session du compte expirée — reconnectez-vous à votre compte pour retrouver votre licence.", 1);
                if (resultat.LimiteSessions)
                {
                    Notify(resultat.MessageLimite.Length > 0
                        ? resultat.MessageLimite
                        : "Votre licence ne permet pas de contrôler un poste de plus.", 2);
                    DefinitEtat(EtatSession.Echec);
                    _arretDefinitif = true;
                    return null;
                }
                jetonDroits = resultat.Jeton;
                prise = resultat.Prise;
            }

            try
            {
                // Catch filters are checked in order: a refused hold ticket first asks for a new
                // one, then goes on without account; a refused rights token is renewed once, then
                // the session continues without account.
                return await _api.ObtenirJetonViewerAsync(RelaisUrl, MachineId, ct, jetonDroits, prise)
                    .ConfigureAwait(false);
            }
            catch (ApiServeurException ex) when (ex.EstPriseRefusee && jetonDroits != null && !priseRedemandee)
            {
                PlateformeControleur.Journal.LogWarning(
                    "Session {Machine} : ticket de prise refusé par le relais ({Message}), nouveau ticket demandé.",
                    MachineId, ex.MessageServeur);
                priseRedemandee = true;
                essai--;
            }
            catch (ApiServeurException ex) when (ex.EstPriseRefusee && jetonDroits != null)
            {
                PlateformeControleur.Journal.LogWarning(
                    "Session {Machine} : le relais refuse encore le ticket de prise ({Code}), prise en main sans compte.",
                    MachineId, ex.CodeErreur);
                sansCompte = true;
                essai--;
            }
            catch (ApiServeurException ex) when (ex.EstJetonRelaisRefuse && jetonDroits != null && !droitsRenouveles)
            {
                PlateformeControleur.Journal.LogWarning(
                    "Session {Machine} : jeton de droits refusé par le relais ({Message}), nouveau jeton demandé.",
                    MachineId, ex.MessageServeur);
                renouvelerDroits = true;
                droitsRenouveles = true;
                essai--;
            }
            catch (ApiServeurException ex) when ((ex.EstJetonRelaisRefuse || ex.EstSessionCompteMorte) && jetonDroits != null)
            {
                PlateformeControleur.Journal.LogWarning(
                    "Session {Machine} : le relais refuse le jeton de droits ({Code}), prise en main sans compte.",
                    MachineId, ex.CodeErreur);
                sansCompte = true;
                essai--;
            }
            catch (ApiServeurException ex) when (ex.EstLimiteSessions)
            {
                Notify(ex.MessageServeur.Length > 0
                    ? ex.MessageServeur
                    : "Votre licence ne permet pas de contrôler un poste de plus.", 2);
                DefinitEtat(EtatSession.Echec);
                _arretDefinitif = true;
                return null;
            }
            catch (ApiServeurException ex) when (ex.EstMachineInconnue && _politiqueReconnexion.Reessayer404(DateTimeOffset.UtcNow))
            {
                Notify($"{MachineId} pas encore revenu sur le relais — nouvel essai…", 1);
                await AttendreAsync(PolitiqueReconnexion.PauseEssai404, ct);
                essai--;
            }
            catch (ApiServeurException ex) when (ex.EstMachineInconnue && PoolRelais && !_resolutionApres404)
            {
                _resolutionApres404 = true;
                var avant = RelaisUrl;
                await ResoudreRelaisAsync(avant, ct).ConfigureAwait(false);
                if (ListeRelais.Cle(RelaisUrl) == ListeRelais.Cle(avant))
                {
                    Notify($"Machine {MachineId} inconnue des relais RalneRo — vérifiez l'ID.", 2);
                    DefinitEtat(EtatSession.Echec);
                    _arretDefinitif = true;
                    return null;
                }
                essai--;
            }
            catch (ApiServeurException ex) when (ex.EstMachineInconnue)
            {
                Notify($"Machine {MachineId} inconnue du serveur — vérifiez l'ID.", 2);
                DefinitEtat(EtatSession.Echec);
                _arretDefinitif = true;
                return null;
            }
            catch (ApiServeurException ex) when (ex.EstRateLimited)
            {
                Notify("Le serveur limite les connexions (429) — nouvel essai dans quelques secondes…", 1);
                await AttendreAsync(TimeSpan.FromSeconds(2), ct);
            }
            catch (ApiServeurException ex)
            {
                Notify(ex.Message, 2);
                DefinitEtat(EtatSession.Echec);
                _arretDefinitif = true;
                return null;
            }
            catch (HttpRequestException)
            {
                await AttendreAsync(TimeSpan.FromSeconds(1), ct);
            }
        }

        if (!_arretDefinitif)
            Notify("Impossible d'obtenir un jeton viewer après 3 tentatives.", 1);
        return null;
    }

    private async Task BoucleLectureAsync(ClientWebSocket ws, CancellationToken ct)
    {
        // One receive buffer per connection, reused for every fragment; messages are assembled by
        // RecevoirMessageAsync.
        var buffer = new byte[12582950];
        using var arretStats = CancellationTokenSource.CreateLinkedTokenSource(ct);
        // Stats, pings and reception reports run only while this connection reads and are stopped
        // in the finally block.
        var stats = TacheStatsAsync(arretStats.Token);
        try
        {
            while (ws.State == WebSocketState.Open && !ct.IsCancellationRequested && !_arretDefinitif)
            {
                var (type, donnees) = await RecevoirMessageAsync(ws, buffer, ct);
                if (type == WebSocketMessageType.Close)
                    return;
                if (donnees.Length == 0)
                    continue;
                if (type == WebSocketMessageType.Binary)
                {
                    // Binary frames are encrypted traffic and take the reception lock shared with
                    // UDP delivery; text frames are control JSON, and unparsable ones are ignored.
                    lock (_verrouReception)
                        SurBinaire(donnees);
                    continue;
                }
                ControlMessage? message = null;
                if (ControlJson.TryParse(Encoding.UTF8.GetString(donnees), out message))
                    SurControle(message!);
            }
        }
        finally
        {
            arretStats.Cancel();
            try
            {
                await stats;
            }
            catch (OperationCanceledException)
            {
            }
        }
    }

    /// <summary>
    /// Gathers fragments until EndOfMessage; the type of the first fragment is kept, and a Close at
    /// any point returns Close with no data.
    /// </summary>
    private static async Task<(WebSocketMessageType Type, byte[] Donnees)> RecevoirMessageAsync(
        ClientWebSocket ws, byte[] buffer, CancellationToken ct)
    {
        using var memoire = new MemoryStream();
        var typePremier = WebSocketMessageType.Text;
        WebSocketReceiveResult resultat;
        do
        {
            resultat = await ws.ReceiveAsync(new ArraySegment<byte>(buffer), ct).ConfigureAwait(false);
            if (resultat.MessageType == WebSocketMessageType.Close)
                return (WebSocketMessageType.Close, Array.Empty<byte>());
            if (memoire.Length == 0)
                typePremier = resultat.MessageType;
            memoire.Write(buffer, 0, resultat.Count);
        } while (!resultat.EndOfMessage);
        return (typePremier, memoire.ToArray());
    }

    /// <summary>
    /// Ticks once per second on its own stopwatch, so a late tick is averaged over the real time.
    /// 45 frames and 307,200 bytes over 1.02 s give about 44.1 images/s and 294.1 KiB/s. Each tick
    /// also sends a ping and a reception report.
    /// </summary>
    private async Task TacheStatsAsync(CancellationToken ct)
    {
        using var timer = new PeriodicTimer(TimeSpan.FromSeconds(1));
        var chrono = Stopwatch.StartNew();
        try
        {
            while (await timer.WaitForNextTickAsync(ct).ConfigureAwait(false))
            {
                var frames = Interlocked.Exchange(ref _framesRecues, 0L);
                var octets = Interlocked.Exchange(ref _octetsRecus, 0L);
                var secondes = Math.Max(0.001, chrono.Elapsed.TotalSeconds);
                chrono.Restart();
                Stats?.Invoke(frames / secondes, octets / 1024d / secondes);
                EmettrePing();
                EmettreRapportReception();
            }
        }
        catch (OperationCanceledException)
        {
        }
    }

    /// <summary>
    /// Decrypts one encrypted frame and routes it by content and stream; a message arriving on the
    /// wrong stream is ignored. Bytes are counted even before the channel exists.
    /// </summary>
    private void SurBinaire(byte[] paquet, int trousTransport = 0)
    {
        var perdues = 0;
        FluxE2E flux = default;
        Interlocked.Add(ref _octetsRecus, paquet.Length);
        if (_canal is not { } canal)
            return;

        byte[] clair;
        try
        {
            clair = canal.Decrypt(paquet, ref perdues, ref flux);
        }
        catch (E2ECompteurAncienException) when (_liaison is not null)
        {
            if (trousTransport > 0)
            {
                Interlocked.Add(ref _imagesPerduesRapport, trousTransport);
                EnfilerVideo(null, trousTransport, null);
            }
            return;
        }
        catch (CryptographicException ex)
        {
            // Any other decryption failure ends the channel and aborts the socket, which makes the
            // connection loop reconnect.
            Notify("Canal chiffré interrompu : " + ex.Message, 2);
            InterrompreCanal();
            _ws?.Abort();
            return;
        }

        // On the main stream, the larger of the decryptor's and the transport's loss counts wins;
        // 2 and 3 give 3, reported and queued for the decoder.
        if (flux == FluxE2E.Principal)
            perdues = Math.Max(perdues, trousTransport);
        if (perdues > 0 && flux == FluxE2E.Principal)
        {
            Interlocked.Add(ref _imagesPerduesRapport, perdues);
            EnfilerVideo(null, perdues, null);
        }

        if (!DataMessage.TryRead(clair, out var message))
            return;

        switch (message)
        {
            case FrameMessage frame:
                NoterFormeVideo(false);
                Interlocked.Increment(ref _imagesRecuesRapport);
                SurFrame(frame);
                break;
            case MonitorsMessage moniteurs:
                MoniteursArrivent?.Invoke(moniteurs.Monitors);
                break;
            case DesktopMessage bureau:
                BureauChange?.Invoke(bureau.Desktop == DesktopKind.Winlogon);
                break;
            case AudioMessage audio when flux == FluxE2E.Audio:
                _audio.SurPaquet(audio);
                break;
            case PressePapiersTexteMessage or PressePapiersFichiersMessage or MorceauFichierMessage
                or EtatTransfertMessage or PressePapiersImageMessage when flux == FluxE2E.PressePapiers:
                _pressePapiers?.Recevoir(message);
                break;
            case ReponseFichiersMessage or AnnonceTransfertMessage or MorceauTransfertMessage
                or EtatTransfertFichiersMessage when flux == FluxE2E.PressePapiers:
                _fichiers?.Recevoir(message);
                break;
            case CatalogueSalonMessage or JaquetteSalonMessage or EtatSalonMessage when flux == FluxE2E.Salon:
                _lanceur?.Recevoir(message);
                break;
            case TunnelEcouteMessage or TunnelOuvertureMessage or TunnelDonneesMessage or TunnelEtatMessage
                when flux is FluxE2E.Tunnels or FluxE2E.TunnelsDatagrammes:
                if (perdues > 0 && flux == FluxE2E.Tunnels)
                    Tunnels.SignalerPerte(perdues);
                Tunnels.Recevoir(message, flux == FluxE2E.TunnelsDatagrammes);
                break;
            case VibrationManetteMessage vibration when flux == FluxE2E.Manette:
                VibrationRecue?.Invoke(vibration);
                break;
            case PongMessage pong when flux == FluxE2E.Mesure:
                SurPong(pong);
                break;
            case BasculeRouteMessage bascule when flux == FluxE2E.Mesure:
                _liaison?.SurMarqueur(bascule.Connexion);
                break;
            case PingMessage ping when flux == FluxE2E.Mesure:
                // The agent's pings are answered at once on the measurement stream.
                EnvoyerMesure(canal, ping.Reponse());
                break;
            case CurseurMessage curseur when flux == FluxE2E.Mesure && curseur.Visible != CurseurDistantVisible:
                CurseurDistantVisible = curseur.Visible;
                CurseurDistantChange?.Invoke();
                break;
            case FormeCurseurMessage forme when flux == FluxE2E.Mesure && forme.Forme != FormeCurseurDistant:
                FormeCurseurDistant = forme.Forme;
                FormeCurseurDistantChange?.Invoke();
                break;
            case SessionsBureauMessage sessions when flux == FluxE2E.Mesure:
                RecevoirSessionsBureau(sessions.Sessions);
                break;
        }
    }

    /// <summary>
    /// Queues decoder work stamped with the current generation; items without an image carry only
    /// gaps or a codec change. After CompleteAdding the add throws and the item is dropped.
    /// </summary>
    private void EnfilerVideo(FrameMessage? image, int trous, string? codec)
    {
        if (image is not null)
            Interlocked.Increment(ref _imagesEnFile);
        try
        {
            _travauxVideo.Add(new TravailVideo(image, trous, codec, Volatile.Read(ref _generationVideo)));
        }
        catch (InvalidOperationException)
        {
        }
    }

    /// <summary>
    /// Applies each item in order: codec change, gaps, then the image. If the backlog before this
    /// image is still at least RetardMaxImagesDecodage, those images are reported lost first;
    /// taking one of 7 queued leaves 6, so 6 gaps are reported. A failing item counts as one lost
    /// image.
    /// </summary>
    private void BoucleDecodage()
    {
        try
        {
            foreach (var travail in _travauxVideo.GetConsumingEnumerable())
            {
                var enFile = travail.Image is null ? 0 : Interlocked.Decrement(ref _imagesEnFile);
                lock (_verrouVideo)
                {
                    if (travail.Generation != Volatile.Read(ref _generationVideo))
                        continue;
                    try
                    {
                        if (travail.Codec is { } codec)
                            _video.SurReglage(codec);
                        if (travail.Trous > 0)
                            _video.SurTrousE2E(travail.Trous);
                        if (travail.Image is { } image)
                        {
                            if (enFile >= RetardMaxImagesDecodage)
                                _video.SurTrousE2E(enFile);
                            _video.SurTrameVideo(image);
                        }
                    }
                    catch (Exception ex) when (ex is not OutOfMemoryException)
                    {
                        _video.SurTrousE2E(1);
                    }
                }
            }
        }
        catch (ObjectDisposedException)
        {
        }
    }

    /// <summary>
    /// Video formats go to the decoding thread. Other formats are still images: if video mode was
    /// active the decoder is switched to jpeg, the reusable video bitmap is dropped, and the image
    /// is decoded here only when the render gate is free.
    /// </summary>
    private void SurFrame(FrameMessage frame)
    {
        Interlocked.Increment(ref _framesRecues);
        if (FrameFormats.EstVideo(frame.Format))
        {
            DimensionsFrame = (frame.Width, frame.Height);
            DefinitEtat(EtatSession.Direct);
            EnfilerVideo(frame, 0, null);
            return;
        }

        if (_video.ModeVideo)
            EnfilerVideo(null, 0, "jpeg");
        _bitmapVideo = null;
        if (Interlocked.CompareExchange(ref _enAttenteRendu, 1, 0) != 0)
            return;

        Bitmap bitmap;
        try
        {
            using var flux = new MemoryStream(frame.Image, false);
            bitmap = new Bitmap(flux);
        }
        catch (Exception ex) when (ex is InvalidOperationException or ArgumentException or IOException
                                       or NotSupportedException or OutOfMemoryException)
        {
            // A bad image reopens the render gate so the next frame can still be shown.
            Interlocked.Exchange(ref _enAttenteRendu, 0);
            Notify($"Frame {frame.Format} illisible : {ex.Message}", 1);
            return;
        }

        DimensionsFrame = (frame.Width, frame.Height);
        DefinitEtat(EtatSession.Direct);
        FramePrete?.Invoke(new FrameDistante(bitmap, frame.Width, frame.Height, frame.Format, false));
    }

    /// <summary>Le consommateur a affiché la dernière image : la suivante peut être livrée.</summary>
    public void RenduTermine() => Interlocked.Exchange(ref _enAttenteRendu, 0);

    /// <summary>
    /// Images for direct rendering are raised without the render gate. Others go through the gate
    /// and are copied into a BGRA bitmap at 96 DPI, reused while the size stays the same; a copy
    /// failure drops the bitmap and reopens the gate.
    /// </summary>
    private void SurImageDecodee(ImageDecodee image)
    {
        if (image.RenduDirect)
        {
            DimensionsFrame = (image.Largeur, image.Hauteur);
            DefinitEtat(EtatSession.Direct);
            FrameDirectePrete?.Invoke(new FrameDirecte(
                image.Largeur, image.Hauteur, image.Materiel,
                FrameFormats.PourCodec(_video.Codec ?? "h264"), image.ImageDirecte));
            return;
        }

        if (Interlocked.CompareExchange(ref _enAttenteRendu, 1, 0) != 0)
            return;

        var bitmap = _bitmapVideo;
        try
        {
            if (bitmap is null || bitmap.PixelSize.Width != image.Largeur || bitmap.PixelSize.Height != image.Hauteur)
            {
                bitmap = new WriteableBitmap(
                    new PixelSize(image.Largeur, image.Hauteur), new Vector(96, 96),
                    PixelFormat.Bgra8888, AlphaFormat.Opaque);
                _bitmapVideo = bitmap;
            }
            using var tampon = bitmap.Lock();
            image.CopierVers(tampon.Address, tampon.RowBytes);
        }
        catch (Exception ex) when (ex is InvalidOperationException or ArgumentException or NotSupportedException)
        {
            _bitmapVideo = null;
            Interlocked.Exchange(ref _enAttenteRendu, 0);
            Notify("Image vidéo impossible à afficher : " + ex.Message, 1);
            return;
        }

        FramePrete?.Invoke(new FrameDistante(
            bitmap, image.Largeur, image.Hauteur,
            FrameFormats.PourCodec(_video.Codec ?? "h264"), image.Materiel));
    }

    /// <summary>
    /// After this, DecodeursAnnonces is empty, and the new announcement leaves the agent to send
    /// still images.
    /// </summary>
    private void SurDecodeurImpossible(Exception ex)
    {
        Notify($"Décodage vidéo indisponible sur ce poste ({ex.Message}) — passage au JPEG de secours.", 1);
        _decodageVideoImpossible = true;
        AnnoncerDecodeurs();
    }

    private void SurControle(ControlMessage message)
    {
        switch (message)
        {
            case HelloOkMessage helloOk:
                SurHelloOk(helloOk);
                break;
            case E2EAckMessage ack:
                SurE2eAck(ack);
                break;
            case DesktopChangedMessage bureau:
                BureauChange?.Invoke(bureau.DesktopId == DesktopKind.Winlogon);
                break;
            case RdpReduitMessage rdp:
                CaptureRdpBloquee?.Invoke(rdp.Reduit);
                break;
            case MonitorsEventMessage moniteurs:
                MoniteursArrivent?.Invoke(moniteurs.Monitors);
                break;
            case VideoSettingsAckMessage reglage:
                // A codec in the acknowledgement is queued like video work, so the switch happens
                // in order with the images already waiting.
                if (!string.IsNullOrEmpty(reglage.Codec))
                    EnfilerVideo(null, 0, reglage.Codec);
                NotifierReglageApplique(reglage);
                // An agent that does not offer sessions releases anyone waiting for the list with
                // null.
                if (reglage.Sessions != true)
                    _sessionsAttendues.TrySetResult(null);
                // The agent decides whether a direct link is used: true starts a proposal, false
                // tears down any link, null leaves it alone.
                if (reglage.Direct == true)
                    _ = ProposerConnexionDirecteAsync();
                else if (reglage.Direct == false)
                    FermerLiaison();
                break;
            case CandidatsMessage candidats when candidats.Connexion is { } connexion:
                SurCandidatsHote(connexion, candidats.Candidats, candidats.VoieEntrees == true);
                if (candidats.RelaisSession is { } designation)
                    _ = EtablirRelaisSessionAsync(designation);
                break;
            case RelaisUdpMessage relaisUdp:
                SurRelaisUdp(relaisUdp);
                break;
            // A newly joined agent replaces the old channel: it is torn down, the relay
            // remembered, and a fresh handshake started.
            case AgentJoinedMessage:
                InterrompreCanal();
                SurPosteJointSurRelais();
                Notify("Agent connecté — handshake chiffré en cours…", 0);
                DemarrerHandshake();
                break;
            case AgentLeftMessage:
                // While the agent is gone, the move watcher checks whether it reappears on another
                // relay.
                InterrompreCanal();
                DefinitEtat(EtatSession.AgentDeconnecte);
                Notify("L'agent s'est déconnecté — le flux reprendra à son retour.", 1);
                VeillerDemenagement();
                break;
            case ErrorMessage erreur:
                SurErreur(erreur);
                break;
        }
    }

    /// <summary>
    /// Each feature is on only when the agent announces it and the licence allows it; events fire
    /// only on change. The first time the agent accepts bit rates, a stored fallback is sent. An
    /// Ultra preset without permission falls back to the default preset. The summary joins known
    /// values, so quality 80, 30 fps and 2500 kbit/s read "qualité 80 · 30 i/s · 2.5 Mbit/s" with
    /// the culture's decimal separator.
    /// </summary>
    private void NotifierReglageApplique(VideoSettingsAckMessage reglage)
    {
        DernierReglageAgent = reglage;
        UltraAutorise = reglage.Ultra == true && LicencePermet("ultra");
        if (!DebitReglable && reglage.DebitReglable == true)
        {
            DebitReglable = true;
            if (DebitVideo != 0)
                AppliquerPreset(Preset);
        }

        var son = reglage.Son == true && LicencePermet("son");
        if (SonDisponible != son)
        {
            SonDisponible = son;
            SonChange?.Invoke();
        }
        var tunnels = reglage.Tunnels == true && LicencePermet("tunnels");
        if (TunnelsDisponibles != tunnels)
        {
            TunnelsDisponibles = tunnels;
            TunnelsDisponiblesChange?.Invoke();
        }
        var fichiers = reglage.Fichiers == true && LicencePermet("fichiers");
        if (FichiersDisponibles != fichiers)
        {
            FichiersDisponibles = fichiers;
            FichiersDisponiblesChange?.Invoke();
        }
        Lanceur.DefinirDisponible(reglage.Salon == true && LicencePermet("mode-jeu"));
        var manette = reglage.Manette == true && LicencePermet("manette");
        if (ManetteDisponible != manette)
        {
            ManetteDisponible = manette;
            ManetteDisponibleChange?.Invoke();
        }
        var micro = reglage.Micro == true && LicencePermet("micro");
        if (MicroDisponible != micro)
        {
            MicroDisponible = micro;
            MicroDisponibleChange?.Invoke();
        }
        AppliquerMicro(micro);
        TexteDisponible = reglage.Texte == true;
        _pressePapiers?.DefinirCollageDiffere(reglage.CollageDiffere == true);
        _pressePapiers?.DefinirTexteDiffere(reglage.TexteDiffere == true);
        _imagesHote = reglage.PressePapiersImages == true;
        _pressePapiers?.DefinirImages(_imagesHote);
        SourisRelativeDisponible = reglage.SourisRelative == true;
        MesureDisponible = reglage.Mesure == true;
        AdaptationDisponible = reglage.Adaptation == true;
        AdaptationPct = reglage.AdaptationPct;
        if (!UltraAutorise && Preset.EstUltra)
            Preset = ControllerPresets.Defaut;
        ReglageAgentChange?.Invoke(reglage);

        var elements = new List<string>();
        if (reglage.Codec is not null)
            elements.Add(ChoixCodecs.Libelle(reglage.Codec));
        if (reglage.Quality.HasValue)
            elements.Add($"qualité {reglage.Quality}");
        if (reglage.Fps.HasValue)
            elements.Add($"{reglage.Fps} i/s");
        if (reglage.Scale.HasValue)
            elements.Add($"échelle {reglage.Scale} %");
        if (reglage.DebitKbits is { } kbits)
            elements.Add($"{kbits / 1000d:0.#} Mbit/s");
        if (elements.Count > 0)
            Notify("Réglage vidéo appliqué : " + string.Join(" · ", elements), 0);
    }

    /// <summary>
    /// A rejected encryption is treated as a refused password and stops the session; a missing
    /// agent only changes the state and notifies; rate limiting and unknown codes only notify.
    /// </summary>
    private void SurErreur(ErrorMessage erreur)
    {
        switch (erreur.Code)
        {
            case "e2e-failed":
                RefuserMotDePasse("Échec du chiffrement bout en bout : la machine a refusé le mot de passe.");
                return;
            case "no-agent":
                Notify("Aucun agent connecté sur cette machine.", 1);
                DefinitEtat(EtatSession.AgentHorsLigne);
                return;
            case "rate-limited":
                Notify("Trop de tentatives de handshake — le serveur limite, on attend avant de retenter.", 1);
                return;
            default:
                Notify(erreur.Message.Length > 0 ? erreur.Message : $"Erreur serveur ({erreur.Code}).", 1);
                return;
        }
    }

    /// <summary>
    /// Records the viewer id, UDP port and machine name. An offline agent leaves the session
    /// waiting, releases the sessions wait with null and starts the move watcher; an online agent
    /// starts the handshake.
    /// </summary>
    private void SurHelloOk(HelloOkMessage helloOk)
    {
        _viewerId = helloOk.ViewerId;
        _portUdpServeur = helloOk.Udp?.Port;
        NomMachine = string.IsNullOrWhiteSpace(helloOk.Name) ? MachineId : helloOk.Name;
        BureauChange?.Invoke(helloOk.DesktopId == DesktopKind.Winlogon);
        if (helloOk.Monitors.Count > 0)
            MoniteursArrivent?.Invoke(helloOk.Monitors);
        if (!helloOk.Online)
        {
            DefinitEtat(EtatSession.AgentHorsLigne);
            Notify("Agent hors ligne — le flux démarrera tout seul à son arrivée.", 1);
            _sessionsAttendues.TrySetResult(null);
            VeillerDemenagement();
            return;
        }
        SurPosteJointSurRelais();
        DemarrerHandshake();
    }

    /// <summary>
    /// Runs only when no channel, no pending handshakes and no completed candidate set exist. One
    /// handshake per candidate is started and every offer sent at once, so the agent can
    /// acknowledge whichever matches.
    /// </summary>
    private void DemarrerHandshake()
    {
        if (_candidats is not { Etabli: false } || _handshakes is not null || _canal is not null)
            return;
        var handshakes = new Dictionary<string, E2EHandshake>(StringComparer.Ordinal);
        foreach (var candidat in _candidatsInitiaux)
        {
            if (!handshakes.ContainsKey(candidat))
                handshakes[candidat] = E2EHandshake.StartController(candidat, MachineId);
        }
        _handshakes = handshakes;
        foreach (var handshake in handshakes.Values)
            EnvoyerControle(E2EOfferMessage.From(handshake.CreateOfferMessage()));
        DefinitEtat(EtatSession.Handshake);
    }

    /// <summary>
    /// Tries the agent's acknowledgement against each pending handshake. Acknowledgements for
    /// another viewer, unreadable ones, or those after the channel exists are ignored; too many
    /// rejected ones end the session. On success the channel opens; if no candidate matches, a
    /// delayed refusal is armed.
    /// </summary>
    private void SurE2eAck(E2EAckMessage ackMessage)
    {
        var handshakes = _handshakes;
        var candidats = _candidats;
        if (handshakes is null || candidats is null || candidats.Etabli || _canal is not null)
            return;
        if (ackMessage.ViewerId is { Length: > 0 } viewerId && _viewerId is not null && viewerId != _viewerId)
            return;
        if (!ackMessage.TryUnpack(out var ack))
            return;
        if (!candidats.CommencerAck())
        {
            RefuserMotDePasse("Trop d'acquittements rejetés par la machine — vérifiez le mot de passe.");
            return;
        }

        string? candidat = null;
        // ProchainCandidat moves candidat to the next one to try; a failed completion is recorded
        // with EchecCourant before moving on.
        while (candidats.ProchainCandidat(ref candidat) == ActionSurAck.EssaiSuivant)
        {
            var handshake = handshakes[candidat!];
            HandshakeConfirmMessage confirmation;
            try
            {
                confirmation = handshake.Complete(ack);
            }
            catch (Exception ex) when (ex is E2EAuthenticationException or CryptographicException)
            {
                candidats.EchecCourant();
                continue;
            }

            candidats.Succes();
            // Bumping the refusal generation cancels any delayed refusal armed by an earlier
            // acknowledgement.
            Interlocked.Increment(ref _generationRefus);
            // The confirmation is queued as a plain control message before the channel is stored,
            // then the unused handshakes are disposed.
            EnvoyerControle(E2EConfirmMessage.From(confirmation));
            _canal = handshake.OpenChannel();
            _secretTransport = handshake.ExportTransportSecret();
            LibererHandshakes();
            DefinitEtat(EtatSession.ChiffreAttenteImage);
            Notify("Session chiffrée établie — en attente de la première image…", 0);
            // The first channel time is kept across reconnections for the relay-reported duration
            // limit.
            _premierCanalUtc ??= DateTimeOffset.UtcNow;
            ArmerLimiteDuree();
            // Everything that needs the channel is sent or attached now: decoders, monitor,
            // preset, clipboard, tunnels and, if sound was on, the audio enable.
            AnnoncerDecodeurs();
            SelectionnerMoniteur(MoniteurChoisi);
            AppliquerPreset(Preset);
            OuvrirPressePapiers();
            Tunnels.Attacher(EnvoyerTunnel);
            _audio.Reinitialiser();
            if (_audio.Actif)
                EnvoyerDonnees((byte)MessageType.AudioEnable, [1]);
            return;
        }

        Notify("Ce mot de passe ne correspond pas — attente d'un autre acquittement de la machine…", 1);
        ArmerRefusMotDePasse(candidats);
    }

    /// <summary>
    /// After DelaiRefusMotDePasse the password is declared refused, unless another acknowledgement
    /// arrived, the candidate set changed, a channel opened or the session stopped.
    /// </summary>
    private void ArmerRefusMotDePasse(CandidatsHandshake candidats)
    {
        var generation = Interlocked.Increment(ref _generationRefus);
        _ = Task.Run(async () =>
        {
            await Task.Delay(DelaiRefusMotDePasse).ConfigureAwait(false);
            if (Volatile.Read(ref _generationRefus) == generation
                && ReferenceEquals(_candidats, candidats)
                && !candidats.Etabli
                && _canal is null
                && !_arretDefinitif)
                RefuserMotDePasse("La machine a refusé le mot de passe.");
        });
    }

    /// <summary>
    /// Only for licences with a session duration, and only once. Warnings come at 5 and 1 minutes
    /// before the end, skipping those already past; with 30 minutes, at 25 and 29, then the session
    /// ends at 30. Cancellation of the session token stops the timer without ending the session.
    /// </summary>
    private void ArmerLimiteDuree()
    {
        if (Droits.DureeSession is not { } duree || Interlocked.Exchange(ref _limiteDureeArmee, 1) == 1)
            return;
        var fin = DateTimeOffset.UtcNow + duree;
        FinImposee = fin;
        var ct = _cts.Token;
        PlateformeControleur.Journal.LogInformation(
            "Session {Machine} : durée limitée à {Minutes} min par la licence ({Offre}).",
            MachineId, Droits.DureeSessionMinutes, Droits.Offre);
        _ = Task.Run(async () =>
        {
            try
            {
                foreach (var avant in AvertissementsDuree)
                {
                    var attente = fin - avant - DateTimeOffset.UtcNow;
                    if (attente <= TimeSpan.Zero)
                        continue;
                    await Task.Delay(attente, ct).ConfigureAwait(false);
                    var minutes = (int)Math.Round(avant.TotalMinutes);
                    Notify($"Votre session gratuite se termine dans {minutes} minute{(minutes > 1 ? "s" : "")}.", 1);
                }
                var reste = fin - DateTimeOffset.UtcNow;
                if (reste > TimeSpan.Zero)
                    await Task.Delay(reste, ct).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                return;
            }
            await TerminerLimiteDureeAsync().ConfigureAwait(false);
        }, CancellationToken.None);
    }

    /// <summary>
    /// Does nothing after a permanent stop; otherwise marks the duration as elapsed, sets the
    /// failed state, raises the event and disposes the session.
    /// </summary>
    private async Task TerminerLimiteDureeAsync()
    {
        if (_arretDefinitif)
            return;
        PlateformeControleur.Journal.LogInformation(
            "Session {Machine} : limite de durée de la licence atteinte ({Minutes} min), session fermée.",
            MachineId, MinutesLimite);
        DureeEcoulee = true;
        Notify("Limite de session atteinte — veuillez vous reconnecter.", 2);
        DefinitEtat(EtatSession.Echec);
        LimiteDureeAtteinte?.Invoke();
        await DisposeAsync().ConfigureAwait(false);
    }

    /// <summary>
    /// Stops the session for good and aborts the socket; the event is raised at most once.
    /// </summary>
    private void RefuserMotDePasse(string message)
    {
        Interlocked.Increment(ref _generationRefus);
        Notify(message, 2);
        DefinitEtat(EtatSession.Echec);
        _arretDefinitif = true;
        _ws?.Abort();
        if (Interlocked.Exchange(ref _refusSignale, 1) == 0)
            MotDePasseRefuse?.Invoke();
    }

    /// <summary>
    /// The second argument is four times the number of distinct candidates; three candidates give
    /// 12.
    /// </summary>
    private CandidatsHandshake NouveauxCandidats() =>
        new(_candidatsInitiaux, 4 * _candidatsInitiaux.Distinct(StringComparer.Ordinal).Count());

    /// <summary>
    /// Detaches the dictionary before disposing so no later call sees disposed handshakes.
    /// </summary>
    private void LibererHandshakes()
    {
        var handshakes = _handshakes;
        _handshakes = null;
        if (handshakes is null)
            return;
        foreach (var handshake in handshakes.Values)
            handshake.Dispose();
    }

    /// <summary>
    /// Events fire only on a real change; entering Echec also releases anyone waiting for the
    /// session list.
    /// </summary>
    private void DefinitEtat(EtatSession etat)
    {
        if (Etat == etat)
            return;
        Etat = etat;
        if (etat == EtatSession.Echec)
            _sessionsAttendues.TrySetResult(null);
        EtatChange?.Invoke(etat);
    }

    /// <summary>
    /// Severities used here are 0 for progress, 1 for recoverable problems and 2 for failures.
    /// </summary>
    private void Notify(string message, int gravite) =>
        Notifie?.Invoke(new NotificationSession(message, gravite));

    /// <summary>
    /// Swallows cancellation, so callers must check the token or _arretDefinitif after waiting.
    /// </summary>
    private static async Task AttendreAsync(TimeSpan delai, CancellationToken ct)
    {
        try
        {
            await Task.Delay(delai, ct).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
        }
    }

    /// <summary>Annonces de durée AVANT l'arrêt imposé (minutes restantes).</summary>
    public static readonly TimeSpan[] AvertissementsDuree =
        { TimeSpan.FromMinutes(5), TimeSpan.FromMinutes(1) };

    /// <summary>
    /// Time left for another acknowledgement before a rejected password ends the session.
    /// </summary>
    public static readonly TimeSpan DelaiRefusMotDePasse = TimeSpan.FromSeconds(3);
    /// <summary>
    /// First directory check after the agent leaves or is offline; later checks follow every
    /// PeriodeVeilleDemenagement.
    /// </summary>
    internal static readonly TimeSpan DelaiVeilleDemenagement = TimeSpan.FromSeconds(5);
    internal static readonly TimeSpan PeriodeVeilleDemenagement = TimeSpan.FromSeconds(15);

    /// <summary>
    /// One decoder work item: an image, lost images, a codec change or a mix, with the generation
    /// current when queued.
    /// </summary>
    private readonly record struct TravailVideo(FrameMessage? Image, int Trous, string? Codec, int Generation);
}
