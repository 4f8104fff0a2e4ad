using System.Collections.Concurrent;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Threading.Channels;
using RalneRo.Protocol.Control;
using RalneRo.Protocol.E2E;
using RalneRo.Protocol.Transport;

namespace RalneRo.Transport;

/// <summary>
/// Liaison poste-à-poste résiliente sur une prise unique : voie directe par sondes,
/// relais UDP et relais de session, envoi sur la meilleure route vivante.
/// </summary>
public sealed class LiaisonPair : IAsyncDisposable
{
    private readonly SecureChannelRole _role;
    private readonly byte[] _secret;
    private readonly IPrise _prise;
    private readonly AiguilleurDatagrammes _aiguilleur;
    private readonly Action<byte[]> _livrer;
    private readonly Action<MessageVideo>? _livrerVideo;
    private readonly OptionsLiaison _options;

    /// <summary>Un chemin actif ou exploratoire : la couche transport dédiée et ses candidats.</summary>
    private sealed class Voie(ConnexionTransport connexion, IReadOnlyList<EndPoint> candidats, EndPoint? serveur = null)
    {
        public ConnexionTransport Connexion { get; } = connexion;
        public IReadOnlyList<EndPoint> Candidats { get; } = candidats;
        /// <summary>Voie relayée : serveur, et jeton de sa connexion (inscription périodique).</summary>
        public EndPoint? Serveur { get; } = serveur;
        public byte[]? Jeton;
        /// <summary>Vrai dès que la source distante a une marque (livraison autorisée).</summary>
        public volatile bool Autorisee;
        public volatile bool EntreesOuvertes;
        public volatile bool EntreesLiberees;
    }

    private Voie? _directe, _relayee, _session;
    /// <summary>
    /// Touched only under _verrouEnvoi.
    /// </summary>
    private ConnexionTransport? _routeEnvoi;
    private ConnexionTransport? _exclue;
    private long _exclueJusqua;
    private RouteLiaison _routeAnnoncee;
    /// <summary>
    /// 64-bit value accessed through Interlocked, so reads and writes are never torn.
    /// </summary>
    private long _debitVideo;
    private bool _dispose;
    private volatile bool _voieEntrees;
    private static readonly byte[] FinVoieEntrees = [0];
    private readonly CancellationTokenSource _arret = new();
    private readonly object _verrou = new();
    /// <summary>
    /// Sérialise le choix de route, la bascule et l'envoi, pour que les commandes
    /// de marque suivent l'ordre d'émission des enveloppes.
    /// </summary>
    private readonly object _verrouEnvoi = new();
    private readonly ConcurrentDictionary<ulong, TaskCompletionSource<IPEndPoint>> _echos = new();
    private readonly ConcurrentDictionary<uint, bool> _marqueursRecus = new();
    /// <summary>
    /// Touched only under _verrouEnvoi, from Envoyer and Basculer.
    /// </summary>
    private readonly HashSet<ConnexionTransport> _entreesSansFin = [];
    private readonly List<Task> _taches = [];

    public LiaisonPair(
        SecureChannelRole role,
        byte[] secretTransport,
        IPrise prise,
        EndPoint? serveurUdp,
        Action<byte[]> livrer,
        OptionsLiaison? options = null,
        Action<MessageVideo>? livrerVideo = null)
    {
        ArgumentNullException.ThrowIfNull(secretTransport);
        _role = role;
        // A copy, so later changes to the caller's array do not alter the derived keys.
        _secret = (byte[])secretTransport.Clone();
        _prise = prise ?? throw new ArgumentNullException(nameof(prise));
        _livrer = livrer ?? throw new ArgumentNullException(nameof(livrer));
        _livrerVideo = livrerVideo;
        _options = options ?? new OptionsLiaison();
        ServeurUdp = serveurUdp;
        _aiguilleur = new AiguilleurDatagrammes(prise, SurDatagrammeServeur, _options.OuvreursParalleles);
        // On ecoute d'emblee : les datagrammes de sonde et les echos arrivent avant
        // que la route directe ne soit tenue, et doivent etre pris en compte.
        _aiguilleur.Demarrer();
    }

    public EndPoint? ServeurUdp { get; }

    /// <summary>Vrai quand les entrees ont leur couloir fiable propre.</summary>
    public bool VoieEntrees => _voieEntrees;

    /// <summary>Active le couloir fiable propre aux entrees pour l'envoi.</summary>
    public void ActiverVoieEntrees()
    {
        _voieEntrees = true;
    }

    /// <summary>Route d'envoi en cours (la meilleure disponible).</summary>
    public RouteLiaison Route { get { lock (_verrou) return RouteDe(Choisir()); } }

    /// <summary>Statistiques de pacing de la route d'envoi, absentes tant qu'aucune route n'est vivante (ou tenue pour telle).</summary>
    public StatistiquesTransport? Statistiques
    {
        get { lock (_verrou) return Choisir()?.Statistiques; }
    }

    /// <summary>Annoncee chaque fois que la route d'envoi change.</summary>
    public event Action<RouteLiaison>? RouteChangee;

    /// <summary>Le relais a expiré (connexion inconnue du serveur) : rien ne prend le relais.</summary>
    public event Action? RelaisExpire;

    /// <summary>Le relais de session a expiré.</summary>
    public event Action? RelaisSessionExpire;

    /// <summary>Serveur actuel de la voie de session, s'il y en a une.</summary>
    public EndPoint? ServeurSession { get { lock (_verrou) return _session?.Serveur; } }

    /// <summary>
    /// Couloir d'une enveloppe selon l'emetteur et son flux : la video est tolerante
    /// aux pertes mais doit arriver a l'heure ; l'hote envoie curseur
    /// et informations d'ecran, le client saisies, presse-papier et transferts.
    /// </summary>
    public static VoieTransport VoiePour(
        ReadOnlySpan<byte> enveloppe,
        SecureChannelRole emetteur = SecureChannelRole.Agent,
        bool voieEntrees = false)
    {
        // Byte 2 holds the flux. Anything too short to carry it goes on the reliable lane.
        if (enveloppe.Length < 3)
        {
            return VoieTransport.Fiable;
        }

        return (FluxE2E)enveloppe[2] switch
        {
            FluxE2E.Principal => emetteur == SecureChannelRole.Agent ? VoieTransport.Video : voieEntrees ? VoieTransport.Entrees : VoieTransport.Fiable,
            FluxE2E.Mesure => VoieTransport.NonFiable,
            _ => VoieTransport.Fiable,
        };
    }

    /// <summary>
    /// Candidats locaux de cet hôte : adresses des interfaces actives sur le port de
    /// la prise, et en tête l'adresse publique observée par le serveur ; seize au plus.
    /// </summary>
    public async Task<IReadOnlyList<CandidatInfo>> CollecterCandidatsAsync(CancellationToken annulation)
    {
        var resultat = new List<CandidatInfo>();
        // If the socket has no bound IP port, no local candidates are offered and only the public
        // one can appear.
        int port = (_prise.PointLocal as IPEndPoint)?.Port ?? 0;
        if (port != 0)
        {
            foreach (IPAddress adresse in AdressesLocales())
            {
                resultat.Add(new CandidatInfo { Type = "local", Adresse = adresse.ToString(), Port = port });
            }
        }

        IPEndPoint? publique = await DemanderAdressePubliqueAsync(annulation).ConfigureAwait(false);
        // The public candidate is skipped when it equals a local one, as happens when this host is
        // not behind a translating router.
        if (publique is not null && !resultat.Any(c => c.Adresse == publique.Address.ToString() && c.Port == publique.Port))
        {
            resultat.Insert(0, new CandidatInfo { Type = "public", Adresse = publique.Address.ToString(), Port = publique.Port });
        }

        // The cap applies after the insertion at the head, so the public address survives and the
        // last local addresses are the ones dropped.
        return [.. resultat.Take(CandidatsMessage.MaxCandidats)];
    }

    /// <summary>
    /// Adresse e publique observee par ce client, telle que le serveur la voit sur la
    /// prise UDP du circuit. Null tant que le serveur n'a pas repondu : le candidat
    /// correspondant est alors omis de l'annonce plutot que mal renseigne.
    /// </summary>
    public async Task<IPEndPoint?> DemanderAdressePubliqueAsync(CancellationToken annulation)
    {
        if (ServeurUdp is null)
        {
            return null;
        }

        byte[] jeton = RandomNumberGenerator.GetBytes(DatagrammesServeur.TailleNonce);
        // The key is the first eight bytes of the nonce, so TailleNonce must be at least eight.
        // SurDatagrammeServeur looks up the reply with the same conversion.
        ulong cle = BitConverter.ToUInt64(jeton);
        // The result is set from the datagram callback. Asynchronous continuations keep the
        // awaiting code off that receive thread.
        var attente = new TaskCompletionSource<IPEndPoint>(TaskCreationOptions.RunContinuationsAsynchronously);
        _echos[cle] = attente;
        try
        {
            byte[] demande = DatagrammesServeur.EncoderDemandeEcho(jeton);
            // Plusieurs tentatives brèves plutôt q'un seul délai : un premier datagramme
            // perdu ne fait pas échouer tout l'appel.
            var pas = _options.DelaiEcho / 3;
            for (int essai = 0; essai < 3; essai++)
            {
                _prise.Envoyer(demande, ServeurUdp);
                // If annulation fires, the delay task completes first. The following check then
                // throws instead of sending another try.
                if (await Task.WhenAny(attente.Task, Task.Delay(pas, annulation)).ConfigureAwait(false) == attente.Task)
                {
                    return await attente.Task.ConfigureAwait(false);
                }

                annulation.ThrowIfCancellationRequested();
            }

            return null;
        }
        finally
        {
            // Removing the entry makes a late reply find no waiter and be ignored.
            _echos.TryRemove(cle, out _);
        }
    }

    /// <summary>Interfaces opérationnelles de cette machine : IPv4 puis IPv6 globales.</summary>
    public static IReadOnlyList<IPAddress> AdressesLocales()
    {
        var ipv6 = new List<IPAddress>();
        var ipv4 = new List<IPAddress>();
        try
        {
            foreach (NetworkInterface i in NetworkInterface.GetAllNetworkInterfaces())
            {
                if (i.OperationalStatus != OperationalStatus.Up || i.NetworkInterfaceType == NetworkInterfaceType.Loopback)
                {
                    continue;
                }

                foreach (UnicastIPAddressInformation u in i.GetIPProperties().UnicastAddresses)
                {
                    IPAddress a = u.Address;
                    bool retenue = a.AddressFamily switch
                    {
                        // Privées ralliables par les deux hôtes du même LAN, comme
                        // une adresse publique, joignable sans rallier l'émetteur.
                        // Pas d'APIPA : nécessaire au même lien, inaccessible ailleurs.
                        AddressFamily.InterNetwork => !IPAddress.IsLoopback(a) && !EstApipa(a),
                        AddressFamily.InterNetworkV6 => !IPAddress.IsLoopback(a) && !a.IsIPv6LinkLocal && !a.IsIPv6SiteLocal
                            && !a.IsIPv6Multicast && !a.IsIPv4MappedToIPv6,
                        _ => false,
                    };
                    // The same address can appear on several interfaces; it is kept once.
                    if (retenue && !ipv6.Contains(a) && !ipv4.Contains(a))
                    {
                        (a.AddressFamily == AddressFamily.InterNetwork ? ipv4 : ipv6).Add(a);
                    }
                }
            }
        }
        catch (Exception)
        {
        }

        return [.. ipv4, .. ipv6];
    }

    private static bool EstApipa(IPAddress a)
    {
        byte[] b = a.GetAddressBytes();
        return b[0] == 169 && b[1] == 254;
    }

    /// <summary>Candidats utilisés comme destinations de sondes : validés, dédoublonnés, bornés.</summary>
    public static IReadOnlyList<EndPoint> PointsDe(IEnumerable<CandidatInfo> candidats)
    {
        var resultat = new List<EndPoint>();
        // The cap applies before validation, so invalid entries still use up places among the
        // MaxCandidats inspected.
        foreach (CandidatInfo c in (candidats ?? []).Take(CandidatsMessage.MaxCandidats))
        {
            if (c.Port is < 1 or > 65535)
            {
                continue;
            }

            if (!IPAddress.TryParse(c.Adresse, out IPAddress? adresse))
            {
                continue;
            }
            // IPv4-mapped IPv6 forms are reduced to IPv4 so that the filters and the duplicate
            // check see a single form.
            adresse = adresse.IsIPv4MappedToIPv6 ? adresse.MapToIPv4() : adresse;
            // Un candidat hostile pourrait viser des adresses sans usage légitime
            // pour une sonde : non spécifiées, broadcast, multicast.
            if (adresse.Equals(IPAddress.Any) || adresse.Equals(IPAddress.IPv6Any) || adresse.Equals(IPAddress.Broadcast)
                || adresse.IsIPv6Multicast)
            {
                continue;
            }
            if (adresse.AddressFamily == AddressFamily.InterNetwork)
            {
                byte premier = adresse.GetAddressBytes()[0];
                // 224 to 239 is the IPv4 multicast range.
                if (premier is >= 224 and <= 239)
                {
                    continue;
                }
            }

            var point = new IPEndPoint(adresse, c.Port);
            // IPEndPoint compares by address and port, so duplicates announced in different text
            // forms are kept once.
            if (!resultat.Contains(point))
            {
                resultat.Add(point);
            }
        }

        return resultat;
    }

    /// <summary>Démarre la voie directe vers les candidats du correspondant.</summary>
    public bool DemarrerDirect(uint connexion, IEnumerable<CandidatInfo> candidatsDistants)
    {
        IReadOnlyList<EndPoint> candidats = PointsDe(candidatsDistants);
        if (candidats.Count == 0)
        {
            return false;
        }

        Voie voie;
        lock (_verrou)
        {
            // Only one direct way per instance; a second start is refused.
            if (_dispose || _directe is not null)
            {
                return false;
            }

            // Keys are derived per connection number, so each way has its own keys.
            var cles = TransportKeySchedule.DeriveClesConnexion(_secret, connexion);
            var cx = new ConnexionTransport(cles, _role, connexion, new CheminSondes(_prise, candidats), _options.Transport);
            // Côté client seulement : une image en clair n'est acceptée que du point
            // direct local que la voie a retenu.
            if (_role == SecureChannelRole.Controller && _options.AccepterVideoClaire)
            {
                // The check runs on each image, against the path current at that moment. It
                // therefore accepts nothing while the way is still on its probe path, until
                // SurVivante switches it to a CheminDirect.
                cx.AccepteurVideoClaire = origine => origine is not null
                    && cx.Chemin is CheminDirect direct
                    && VideoEnClair.EstPointLocal(direct.Destination)
                    && MemePoint(origine, direct.Destination);
            }
            voie = new Voie(cx, candidats);
            _directe = voie;
        }

        Lancer(voie);
        return true;
    }

    /// <summary>
    /// Démarre la voie relayée par le serveur UDP : la connexion s'y inscrit
    /// périodiquement avec son jeton.
    /// </summary>
    public bool DemarrerRelais(uint connexion, byte[] jeton)
    {
        EndPoint? serveur = ServeurUdp;
        if (serveur is null || jeton is not { Length: DatagrammesServeur.TailleJeton })
        {
            return false;
        }

        // Derivation runs outside the lock, unlike the direct way; the connection number does not
        // depend on shared state.
        var cles = TransportKeySchedule.DeriveClesConnexion(_secret, connexion);
        Voie voie;
        lock (_verrou)
        {
            if (_dispose || _relayee is not null)
            {
                return false;
            }

            var cx = new ConnexionTransport(cles, _role, connexion, new CheminRelais(_prise, serveur), _options.Transport);
            voie = new Voie(cx, [], serveur) { Jeton = (byte[])jeton.Clone() };
            _relayee = voie;
        }

        Lancer(voie);
        // Le premier passage accélère l'inscription ; la tâche
        // entretient la fraîcheur tant que la voie vit.
        lock (_verrou) _taches.Add(Task.Run(() => BoucleInscriptionAsync(voie, serveur, _arret.Token)));
        return true;
    }

    public bool DemarrerRelaisSession(uint connexion, EndPoint serveur, byte[] jeton)
    {
        ArgumentNullException.ThrowIfNull(serveur);
        // Connection number 0 is reserved for "no route". A session server equal to ServeurUdp is
        // refused because datagrams from that address are routed to the UDP relay handler and
        // would never reach the session handler.
        if (jeton is not { Length: DatagrammesServeur.TailleJeton } || connexion == 0 || (ServeurUdp is not null && MemePoint(serveur, ServeurUdp)))
        {
            return false;
        }
        var cles = TransportKeySchedule.DeriveClesConnexion(_secret, connexion);
        Voie voie;
        lock (_verrou)
        {
            // Markers and held state are keyed by connection number, so a session sharing a number
            // with another way would mix their authorisation.
            if (_dispose || _session is not null || _directe?.Connexion.Connexion == connexion || _relayee?.Connexion.Connexion == connexion)
            {
                return false;
            }
            var cx = new ConnexionTransport(cles, _role, connexion, new CheminRelais(_prise, serveur), _options.Transport);
            voie = new Voie(cx, [], serveur) { Jeton = (byte[])jeton.Clone() };
            _session = voie;
        }
        Lancer(voie);
        lock (_verrou) _taches.Add(Task.Run(() => BoucleInscriptionAsync(voie, serveur, _arret.Token)));
        return true;
    }

    private void Lancer(Voie voie)
    {
        ConnexionTransport cx = voie.Connexion;
        // Abonnements avant démarrage : aucun changement d'état de la voie ne doit
        // être perdu.
        cx.RouteVivante += () => SurVivante(voie);
        cx.RouteMorte += _ => SurMorte(voie);

        // Le débit arrive souvent avant la voie : on le rejoue au démarrage.
        cx.ReglerDebitVideo(Interlocked.Read(ref _debitVideo));
        _aiguilleur.Inscrire(cx);
        cx.Demarrer();

        CancellationToken jeton = _arret.Token;
        lock (_verrou)
        {
            _taches.Add(Task.Run(() => PompeVideoAsync(cx, jeton)));
            _taches.Add(Task.Run(() => PompeNonFiableAsync(cx, jeton)));
            _taches.Add(Task.Run(() => PompeFiableAsync(voie, jeton)));
            _taches.Add(Task.Run(() => PompeEntreesAsync(voie, jeton)));
        }
    }

    private void SurVivante(Voie voie)
    {
        // Le chemin de sondes était provisoire : validé, on bascule sur l'adresse qui
        // a réellement répondu.
        if (voie.Candidats.Count > 0)
        {
            EndPoint? observee = voie.Connexion.DernierPointRecu;
            if (observee is not null)
            {
                // Only ways built with candidates, the direct way, switch to the address that
                // answered. Relay ways have an empty list and keep their server path.
                voie.Connexion.ChangerChemin(new CheminDirect(_prise, observee));
            }
        }

        Reevaluer();
    }

    private void SurMorte(Voie voie)
    {
        // Retour au chemin de sondes exploratoires pour retrouver une route éventuelle.
        if (voie.Candidats.Count > 0)
        {
            // The probes cover the announced candidates plus the address that last answered, which
            // may not be among them, for example a NAT-mapped port.
            var points = voie.Candidats.ToList();
            EndPoint? observee = voie.Connexion.DernierPointRecu;
            if (observee is not null && !points.Contains(observee))
            {
                points.Add(observee);
            }
            voie.Connexion.ChangerChemin(new CheminSondes(_prise, points));
        }

        // Le bout distant va repartir de zéro : les marques déjà retrouvées
        // ne valent plus rien.
        voie.Autorisee = false;
        voie.EntreesOuvertes = false;
        voie.EntreesLiberees = false;
        _marqueursRecus.TryRemove(voie.Connexion.Connexion, out _);

        Reevaluer();
    }

    /// <summary>Réévalue la route d'envoi et annonce son changement éventuel.</summary>
    private void Reevaluer()
    {
        RouteLiaison route;
        lock (_verrou)
        {
            route = RouteDe(Choisir());
            // Only a change is announced, and nothing after disposal.
            if (route == _routeAnnoncee || _dispose)
            {
                return;
            }

            _routeAnnoncee = route;
        }

        // Subscribers run outside the lock, so a handler that reads Route or sends cannot deadlock
        // on _verrou.
        Action<RouteLiaison>? abonnes = RouteChangee;
        abonnes?.Invoke(route);
    }

    /// <summary>Route envoyée à ce correspondant : la directe vivante, sinon la session, sinon le relais.</summary>
    private ConnexionTransport? Choisir()
    {
        // Une route exclue après une bande pleine l'est jusqu'à l'échéance.
        bool Exclue(ConnexionTransport cx) => ReferenceEquals(cx, _exclue) && Environment.TickCount64 < _exclueJusqua;
        if (_dispose)
        {
            return null;
        }

        // Priority order: direct, then session relay, then UDP relay; a route must be alive and
        // not excluded.
        ConnexionTransport? directe = _directe?.Connexion;
        if (directe is { EstVivante: true } && !Exclue(directe))
        {
            return directe;
        }

        ConnexionTransport? session = _session?.Connexion;
        if (session is { EstVivante: true } && !Exclue(session))
        {
            return session;
        }

        ConnexionTransport? relayee = _relayee?.Connexion;
        if (relayee is { EstVivante: true } && !Exclue(relayee))
        {
            return relayee;
        }

        return null;
    }

    /// <summary>
    /// No living route maps to the TCP fallback.
    /// </summary>
    private RouteLiaison RouteDe(ConnexionTransport? cx) =>
        cx is null ? RouteLiaison.RelaisTcp
        : ReferenceEquals(cx, _directe?.Connexion) ? RouteLiaison.DirectUdp
        : ReferenceEquals(cx, _session?.Connexion) ? RouteLiaison.RelaisUdpSession
        : RouteLiaison.RelaisUdp;

    /// <summary>
    /// Envoie une enveloppe sur la meilleure route vivante. En cas de bande pleine, une
    /// enveloppe tolérante aux pertes est abandonnée ; sinon la route est exclue un
    /// moment et l'envoi bascule.
    /// </summary>
    /// <param name="marqueur">
    /// Reçoit le numéro de connexion de la route que l'enveloppe va emprunter (0 sans
    /// route) et retourne l'enveloppe de commande à y annoncer, ou <c>null</c>.
    /// </param>
    /// <returns>
    /// Vrai si l'enveloppe a pris la route d'envoi actuelle (ou a été abandonnée sur une
    /// voie tolérante aux pertes) ; faux sans route ou après une bascule forcée par une
    /// bande pleine. Porte aussi la commande éventuelle que l'appelant doit livrer.
    /// </returns>
    public ResultatEnvoi Envoyer(ReadOnlySpan<byte> enveloppe, Func<uint, byte[]?> marqueur)
    {
        ArgumentNullException.ThrowIfNull(marqueur);
        VoieTransport voie = VoiePour(enveloppe, _role, _voieEntrees);
        lock (_verrouEnvoi)
        {
            ConnexionTransport? route;
            lock (_verrou)
            {
                route = Choisir();
            }

            byte[]? commande = null;
            // _routeEnvoi is only read and written under _verrouEnvoi, so two senders cannot both
            // produce a switch command.
            if (!ReferenceEquals(route, _routeEnvoi))
            {
                commande = Basculer(route, marqueur);
            }

            if (route is null)
            {
                return new ResultatEnvoi(false, commande);
            }

            if (route.Envoyer(enveloppe, voie))
            {
                if (voie == VoieTransport.Entrees)
                {
                    // Records that this route has an open input stream, so a later switch away
                    // from it sends the end marker first.
                    _entreesSansFin.Add(route);
                }
                return new ResultatEnvoi(true, commande);
            }

            // Video and loss-tolerant envelopes are simply dropped when the band is full. They
            // still count as sent, and no switch happens.
            if (voie is VoieTransport.Video or VoieTransport.NonFiable)
            {
                return new ResultatEnvoi(true, commande);
            }

            // Bande pleine sur une route réellement vivante : on l'exclut un moment
            // et on bascule.
            lock (_verrou)
            {
                _exclue = route;
                // TickCount64 is monotonic, so the exclusion deadline does not move with
                // wall-clock changes. Only one route can be excluded at a time; a new exclusion
                // replaces the previous one.
                _exclueJusqua = Environment.TickCount64 + (long)_options.DelaiExclusion.TotalMilliseconds;
            }
            // Clearing _routeEnvoi makes the next send choose again with the excluded route
            // skipped, and produce a command for the new route.
            byte[]? bascule = Basculer(null, marqueur);
            Reevaluer();
            // A command from the earlier switch, if any, takes precedence over the one from this
            // forced switch.
            return new ResultatEnvoi(false, commande ?? bascule);
        }
    }

    /// <summary>
    /// Vrai quand la route d'envoi actuelle est la voie directe vers un point local :
    /// seule condition où l'image peut partir en clair.
    /// </summary>
    public bool VideoClairePossible { get { lock (_verrou) return VideoClaireVers(Choisir()); } }

    private bool VideoClaireVers(ConnexionTransport? cible)
    {
        // Pair : la route d'envoi actuelle est la voie directe, vers un point local ;
        // ni le TCP de repli, ni une voie relayée par le serveur.
        return cible is not null
            && ReferenceEquals(cible, _directe?.Connexion)
            && cible.Chemin is CheminDirect direct
            && VideoEnClair.EstPointLocal(direct.Destination);
    }

    /// <summary>
    /// Envoi d'un photogramme video minimal sur le chemin direct en clair. Le résultat
    /// est vrai quand le datagramme est effectivement parti : faux si la route n'est pas
    /// la voie directe locale, auquel cas l'appelant retombe sur le chemin chiffre. La
    /// commande de bascule, eventuellement produite, est celle de <see cref="Envoyer"/>.
    /// </summary>
    public ResultatEnvoi EnvoyerVideoClaire(ReadOnlySpan<byte> image, Func<uint, byte[]?> marqueur)
    {
        ArgumentNullException.ThrowIfNull(marqueur);
        lock (_verrouEnvoi)
        {
            ConnexionTransport? route;
            bool possible;
            lock (_verrou)
            {
                route = Choisir();
                possible = VideoClaireVers(route);
            }

            byte[]? commande = null;
            if (!ReferenceEquals(route, _routeEnvoi))
            {
                commande = Basculer(route, marqueur);
            }
            if (!possible || route is null)
            {
                return new ResultatEnvoi(false, commande);
            }
            route.EnvoyerVideoClaire(image);
            return new ResultatEnvoi(true, commande);
        }
    }

    /// <summary>
    /// Mémorise la route d'envoi, ferme le couloir des entrées de l'ancienne route et
    /// obtient la commande de marque. Sur une bascule, la commande part sur l'ancienne
    /// route par la couche fiable ; sur la première route, elle est rendue à l'appelant.
    /// </summary>
    /// <returns>La commande que l'appelant doit livrer, ou <c>null</c>.</returns>
    private byte[]? Basculer(ConnexionTransport? cible, Func<uint, byte[]?> marqueur)
    {
        ConnexionTransport? precedente = _routeEnvoi;
        _routeEnvoi = cible;
        // Fermer le couloir des entrees de l'ancienne route : le stream fiable
        // se termine ainsi, sans conclure la connexion. Un message d'un seul
        // octet vaut fin.
        if (precedente is not null && _entreesSansFin.Remove(precedente))
        {
            // The end of the input stream is sent on the old route before the marker command. The
            // peer can then close that stream before another way opens its own.
            precedente.Envoyer(FinVoieEntrees, VoieTransport.Entrees);
        }
        // The marker callback gets 0 when there is no route left. Connection number 0 is refused
        // for session ways and ignored by SurMarqueur.
        byte[]? commande = marqueur(cible?.Connexion ?? 0);
        if (commande is null)
        {
            return null;
        }

        if (precedente is null)
        {
            // Première route : l'appelant livre la commande lui-même.
            return commande;
        }

        // The command goes on the previous route's reliable lane, so it arrives after the
        // envelopes already sent there. This is why the choice, switch and send share
        // _verrouEnvoi.
        precedente.Envoyer(commande, VoieTransport.Fiable);
        return null;
    }

    /// <summary>
    /// Débit partagé du flux d'images. Propagé à toutes les routes
    /// actives maintenant ; les futures reçoivent la valeur au démarrage.
    /// </summary>
    public void ReglerDebitVideo(long bitsParSeconde)
    {
        // The stored value is never negative; it is what later ways receive at start.
        Interlocked.Exchange(ref _debitVideo, Math.Max(0, bitsParSeconde));
        lock (_verrou)
        {
            _directe?.Connexion.ReglerDebitVideo(bitsParSeconde);
            _relayee?.Connexion.ReglerDebitVideo(bitsParSeconde);
            _session?.Connexion.ReglerDebitVideo(bitsParSeconde);
        }
    }

    /// <summary>Le correspondant a posé une marque sur cette connexion : ses enveloppes retenues peuvent être livrées.</summary>
    public void SurMarqueur(uint connexion)
    {
        // 0 means "no route" and is never recorded.
        if (connexion != 0)
        {
            _marqueursRecus[connexion] = true;
        }
    }

    private async Task PompeVideoAsync(ConnexionTransport cx, CancellationToken ct)
    {
        try
        {
            await foreach (MessageVideo image in cx.ReceptionVideo.ReadAllAsync(ct).ConfigureAwait(false))
            {
                Action<MessageVideo>? affichage = _livrerVideo;
                if (affichage is not null)
                {
                    // Un excepté d'un fil d'affichage ne doit pas tuer la pompe.
                    try { affichage(image); } catch (Exception) { }
                }
                else
                {
                    // Sans le canal d'affichage direct : la charge suit la livraison ordinaire.
                    Livrer(image.Charge);
                }
            }
        }
        catch (OperationCanceledException)
        {
        }
        catch (ChannelClosedException)
        {
        }
    }

    private async Task PompeNonFiableAsync(ConnexionTransport cx, CancellationToken ct)
    {
        try
        {
            await foreach (byte[] enveloppe in cx.ReceptionNonFiable.ReadAllAsync(ct).ConfigureAwait(false))
            {
                Livrer(enveloppe);
            }
        }
        catch (OperationCanceledException)
        {
        }
        catch (ChannelClosedException)
        {
        }
    }

    private async Task PompeFiableAsync(Voie voie, CancellationToken ct)
    {
        ConnexionTransport cx = voie.Connexion;
        var retenus = new Queue<byte[]>();
        long debutRetenue = 0;
        try
        {
            while (!ct.IsCancellationRequested)
            {
                while (cx.ReceptionFiable.TryRead(out byte[]? enveloppe))
                {
                    if (voie.Autorisee)
                    {
                        Livrer(enveloppe);
                        continue;
                    }

                    if (retenus.Count == 0)
                    {
                        // The delay counts from the first held envelope, not from the last one.
                        debutRetenue = Environment.TickCount64;
                    }

                    retenus.Enqueue(enveloppe);
                }

                // Relâchement quand la source distante a une marque, ou passé le délai/la borne même sans marque. Une fois la voie autorisée, les enveloppes suivantes sont livrées sans attente.
                if (!voie.Autorisee && (_marqueursRecus.ContainsKey(cx.Connexion) || (retenus.Count > 0 && (Environment.TickCount64 - debutRetenue >= (long)_options.DelaiMarqueur.TotalMilliseconds || retenus.Count >= _options.MaxRetenus))))
                {
                    // Stays true until SurMorte resets it. Later envelopes bypass the queue.
                    voie.Autorisee = true;
                    while (retenus.TryDequeue(out byte[]? enveloppe))
                    {
                        Livrer(enveloppe);
                    }
                }

                // Attente bornée d'une nouvelle enveloppe : on a consommé la précédente.
                using var attente = CancellationTokenSource.CreateLinkedTokenSource(ct);
                // Polls every 20 ms while envelopes are held or the way is not authorised.
                // SurMarqueur only sets a dictionary entry and never wakes this wait, so a marker
                // is seen only on the next pass.
                attente.CancelAfter(retenus.Count > 0 || !voie.Autorisee ? 20 : 250);
                try
                {
                    // False means the channel is complete, which ends this pump for good.
                    if (!await cx.ReceptionFiable.WaitToReadAsync(attente.Token).ConfigureAwait(false))
                    {
                        return;
                    }
                }
                catch (OperationCanceledException) when (!ct.IsCancellationRequested)
                {
                    // Attente expirée : on reboucle pour relâcher ce qui est en
                    // attente ou réexaminer la voie.
                }
            }
        }
        catch (OperationCanceledException)
        {
        }
    }

    /// <summary>
    /// Couloir des entrées : les messages sont livrés dans l'ordre ; ceux qui ne
    /// peuvent pas encore l'être sont retenus, puis livrés de force passé le délai
    /// ou la borne. Un message d'un seul octet marque la fin d'un flux.
    /// </summary>
    private async Task PompeEntreesAsync(Voie voie, CancellationToken ct)
    {
        ConnexionTransport cx = voie.Connexion;
        var retenus = new Queue<byte[]>();
        long debutRetenue = 0;
        try
        {
            while (!ct.IsCancellationRequested)
            {
                while (cx.ReceptionEntrees.TryRead(out byte[]? message))
                {
                    // Once anything is held, new messages queue behind it even if they could be
                    // delivered. Otherwise they would overtake the held ones.
                    if (retenus.Count > 0 || !TraiterEntree(voie, message, false))
                    {
                        if (retenus.Count == 0)
                        {
                            debutRetenue = Environment.TickCount64;
                        }
                        retenus.Enqueue(message);
                    }
                }

                bool force = retenus.Count > 0
                    && (Environment.TickCount64 - debutRetenue >= (long)_options.DelaiMarqueur.TotalMilliseconds
                        || retenus.Count >= _options.MaxRetenus);
                // The queue drains only from the head, and only while TraiterEntree accepts. The
                // first refusal stops it, so a later message never overtakes an earlier one. When
                // forced, every held message goes out in order.
                while (retenus.TryPeek(out byte[]? message) && TraiterEntree(voie, message, force))
                {
                    retenus.Dequeue();
                }

                // Attente brève tant que des messages sont retenus.
                using var attente = CancellationTokenSource.CreateLinkedTokenSource(ct);
                // Same polling as the reliable pump, but tighter while messages are held, because
                // the release here depends on other ways closing their stream.
                attente.CancelAfter(retenus.Count > 0 ? 5 : 250);
                try
                {
                    if (!await cx.ReceptionEntrees.WaitToReadAsync(attente.Token).ConfigureAwait(false))
                    {
                        return;
                    }
                }
                catch (OperationCanceledException) when (!ct.IsCancellationRequested)
                {
                }
            }
        }
        catch (OperationCanceledException)
        {
        }
    }

    /// <summary>
    /// Livre un message du couloir des entrées quand l'ordre le permet : un nouveau
    /// flux ne s'ouvre que lorsque la voie est confirmée par une marque et qu'aucune
    /// autre voie vivante ne porte encore le sien, ou quand le délai l'impose.
    /// </summary>
    private bool TraiterEntree(Voie voie, byte[] message, bool forcer)
    {
        // A message of the end-marker length is never delivered. It only closes the stream on this
        // way, so the next message must be confirmed again.
        if (message.Length == DatagrammeTransport.LongueurFinVoieEntrees)
        {
            // Marque de fin de flux : état remis à zéro pour le flux suivant,
            // rien a livrer.
            voie.EntreesOuvertes = false;
            voie.EntreesLiberees = false;
            return true;
        }

        if (!voie.EntreesLiberees)
        {
            // A marker counts as confirmation even before the reliable pump has set Autorisee.
            bool confirmee = voie.Autorisee || _marqueursRecus.ContainsKey(voie.Connexion.Connexion);
            // Tant qu'une autre route porte le flux, un passage isole car en
            // retard n'ouvre pas une nouvelle voie derrière lui : le passage
            // reste en attente jusqu'à la fin de l'autre flux ou au délai.
            if (!forcer && (!confirmee || AutresEntreesOuvertes(voie)))
            {
                return false;
            }

            // Once released, the rest of this stream is delivered without further checks until its
            // end marker or the way dies.
            voie.EntreesLiberees = true;
        }

        voie.EntreesOuvertes = true;
        Livrer(message);
        return true;
    }

    private bool AutresEntreesOuvertes(Voie voie)
    {
        lock (_verrou)
        {
            // The three ways are read together under _verrou, so a way being replaced is not seen
            // half-changed.
            foreach (Voie? chemin in new Voie?[] { _directe, _relayee, _session })
            {
                if (chemin is not null && !ReferenceEquals(chemin, voie) && chemin.EntreesOuvertes && chemin.Connexion.EstVivante)
                {
                    return true;
                }
            }
        }

        return false;
    }

    private void Livrer(byte[] enveloppe)
    {
        try
        {
            _livrer(enveloppe);
        }
        catch (Exception)
        {
            // Une exception du destinataire ne doit pas arrêter la pompe.
        }
    }

    /// <summary>Tri des datagrammes arrivés sur la prise du relais : écho, données ou état.</summary>
    private void SurDatagrammeServeur(byte[] datagramme, EndPoint origine)
    {
        // Anything not from the UDP server is treated as possibly from the session server, which
        // checks its own origin.
        if (ServeurUdp is null || !MemePoint(origine, ServeurUdp))
        {
            SurDatagrammeRelaisSession(datagramme, origine);
            return;
        }

        if (DatagrammesServeur.TryLireReponseEcho(datagramme, out ReadOnlySpan<byte> jeton, out IPEndPoint observee))
        {
            // Same eight-byte key as the request. Replies with no waiter are dropped.
            if (_echos.TryGetValue(BitConverter.ToUInt64(jeton), out TaskCompletionSource<IPEndPoint>? attente))
            {
                attente.TrySetResult(observee);
            }
            return;
        }

        if (DatagrammesServeur.TryLireDonnees(datagramme, out ReadOnlySpan<byte> charge))
        {
            // Le serveur est un intermédiaire aveugle : la charge passe par les
            // mêmes gardes que les datagrammes directs.
            _aiguilleur.Aiguiller(charge, origine);
            return;
        }

        if (DatagrammesServeur.TryLireAccuseInscription(datagramme, out EtatInscription etat) && etat == EtatInscription.Refuse)
        {
            Voie? voie;
            lock (_verrou)
            {
                voie = _relayee;
                // The way is detached under the lock and disposed outside it, so the dispose does
                // not run while holding _verrou.
                _relayee = null;
            }

            if (voie is not null)
            {
                _aiguilleur.Desinscrire(voie.Connexion);
                // The dispose is not awaited because this runs on the datagram callback.
                _ = voie.Connexion.DisposeAsync().AsTask();
                Reevaluer();
                RelaisExpire?.Invoke();
            }
        }
    }

    /// <summary>Datagrammes venus du serveur de session : données, sinon son accusé d'inscription.</summary>
    private void SurDatagrammeRelaisSession(byte[] datagramme, EndPoint origine)
    {
        Voie? voie;
        lock (_verrou)
        {
            voie = _session;
        }

        EndPoint? serveur = voie?.Serveur;
        if (voie is null || serveur is null || !MemePoint(origine, serveur))
        {
            return;
        }

        if (DatagrammesServeur.TryLireDonnees(datagramme, out ReadOnlySpan<byte> charge))
        {
            _aiguilleur.Aiguiller(charge, origine);
            return;
        }

        if (DatagrammesServeur.TryLireAccuseInscription(datagramme, out EtatInscription etat) && etat == EtatInscription.Refuse)
        {
            lock (_verrou)
            {
                // The session may have been replaced or cleared since it was read; only the same
                // way is torn down.
                if (!ReferenceEquals(_session, voie))
                {
                    return;
                }

                _session = null;
            }

            _aiguilleur.Desinscrire(voie.Connexion);
            _ = voie.Connexion.DisposeAsync().AsTask();
            Reevaluer();
            RelaisSessionExpire?.Invoke();
        }
    }

    private static bool MemePoint(EndPoint origine, EndPoint serveur)
    {
        if (origine is IPEndPoint oi && serveur is IPEndPoint si)
        {
            // Mapped addresses are reduced so that a server given in IPv4 still matches a source
            // reported in IPv6 form.
            IPAddress a = oi.Address.IsIPv4MappedToIPv6 ? oi.Address.MapToIPv4() : oi.Address;
            IPAddress b = si.Address.IsIPv4MappedToIPv6 ? si.Address.MapToIPv4() : si.Address;
            return oi.Port == si.Port && a.Equals(b);
        }

        // Non-IP endpoints fall back to their own equality.
        return origine.Equals(serveur);
    }

    private bool EstCourante(Voie voie)
    {
        lock (_verrou)
        {
            // Only relay ways count; the direct way has no inscription loop.
            return ReferenceEquals(_relayee, voie) || ReferenceEquals(_session, voie);
        }
    }

    /// <summary>
    /// Inscription périodique de cette voie auprès de son serveur de relais, tant
    /// qu'elle reste courante.
    /// </summary>
    private async Task BoucleInscriptionAsync(Voie voie, EndPoint serveur, CancellationToken ct)
    {
        // Jeton is always set when a relay or session way is created, before this loop starts.
        byte[] inscription = DatagrammesServeur.EncoderInscription(voie.Jeton!);
        try
        {
            // Rafale initiale rapprochée : un premier datagramme perdu ne retarde
            // pas l'inscription jusqu'à l'intervalle ordinaire.
            foreach (int delai in new[] { 0, 300, 700, 1500 })
            {
                await Task.Delay(delai, ct).ConfigureAwait(false);
                if (!EstCourante(voie))
                {
                    return;
                }

                _prise.Envoyer(inscription, serveur);
            }

            while (!ct.IsCancellationRequested)
            {
                await Task.Delay(_options.IntervalleInscription, ct).ConfigureAwait(false);
                if (!EstCourante(voie))
                {
                    return;
                }

                _prise.Envoyer(inscription, serveur);
            }
        }
        catch (OperationCanceledException)
        {
        }
    }

    public async ValueTask DisposeAsync()
    {
        Task[] taches;
        Voie? directe, relayee, session;
        lock (_verrou)
        {
            // A second call returns at once.
            if (_dispose)
            {
                return;
            }

            _dispose = true;
            directe = _directe;
            relayee = _relayee;
            session = _session;
            taches = _taches.ToArray();
        }

        // Cancelling first stops the pumps and inscription loops before their ways are disposed.
        _arret.Cancel();
        foreach (Voie? voie in new[] { directe, relayee, session })
        {
            if (voie is not null)
            {
                try
                {
                    await voie.Connexion.DisposeAsync().ConfigureAwait(false);
                }
                catch (Exception)
                {
                    // Erreur de fermeture d'une voie, ignorée.
                }
            }
        }
        // The dispatcher goes before the socket it reads from.
        await _aiguilleur.DisposeAsync().ConfigureAwait(false);
        _prise.Dispose();

        try
        {
            // Background tasks get at most two seconds. Slower ones are abandoned, not awaited.
            await Task.WhenAll(taches).WaitAsync(TimeSpan.FromSeconds(2)).ConfigureAwait(false);
        }
        catch (Exception)
        {
            // Tâches de fond arrêtées ou trop lentes, ignorées.
        }

        // Disposed last, after the tasks that use its token have stopped or been abandoned.
        _arret.Dispose();
    }
}
