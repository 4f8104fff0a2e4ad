using System.Net;
using System.Net.Sockets;
using RalneRo.Host.Session.Attache;
using RalneRo.Protocol;
using RalneRo.Protocol.Control;
using RalneRo.Protocol.E2E;
using RalneRo.Transport;
using Microsoft.Extensions.Logging;

namespace RalneRo.Host.Session.Streaming;

/// <summary>
/// Routes UDP de l'hôte vers ses contrôleurs : une <see cref="LiaisonPair"/> par
/// contrôleur qui propose ses candidats (voie directe), doublée du relais UDP du
/// serveur d'attache et, le cas échéant, d'un relais de session. Tant qu'aucune
/// route UDP n'est vivante, les trames suivent le WebSocket du relais.
/// </summary>
internal sealed class RoutesControleurs
{
    private readonly ILogger _logger;
    private readonly Func<string, byte[]?> _secretTransport;
    private readonly Func<IPrise>? _fabriquePrise;
    private readonly OptionsLiaison? _options;
    private readonly object _verrou = new();
    private readonly Dictionary<string, LiaisonControleur> _routes = new(StringComparer.Ordinal);
    private volatile bool _autorisee;
    private long _debitVideo;
    private string? _hoteRelais;
    private int? _portUdp;
    private string? _relais;

    /// <summary>Liaison d'un contrôleur et ce qu'il a demandé.</summary>
    private sealed class LiaisonControleur(LiaisonPair liaison, uint connexion, bool videoClaire)
    {
        public LiaisonPair Liaison { get; } = liaison;
        public uint Connexion { get; } = connexion;
        public bool VideoClaire { get; } = videoClaire;
        /// <summary>Relais de session désigné au contrôleur, en attente de son allocation.</summary>
        public RelaisSessionInfo? Session { get; set; }
    }

    public RoutesControleurs(ILogger logger, Func<string, byte[]?> secretTransport, bool autorisee,
        Func<IPrise>? fabriquePrise = null, OptionsLiaison? options = null)
    {
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        _secretTransport = secretTransport ?? throw new ArgumentNullException(nameof(secretTransport));
        _autorisee = autorisee;
        _fabriquePrise = fabriquePrise;
        _options = options;
    }

    /// <summary>Contexte de l'attache (liste signée, mesures de l'hôte) pour choisir un relais de session.</summary>
    public Func<ContexteRelaisSession>? ContexteRelaisSession { get; set; }

    /// <summary>Tirage uniforme des départages du relais de session.</summary>
    public Func<double> AleaRelaisSession { get; set; } = Random.Shared.NextDouble;

    /// <summary>Envoi d'un message de contrôle au relais.</summary>
    public Func<ControlMessage, Task>? EnvoyerControle { get; set; }

    /// <summary>La vidéo part chiffrée même en direct sur le réseau local.</summary>
    public bool ChiffrerVideoDirecte { get; set; }

    /// <summary>Connexion directe autorisée par l'hôte ; la retirer ferme toutes les liaisons.</summary>
    public bool Autorisee
    {
        get => _autorisee;
        set
        {
            _autorisee = value;
            if (!value) FermerTout();
        }
    }

    /// <summary>Au moins un contrôleur a une liaison UDP (vivante ou en cours).</summary>
    public bool AuMoinsUneLiaison { get { lock (_verrou) return _routes.Count > 0; } }

    /// <summary>La route d'envoi d'une liaison a changé.</summary>
    public event EventHandler? RouteChangee;

    /// <summary>Route effective d'un contrôleur (libellé), à annoncer au relais.</summary>
    public event Action<string, string>? RouteEffectiveChangee;

    public RouteLiaison Route(string viewerId)
    {
        lock (_verrou)
            return _routes.TryGetValue(viewerId, out var route) ? route.Liaison.Route : RouteLiaison.RelaisTcp;
    }

    /// <summary>La vidéo de ce contrôleur peut partir en clair : il l'accepte, l'hôte
    /// ne l'impose pas chiffrée, et sa route est la voie directe vers un point local.</summary>
    public bool VideoEnClairEnvisageable(string viewerId)
    {
        if (ChiffrerVideoDirecte) return false;
        lock (_verrou)
            return _routes.TryGetValue(viewerId, out var route) && route.VideoClaire && route.Liaison.VideoClairePossible;
    }

    /// <summary>Serveur d'attache et port de son relais UDP (hello-ok) ; sans port, pas de relais UDP.</summary>
    public void DefinirServeur(string? hote, int? portUdp, string? relais)
    {
        lock (_verrou)
        {
            _hoteRelais = hote;
            _portUdp = portUdp;
            _relais = relais;
        }
    }

    public void ReglerDebitVideo(long bitsParSeconde)
    {
        Interlocked.Exchange(ref _debitVideo, bitsParSeconde);
        foreach (var route in Instantane())
            route.Liaison.ReglerDebitVideo(bitsParSeconde);
    }

    /// <summary>Candidats d'un contrôleur : sa liaison est (re)créée, les candidats de
    /// l'hôte lui sont renvoyés, et le relais UDP est demandé au serveur.</summary>
    /// <returns>Les messages à renvoyer au relais.</returns>
    public async Task<IEnumerable<ControlMessage>> SurCandidatsAsync(CandidatsMessage message, Action<byte[]> livrerUdp, CancellationToken ct)
    {
        var viewerId = message.ViewerId;
        if (viewerId is null || !_autorisee) return [];
        if (_secretTransport(viewerId) is not { } secret)
        {
            _logger.LogDebug("Candidats de {Viewer} sans canal établi, ignorés.", viewerId);
            return [];
        }

        string? hote, relais;
        int? portUdp;
        lock (_verrou)
        {
            hote = _hoteRelais;
            portUdp = _portUdp;
            relais = _relais;
        }
        var serveur = hote is not null && portUdp is { } port
            ? await ResoudreUdpAsync(hote, port, ct).ConfigureAwait(false)
            : null;

        Retirer(viewerId);
        var liaison = new LiaisonPair(SecureChannelRole.Agent, secret,
            _fabriquePrise?.Invoke() ?? new PriseUdp(0, true), serveur, livrerUdp, _options);
        IReadOnlyList<CandidatInfo> candidats;
        try
        {
            candidats = await liaison.CollecterCandidatsAsync(ct).ConfigureAwait(false);
        }
        catch
        {
            await liaison.DisposeAsync().ConfigureAwait(false);
            throw;
        }

        uint connexion = TirerConnexion();
        var route = new LiaisonControleur(liaison, connexion, message.VideoClaire == true);
        liaison.RouteChangee += nouvelle =>
        {
            _logger.LogInformation("Route vers {Viewer} : {Route}.", viewerId, RoutesLiaison.Libelle(nouvelle));
            RouteChangee?.Invoke(this, EventArgs.Empty);
            RouteEffectiveChangee?.Invoke(viewerId, RoutesLiaison.Libelle(nouvelle));
        };
        liaison.RelaisSessionExpire += () =>
            _logger.LogWarning("Relais de session de {Viewer} expiré : retour au relais d'attache.", viewerId);
        liaison.ReglerDebitVideo(Interlocked.Read(ref _debitVideo));
        LiaisonControleur? ancienne;
        lock (_verrou)
        {
            _routes.Remove(viewerId, out ancienne);
            _routes[viewerId] = route;
        }
        if (ancienne is not null) Liberer(ancienne);

        if (message.Candidats.Count > 0)
            liaison.DemarrerDirect(connexion, message.Candidats);

        route.Session = ChoisirRelaisSession(viewerId, connexion, relais, message.RttRelais);
        _logger.LogInformation("Candidats de {Viewer} : {Distants} distant(s), {Locaux} local(aux), connexion {Connexion}{Relais}.",
            viewerId, message.Candidats.Count, candidats.Count, connexion,
            serveur is null ? ", sans relais UDP" : $", relais UDP {serveur}");

        if (serveur is not null && EnvoyerControle is { } envoyer)
            _ = envoyer(new RelaisUdpDemandeMessage { ViewerId = viewerId });
        return
        [
            new CandidatsMessage
            {
                ViewerId = viewerId,
                Connexion = connexion,
                Candidats = candidats,
                VideoClaire = message.VideoClaire == true && !ChiffrerVideoDirecte,
                VoieEntrees = true,
                RelaisSession = route.Session,
            },
        ];
    }

    /// <summary>Jeton du relais UDP : la voie relayée démarre sur la connexion suivant la directe.</summary>
    public void SurRelaisUdp(RelaisUdpMessage message)
    {
        LiaisonControleur? route;
        lock (_verrou) _routes.TryGetValue(message.ViewerId, out route);
        if (route is null || !message.TryLireJeton(out var jeton)) return;
        if (!route.Liaison.DemarrerRelais(route.Connexion + 1, jeton))
            _logger.LogDebug("Relais UDP de {Viewer} non démarré (déjà en place ou sans serveur).", message.ViewerId);
    }

    /// <summary>Marque de bascule posée par le contrôleur.</summary>
    public void SurMarqueur(string? viewerId, uint connexion)
    {
        if (viewerId is null) return;
        LiaisonControleur? route;
        lock (_verrou) _routes.TryGetValue(viewerId, out route);
        route?.Liaison.SurMarqueur(connexion);
    }

    /// <summary>Allocation du relais de session obtenue par le contrôleur : la voie
    /// de session démarre vers ce relais avec le jeton de l'hôte.</summary>
    public async Task SurRelaisSessionAsync(string viewerId, RelaisSessionMessage message)
    {
        LiaisonControleur? route;
        lock (_verrou) _routes.TryGetValue(viewerId, out route);
        if (route?.Session is not { } designation || designation.Connexion != message.Connexion) return;
        if (!Uri.TryCreate(designation.Url, UriKind.Absolute, out var uri)) return;
        var serveur = await ResoudreUdpAsync(uri.Host, message.Port, CancellationToken.None).ConfigureAwait(false);
        if (serveur is null) return;
        if (route.Liaison.DemarrerRelaisSession(message.Connexion, serveur, message.Jeton))
            _logger.LogInformation("Relais de session {Relais} ({Serveur}) en place pour {Viewer}.", designation.Url, serveur, viewerId);
    }

    public ResultatEnvoi? Envoyer(string viewerId, byte[] charge, Func<uint, byte[]?> marqueur)
    {
        LiaisonControleur? route;
        lock (_verrou) _routes.TryGetValue(viewerId, out route);
        return route?.Liaison.Envoyer(charge, marqueur);
    }

    public ResultatEnvoi? EnvoyerVideoClaire(string viewerId, byte[] image, Func<uint, byte[]?> marqueur)
    {
        LiaisonControleur? route;
        lock (_verrou) _routes.TryGetValue(viewerId, out route);
        return route?.Liaison.EnvoyerVideoClaire(image, marqueur);
    }

    /// <summary>Contrôleur parti : sa liaison est fermée.</summary>
    public void Retirer(string? viewerId)
    {
        if (viewerId is null) return;
        LiaisonControleur? route;
        lock (_verrou) _routes.Remove(viewerId, out route);
        if (route is not null) Liberer(route);
    }

    public void FermerTout()
    {
        LiaisonControleur[] routes;
        lock (_verrou)
        {
            routes = [.. _routes.Values];
            _routes.Clear();
        }
        foreach (var route in routes) Liberer(route);
    }

    private LiaisonControleur[] Instantane()
    {
        lock (_verrou) return [.. _routes.Values];
    }

    private static void Liberer(LiaisonControleur route) => _ = route.Liaison.DisposeAsync().AsTask();

    /// <summary>Relais de session proposé au contrôleur (§5.4), ou <c>null</c> quand l'attache prime.</summary>
    private RelaisSessionInfo? ChoisirRelaisSession(string viewerId, uint connexion, string? attache,
        IReadOnlyList<RttRelaisInfo>? rttControleur)
    {
        if (ContexteRelaisSession is not { } contexte || attache is null || rttControleur is null) return null;
        var choix = RelaisSessionHote.Choisir(contexte(), attache, RttRelaisInfo.EnVecteur(rttControleur), AleaRelaisSession);
        _logger.LogInformation("Relais de session pour {Viewer} : {Relais} ({Motif}).",
            viewerId, choix.Relais?.Url ?? "attache", choix.Motif);
        return choix.Relais is { } relais
            ? new RelaisSessionInfo { Url = relais.Url, Connexion = RelaisSessionHote.TirerConnexion(connexion) }
            : null;
    }

    /// <summary>Identifiant de la connexion directe ; la suivante sert au relais UDP.</summary>
    private static uint TirerConnexion() =>
        (uint)System.Security.Cryptography.RandomNumberGenerator.GetInt32(1, int.MaxValue - 1);

    private static async Task<EndPoint?> ResoudreUdpAsync(string hote, int port, CancellationToken ct)
    {
        if (port is not (> 0 and <= 65535)) return null;
        if (IPAddress.TryParse(hote, out var adresse)) return new IPEndPoint(adresse, port);
        try
        {
            var adresses = await Dns.GetHostAddressesAsync(hote, ct).ConfigureAwait(false);
            var choisie = adresses.FirstOrDefault(a => a.AddressFamily == AddressFamily.InterNetwork)
                ?? adresses.FirstOrDefault();
            return choisie is null ? null : new IPEndPoint(choisie, port);
        }
        catch (SocketException)
        {
            return null;
        }
    }
}
