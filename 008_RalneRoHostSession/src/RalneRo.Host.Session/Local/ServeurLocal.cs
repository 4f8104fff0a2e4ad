/*
 * Accepts TCP connections while enabled and drops any whose source fails the check against the
 * host's own networks. The rest get a small HTTP surface: the machine identity, one-shot viewer
 * tokens, and a WebSocket upgrade for controllers. Definir starts or stops the accept loop, which
 * retries binding every 30 s and caps open connections. Each admitted controller is stored by
 * viewer id. Its binary messages, plus a fixed set of text control messages stamped with its own
 * viewer id, go to the agent registered by AttacherAgent; EnvoyerBinaire, EnvoyerTexte and
 * Diffuser carry traffic back. _verrou guards the agent reference, the listener and the active
 * flag; the token and controller maps are concurrent dictionaries.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using RalneRo.Protocol.Control;
using RalneRo.Protocol.Decouverte;
using Microsoft.Extensions.Logging;

namespace RalneRo.Host.Session.Local;

/// <summary>
/// Serveur TCP du mode « connexion par adresse IP » (port 26997) : un agent
/// l'héberge quand il est en écoute, et les contrôleurs du poste s'y
/// connectent directement au lieu de passer par le serveur distant. Même
/// protocole que le serveur public, sauf le chemin de l'URL WebSocket :
/// <c>ws://&lt;ip&gt;:26997/ws/machines/&lt;machineId&gt;/viewer?token=&lt;jeton&gt;</c>.
/// </summary>
/// <remarks>
/// Un seul agent à la fois ; au-delà de
/// <see cref="ConnexionsMax"/> connexions, les nouvelles sont coupées
/// immédiatement.
/// </remarks>
public sealed class ServeurLocal : IDisposable
{
    /// <summary>Durée de vie d'un jeton viewer.</summary>
    private static readonly TimeSpan DureeJeton = TimeSpan.FromSeconds(30);

    /// <summary>Temps maximal alloué à la lecture des en-têtes d'une connexion.</summary>
    private static readonly TimeSpan DelaiRequete = TimeSpan.FromSeconds(10);

    /// <summary>Nombre maximal de contrôleurs connectés simultanément.</summary>
    public const int ControleursMax = 8;

    /// <summary>Nombre maximal de connexions tenues ouvertes (WebSocket et requêtes en vol).</summary>
    public const int ConnexionsMax = 32;

    /// <summary>
    /// Offres E2E (lancements de session) admises par minute et par IP du
    /// contrôleur : au-delà, l'offre est refusée.
    /// </summary>
    public const int OffresParMinuteParAdresse = 10;

    /// <summary>
    /// Byte cap handed to RequeteHttp.LireAsync for the request head. MessageMax is 32 MiB (32 ×
    /// 1024 × 1024); a reassembled WebSocket message above it closes the controller with
    /// MessageTooBig.
    /// </summary>
    private const int EnTeteHttpMax = 8192;
    private const int MessageMax = 33554432;

    /// <summary>
    /// Called on every request, so the machine id and name always reflect the state at that moment.
    /// </summary>
    private readonly Func<PosteLocalInfo> _identite;
    private readonly ILogger _logger;
    private readonly IPEndPoint _ecoute;
    private readonly Lock _verrou = new();
    private readonly ConcurrentDictionary<string, ControleurLocal> _controleurs = new(StringComparer.Ordinal);
    /// <summary>
    /// One-shot viewer tokens mapped to their UTC expiry. An entry is removed when a WebSocket
    /// presents it, or by PurgerJetons when a new token is issued.
    /// </summary>
    private readonly ConcurrentDictionary<string, DateTime> _jetons = new(StringComparer.Ordinal);

    /// <summary>Horodatages des offres admises, par IP du contrôleur.</summary>
    private readonly ConcurrentDictionary<IPAddress, Queue<long>> _offres = new();

    /// <summary>
    /// Set by Ouvrir once binding succeeds and cleared by Arreter; it stays null while binding is
    /// being retried, even if _actif is true.
    /// </summary>
    private TcpListener? _ecouteur;
    private CancellationTokenSource? _arret;
    private IAgentLocal? _agent;
    /// <summary>
    /// Counts every accepted client: WebSocket controllers and requests in flight alike.
    /// </summary>
    private int _connexions;
    private bool _actif;
    /// <summary>
    /// Limits bind failures to one warning per run of failures; reset after a successful bind.
    /// </summary>
    private bool _echecJournalise;
    private bool _disposed;

    /// <summary>Adresses du poste (adresse et longueur de préfixe), relevées à l'acceptation de chaque connexion.</summary>
    /// <remarks>
    /// Re-lues au plus toutes les 30 s : <c>NetworkInterface.GetAllNetworkInterfaces</c>
    /// allouerait sinon à chaque connexion, le tout avant l'authentification.
    /// </remarks>
    private (IPAddress Adresse, int Prefixe)[] _reseaux = Array.Empty<(IPAddress, int)>();

    /// <summary>
    /// MinValue makes the first call to ReseauxLocaux read the interfaces.
    /// </summary>
    private DateTime _reseauxLusUtc = DateTime.MinValue;

    public ServeurLocal(Func<PosteLocalInfo> identite, ILogger logger, IPEndPoint? ecoute = null)
    {
        _identite = identite ?? throw new ArgumentNullException(nameof(identite));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        // The default is IPv6Any on AccesLocal.Port; Ouvrir turns on DualMode so IPv4 clients are
        // accepted on the same socket.
        _ecoute = ecoute ?? new IPEndPoint(IPAddress.IPv6Any, AccesLocal.Port);
    }

    /// <summary>Port effectivement lié ; 0 tant que le serveur n'a pas réussi à s'exposer.</summary>
    public int PortLie { get; private set; }

    /// <summary>Vrai tant que le serveur est actif et son port est bien lié.</summary>
    public bool Actif
    {
        get
        {
            using (_verrou.EnterScope())
            {
                return _actif && _ecouteur != null;
            }
        }
    }

    /// <summary>Nombre de contrôleurs connectés par adresse IP sur ce poste.</summary>
    public int NombreControleurs => _controleurs.Count;

    /// <summary>Active ou désactive l'exposition (paramètres de l'hôte) ; l'écoute démarre et s'arrête tout de suite.</summary>
    public void Definir(bool actif)
    {
        // Assigned only in the enabling branch, inside the lock, before the loop task captures it.
        CancellationToken ct;
        ControleurLocal[] partants = Array.Empty<ControleurLocal>();
        using (_verrou.EnterScope())
        {
            // Calling again with the current state does nothing, and nothing restarts after
            // Dispose.
            if (_disposed || actif == _actif)
            {
                return;
            }

            _actif = actif;
            if (actif)
            {
                // Each activation gets a fresh token source, so a loop cancelled by an earlier
                // Arreter never sees the new token.
                _arret = new CancellationTokenSource();
                ct = _arret.Token;
                // Binding happens on the loop task, so PortLie stays 0 and Actif stays false until
                // Ouvrir succeeds.
                _ = Task.Run(() => BoucleAccepterAsync(ct));
                return;
            }

            Arreter();
            // Controllers are snapshotted under the lock and closed after it is released; the
            // close calls are started without being awaited.
            partants = _controleurs.Values.ToArray();
            _logger.LogInformation("Connexion par adresse IP : désactivée, port TCP {Port} fermé.", _ecoute.Port);
        }

        foreach (ControleurLocal controleur in partants)
        {
            // Each closed socket ends that controller's receive loop; the finally in
            // ServirControleurAsync then removes it and tells the agent.
            controleur.FermerAsync(WebSocketCloseStatus.EndpointUnavailable, "Connexion par adresse IP désactivée sur ce poste");
        }
    }

    public void Dispose()
    {
        ControleurLocal[] partants;
        using (_verrou.EnterScope())
        {
            if (_disposed)
            {
                return;
            }

            _disposed = true;
            _actif = false;
            // Same teardown as disabling. The reason sent to controllers differs, and _disposed
            // blocks any later Definir.
            Arreter();
            partants = _controleurs.Values.ToArray();
        }

        foreach (ControleurLocal controleur in partants)
        {
            controleur.FermerAsync(WebSocketCloseStatus.EndpointUnavailable, "Agent arrêté");
        }
    }

    /// <summary>
    /// Must run under _verrou. Cancelling ends the accept loop or its 30 s wait; stopping the
    /// listener makes a pending accept throw. Connection tasks share the same token, so requests in
    /// flight are cancelled too.
    /// </summary>
    private void Arreter()
    {
        _arret?.Cancel();
        _arret?.Dispose();
        _arret = null;
        _ecouteur?.Stop();
        _ecouteur = null;
        PortLie = 0;
    }

    /// <summary>L'agent local a démarré : les contrôleurs connectés le voient en ligne.</summary>
    internal void AttacherAgent(IAgentLocal agent)
    {
        using (_verrou.EnterScope())
        {
            // Any previously attached agent is replaced without being told.
            _agent = agent;
        }

        // The broadcast runs outside the lock and reaches every controller connected at that
        // moment.
        Diffuser(Utf8(ControlJson.Serialize(new AgentJoinedMessage())));
    }

    /// <summary>L'agent s'est arrêté : les contrôleurs connectés sont prévenus.</summary>
    internal void DetacherAgent(IAgentLocal agent)
    {
        using (_verrou.EnterScope())
        {
            // Only the currently attached agent can detach. A stale agent stopping after a newer
            // one attached leaves the newer one in place, and no AgentLeft is broadcast.
            if (!ReferenceEquals(_agent, agent))
            {
                return;
            }

            _agent = null;
        }

        Diffuser(Utf8(ControlJson.Serialize(new AgentLeftMessage())));
    }

    /// <summary>Vrai pour les viewers connectés par adresse IP (préfixe <c>lan-</c>).</summary>
    internal static bool EstLocal(string viewerId)
        => viewerId?.StartsWith("lan-", StringComparison.Ordinal) == true;

    internal void EnvoyerBinaire(string viewerId, byte[] enveloppe, bool? imageCle, bool audio, bool fiable, bool datagramme)
    {
        // An unknown viewer id, such as a controller that has already left, drops the message
        // silently.
        if (_controleurs.TryGetValue(viewerId, out ControleurLocal? controleur))
        {
            controleur.EnvoyerBinaire(enveloppe, imageCle, audio, fiable, datagramme);
        }
    }

    internal void EnvoyerTexte(string viewerId, byte[] utf8)
    {
        if (_controleurs.TryGetValue(viewerId, out ControleurLocal? controleur))
        {
            controleur.EnvoyerTexte(utf8);
        }
    }

    internal void Diffuser(byte[] utf8)
    {
        // Enumerating a ConcurrentDictionary tolerates controllers joining or leaving during the
        // broadcast; those may or may not receive it.
        foreach (ControleurLocal controleur in _controleurs.Values)
        {
            controleur.EnvoyerTexte(utf8);
        }
    }

    private async Task BoucleAccepterAsync(CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            // Outer loop: bind, or wait 30 s and try again until cancelled.
            TcpListener? ecouteur = Ouvrir(ct);
            if (ecouteur == null)
            {
                // Port indisponible : on réessaie plus tard, journalisation déjà faite.
                try
                {
                    await Task.Delay(TimeSpan.FromSeconds(30), ct).ConfigureAwait(false);
                }
                catch (OperationCanceledException)
                {
                    break;
                }

                continue;
            }

            while (!ct.IsCancellationRequested)
            {
                TcpClient client;
                try
                {
                    // Stopping the listener in Arreter surfaces here as ObjectDisposedException,
                    // and cancellation as OperationCanceledException; both end the loop.
                    client = await ecouteur.AcceptTcpClientAsync(ct).ConfigureAwait(false);
                }
                catch (Exception ex) when (ex is OperationCanceledException or ObjectDisposedException)
                {
                    return;
                }
                catch (SocketException ex)
                {
                    // An error on a single accept does not stop the server; the loop goes on to
                    // the next client.
                    _logger.LogDebug("Connexion par adresse IP : acceptation en échec ({Erreur}).", ex.SocketErrorCode);
                    continue;
                }

                // Increment first, then check. With 32 connections open, the 33rd takes the count
                // to 33 > 32, so it is undone and the client is closed at once. Long-lived
                // controller sockets use these slots too.
                if (Interlocked.Increment(ref _connexions) > ConnexionsMax)
                {
                    Interlocked.Decrement(ref _connexions);
                    client.Dispose();
                    continue;
                }

                // Each connection runs on its own task; the finally always frees its slot and
                // disposes the client.
                _ = Task.Run(async () =>
                {
                    try
                    {
                        await TraiterAsync(client, ct).ConfigureAwait(false);
                    }
                    catch (Exception ex) when (ex is IOException or SocketException or WebSocketException or ObjectDisposedException or OperationCanceledException)
                    {
                        // Bruit normal : une connexion coupée en cours de requête.
                    }
                    catch (Exception ex)
                    {
                        _logger.LogWarning(ex, "Connexion par adresse IP : requête en échec.");
                    }
                    finally
                    {
                        Interlocked.Decrement(ref _connexions);
                        client.Dispose();
                    }
                });
            }
        }
    }

    private TcpListener? Ouvrir(CancellationToken ct)
    {
        TcpListener ecouteur = new(_ecoute);
        try
        {
            if (_ecoute.AddressFamily == AddressFamily.InterNetworkV6)
            {
                // With DualMode on, IPv4 clients arrive as IPv4-mapped IPv6 addresses, which
                // TraiterAsync converts back.
                ecouteur.Server.DualMode = true;
            }

            ecouteur.Start();
            lock (_verrou)
            {
                // If Arreter ran between Start and here, this listener was never stored and could
                // not be stopped by it, so it is stopped here instead.
                if (ct.IsCancellationRequested)
                {
                    ecouteur.Stop();
                    return null;
                }

                _ecouteur = ecouteur;
                // Read from the bound endpoint, so a configured port of 0 reports the port the
                // system actually assigned.
                PortLie = ((IPEndPoint)ecouteur.LocalEndpoint).Port;
            }

            _echecJournalise = false;
            _logger.LogInformation("Connexion par adresse IP : à l'écoute sur le port TCP {Port}.", PortLie);
            return ecouteur;
        }
        catch (SocketException ex)
        {
            // Releases the socket before the caller waits 30 s and retries with a new listener.
            ecouteur.Stop();
            if (!_echecJournalise)
            {
                _logger.LogWarning("Connexion par adresse IP : port TCP {Port} indisponible ({Erreur}) ; nouvel essai toutes les 30 s.", _ecoute.Port, ex.SocketErrorCode);
                _echecJournalise = true;
            }

            return null;
        }
    }

    /// <summary>Une connexion entrante : chemins <c>/api/poste</c>, <c>/api/machines/...</c> et <c>/ws/machines/...</c>.</summary>
    private async Task TraiterAsync(TcpClient client, CancellationToken ct)
    {
        IPEndPoint? pair = client.Client.RemoteEndPoint as IPEndPoint;
        if (pair == null)
        {
            return;
        }

        // "::ffff:192.168.2.10" passerait pour une adresse IPv6 :
        // c'est la forme double pile de toute source IPv4.
        IPAddress source = pair.Address.IsIPv4MappedToIPv6 ? pair.Address.MapToIPv4() : pair.Address;
        // The source is checked before any byte is read; a refused connection is closed with no
        // reply when the caller disposes the client.
        if (!DecouverteLocale.SourceAdmise(source, ReseauxLocaux()))
        {
            return;
        }

        client.NoDelay = true;
        NetworkStream flux = client.GetStream();
        RequeteHttp? requete;
        // The request head must arrive within 10 s, or earlier if the server stops. A null result
        // ends the connection without a reply.
        using (CancellationTokenSource delai = CancellationTokenSource.CreateLinkedTokenSource(ct))
        {
            delai.CancelAfter(DelaiRequete);
            requete = await RequeteHttp.LireAsync(flux, EnTeteHttpMax, delai.Token).ConfigureAwait(false);
        }

        if (requete == null)
        {
            return;
        }

        PosteLocalInfo poste = _identite();
        // Empty segments are dropped, so "/api/machines/abc/token-viewer/" still gives four
        // segments; "/api/poste" is matched on the exact path instead.
        string[] segments = requete.Chemin.Split('/', StringSplitOptions.RemoveEmptyEntries);

        if (requete.Methode == "GET" && requete.Chemin == "/api/poste")
        {
            await RepondreAsync(flux, 200, JsonSerializer.Serialize(poste), ct).ConfigureAwait(false);
            return;
        }

        if (requete.Methode == "GET" && segments is ["api", "machines", var idToken, "token-viewer"])
        {
            if (idToken != poste.MachineId)
            {
                await RepondreAsync(flux, 404, "{\"erreur\":\"Machine inconnue\"}", ct).ConfigureAwait(false);
                return;
            }

            // 16 random bytes give a 32-character lowercase hex token.
            string jeton = Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(16));
            // Expired tokens are only purged here, when a new one is issued, which keeps the map
            // from growing with stale entries.
            PurgerJetons();
            _jetons[jeton] = DateTime.UtcNow + DureeJeton;
            await RepondreAsync(flux, 200, JsonSerializer.Serialize(new { jeton }), ct).ConfigureAwait(false);
            return;
        }

        // A plain GET without an upgrade falls through to the 404 below.
        if (requete.Methode == "GET" && segments is ["ws", "machines", var idWs, "viewer"] && requete.EstWebSocket)
        {
            if (idWs != poste.MachineId)
            {
                await RepondreAsync(flux, 404, "{\"erreur\":\"Machine inconnue\"}", ct).ConfigureAwait(false);
                return;
            }

            await ServirControleurAsync(flux, requete, source, poste, ct).ConfigureAwait(false);
            return;
        }

        await RepondreAsync(flux, 404, "{\"erreur\":\"Introuvable\"}", ct).ConfigureAwait(false);
    }

    private async Task ServirControleurAsync(
        NetworkStream flux,
        RequeteHttp requete,
        IPAddress source,
        PosteLocalInfo poste,
        CancellationToken ct)
    {
        // The upgrade completes before the token is checked, so a refusal reaches the controller
        // as a close status and reason rather than an HTTP error.
        string reponse = "HTTP/1.1 101 Switching Protocols\r\n"
            + "Upgrade: websocket\r\nConnection: Upgrade\r\n"
            + "Sec-WebSocket-Accept: " + RequeteHttp.CleAcceptation(requete.CleWebSocket!) + "\r\n\r\n";
        await flux.WriteAsync(Encoding.ASCII.GetBytes(reponse), ct).ConfigureAwait(false);

        WebSocket socket = WebSocket.CreateFromStream(flux, new WebSocketCreationOptions
        {
            IsServer = true,
            // Détecte un contrôleur disparu sans fermeture propre (sommeil, câble débranché).
            KeepAliveInterval = TimeSpan.FromSeconds(15),
        });

        // TryRemove consumes the token even when it has expired or the controller cap refuses it,
        // so each token works at most once. A token issued at t and presented at t+31 s is removed
        // and rejected.
        bool jetonValide = requete.Parametre("token") is { } jeton
            && _jetons.TryRemove(jeton, out DateTime expire)
            && expire > DateTime.UtcNow;
        // With 8 controllers present, the ninth is refused.
        if (!jetonValide || _controleurs.Count >= ControleursMax)
        {
            using CancellationTokenSource delai = new(TimeSpan.FromSeconds(2));
            try
            {
                // The close frame gets 2 s; if it fails or times out, the socket is aborted before
                // disposal.
                await socket.CloseOutputAsync(
                    WebSocketCloseStatus.PolicyViolation,
                    jetonValide ? "Trop de contrôleurs connectés" : "Jeton viewer invalide, expiré ou déjà utilisé",
                    delai.Token).ConfigureAwait(false);
            }
            catch (Exception ex) when (ex is WebSocketException or OperationCanceledException or IOException)
            {
                socket.Abort();
            }

            socket.Dispose();
            return;
        }

        ControleurLocal controleur = new(socket, source, DemanderImageCle);
        // Registered before HelloOk is sent, so traffic addressed by viewer id can already reach
        // it.
        _controleurs[controleur.ViewerId] = controleur;
        _logger.LogInformation(
            "Connexion par adresse IP : contrôleur {Viewer} connecté depuis {Adresse}.",
            controleur.ViewerId,
            source);
        IAgentLocal? agent;
        using (_verrou.EnterScope())
        {
            agent = _agent;
        }

        agent?.ControleursChanges();
        // Online reports whether an agent was attached at this instant; later changes arrive as
        // AgentJoined or AgentLeft broadcasts.
        controleur.EnvoyerTexte(Utf8(ControlJson.Serialize(new HelloOkMessage
        {
            MachineId = poste.MachineId,
            Name = poste.Nom,
            ViewerId = controleur.ViewerId,
            Online = agent != null,
        })));

        using CancellationTokenSource fin = CancellationTokenSource.CreateLinkedTokenSource(ct, controleur.Fin);
        try
        {
            await BoucleReceptionAsync(controleur, fin.Token).ConfigureAwait(false);
        }
        finally
        {
            // Runs on every exit, exceptions included: unregister, tell the agent the viewer left,
            // signal the change, then dispose.
            _controleurs.TryRemove(controleur.ViewerId, out _);
            VersAgent(WebSocketMessageType.Text, Utf8(ControlJson.Serialize(new ViewerLeftMessage { ViewerId = controleur.ViewerId })));
            using (_verrou.EnterScope())
            {
                agent = _agent;
            }

            agent?.ControleursChanges();
            _logger.LogInformation(
                "Connexion par adresse IP : contrôleur {Viewer} ({Adresse}) parti.",
                controleur.ViewerId,
                source);
            await controleur.DisposeAsync().ConfigureAwait(false);
        }
    }

    private async Task BoucleReceptionAsync(ControleurLocal controleur, CancellationToken ct)
    {
        // 64 KiB receive chunk; a message spanning several frames is rebuilt in the assembler.
        byte[] tampon = new byte[64 * 1024];
        using MemoryStream assembleur = new();
        while (!ct.IsCancellationRequested && controleur.Socket.State == WebSocketState.Open)
        {
            // The assembler is reset for each message so its buffer can be reused.
            assembleur.SetLength(0);
            WebSocketReceiveResult recu;
            do
            {
                recu = await controleur.Socket.ReceiveAsync(tampon, ct).ConfigureAwait(false);
                if (recu.MessageType == WebSocketMessageType.Close)
                {
                    return;
                }

                assembleur.Write(tampon, 0, recu.Count);
                // Checked after every fragment: 512 full chunks make exactly 32 MiB and pass,
                // while one more byte closes the connection.
                if (assembleur.Length > MessageMax)
                {
                    await controleur.FermerAsync(WebSocketCloseStatus.MessageTooBig, "Message trop grand").ConfigureAwait(false);
                    return;
                }
            }
            while (!recu.EndOfMessage);

            byte[] contenu = assembleur.ToArray();
            if (recu.MessageType == WebSocketMessageType.Binary)
            {
                // Empty binary messages are dropped.
                if (contenu.Length != 0)
                {
                    VersAgent(WebSocketMessageType.Binary, contenu);
                }

                continue;
            }

            // Texte : relayé à l'agent avec le viewerId imposé, pour les seuls
            // messages admis depuis un contrôleur.
            if (!ControlJson.TryParse(Encoding.UTF8.GetString(contenu), out ControlMessage? message))
            {
                continue;
            }

            // Only these five types are relayed, and each has its ViewerId overwritten with this
            // controller's own, so it cannot speak for another viewer. Offers must also pass the
            // per-address rate limit, and any other parsed type is dropped.
            ControlMessage? relaye = message switch
            {
                E2EOfferMessage offre when OffreAdmise(controleur.Adresse) => offre with { ViewerId = controleur.ViewerId },
                E2EConfirmMessage confirme => confirme with { ViewerId = controleur.ViewerId },
                RequestKeyframeMessage demande => demande with { ViewerId = controleur.ViewerId },
                DecodeursMessage decodeurs => decodeurs with { ViewerId = controleur.ViewerId },
                CandidatsMessage candidats => candidats with { ViewerId = controleur.ViewerId },
                _ => null,
            };
            // An offer can only yield null here by failing OffreAdmise, so this branch means
            // rate-limited.
            if (relaye is null && message is E2EOfferMessage)
            {
                // Offre refusée par le plafond : le contrôleur en est prévenu.
                _logger.LogWarning("Connexion par adresse IP : offre E2E refusée (trop d'essais) depuis {Adresse}.", controleur.Adresse);
                controleur.EnvoyerTexte(Utf8(ControlJson.Serialize(new ErrorMessage
                {
                    Code = "rate-limited",
                    Message = "Trop de tentatives de mot de passe, réessayez dans une minute",
                })));
                continue;
            }

            // Without an agent, only offers and confirmations get an explicit error; the other
            // relayed types are dropped silently.
            if (relaye != null && !VersAgent(WebSocketMessageType.Text, Utf8(ControlJson.Serialize(relaye))) && message is E2EOfferMessage or E2EConfirmMessage)
            {
                controleur.EnvoyerTexte(Utf8(ControlJson.Serialize(new ErrorMessage
                {
                    Code = "no-agent",
                    Message = "Aucun agent connecté sur cette machine",
                })));
            }
        }
    }

    /// <summary>
    /// Relaie un message à l'agent local s'il est connecté. Le retour dit
    /// s'il y avait un agent : un E2E sans agent reçoit une erreur explicite.
    /// </summary>
    private bool VersAgent(WebSocketMessageType type, byte[] contenu)
    {
        IAgentLocal? agent;
        using (_verrou.EnterScope())
        {
            // The agent is read under the lock but called outside it.
            agent = _agent;
        }

        if (agent != null)
        {
            agent.RecevoirDuControleur(type, contenu);
        }

        return agent != null;
    }

    /// <summary>Le décodeur d'un contrôleur s'est désynchronisé : l'image suivante sera une image clé.</summary>
    private void DemanderImageCle(ControleurLocal controleur)
    {
        VersAgent(WebSocketMessageType.Text, Utf8(ControlJson.Serialize(new RequestKeyframeMessage { ViewerId = controleur.ViewerId })));
    }

    /// <summary>
    /// Vrai si l'offre E2E est sous le plafond de cette adresse ; à la limite
    /// exacte, les offres sont refusées jusqu'à ce que les plus anciennes
    /// aient plus d'une minute.
    /// </summary>
    private bool OffreAdmise(IPAddress adresse)
    {
        // One queue per IP, kept for the server's lifetime; the queue itself serves as the lock.
        Queue<long> offres = _offres.GetOrAdd(adresse, _ => new Queue<long>());
        lock (offres)
        {
            // TickCount64 is a monotonic millisecond count, so changes to the wall clock do not
            // affect the window.
            long maintenant = Environment.TickCount64;
            // Entries strictly older than 60 000 ms are dropped. Ten offers at t = 0…9 s block an
            // eleventh at t = 30 s; at t = 60.001 s the first has aged out and one more is
            // admitted. Refused offers are not recorded.
            while (offres.Count > 0 && maintenant - offres.Peek() > 60_000)
            {
                offres.Dequeue();
            }

            if (offres.Count >= OffresParMinuteParAdresse)
            {
                return false;
            }

            offres.Enqueue(maintenant);
            return true;
        }
    }

    /// <summary>Oublie les jetons expirés.</summary>
    private void PurgerJetons()
    {
        DateTime maintenant = DateTime.UtcNow;
        foreach ((string cle, DateTime expire) in _jetons)
        {
            if (expire <= maintenant)
            {
                // Removing entries while enumerating a ConcurrentDictionary is allowed.
                _jetons.TryRemove(cle, out _);
            }
        }
    }

    private static async Task RepondreAsync(Stream flux, int code, string json, CancellationToken ct)
    {
        byte[] corps = Encoding.UTF8.GetBytes(json);
        // Only 200 and 404 are sent; any other code would get the reason text "Error".
        string etat = code switch
        {
            200 => "OK",
            404 => "Not Found",
            _ => "Error",
        };
        byte[] entete = Encoding.ASCII.GetBytes(
            $"HTTP/1.1 {code} {etat}\r\nContent-Type: application/json; charset=utf-8\r\nContent-Length: {corps.Length}\r\n"
            + "Cache-Control: no-store\r\nConnection: close\r\n\r\n");
        await flux.WriteAsync(entete, ct).ConfigureAwait(false);
        await flux.WriteAsync(corps, ct).ConfigureAwait(false);
    }

    private static byte[] Utf8(string texte) => Encoding.UTF8.GetBytes(texte);

    private (IPAddress Adresse, int Prefixe)[] ReseauxLocaux()
    {
        // Results are cached for 30 s.
        if (DateTime.UtcNow - _reseauxLusUtc < TimeSpan.FromSeconds(30))
        {
            return _reseaux;
        }

        // The timestamp moves before the read, so a failed read also waits 30 s before the next
        // attempt and the previous list stays in use.
        _reseauxLusUtc = DateTime.UtcNow;
        try
        {
            // Every unicast address of every interface that is up, paired with its prefix length,
            // is what the source check compares against.
            _reseaux = System.Net.NetworkInformation.NetworkInterface.GetAllNetworkInterfaces()
                .Where(i => i.OperationalStatus == System.Net.NetworkInformation.OperationalStatus.Up)
                .SelectMany(i => i.GetIPProperties().UnicastAddresses)
                .Select(u => (u.Address, u.PrefixLength))
                .ToArray();
        }
        catch (Exception ex) when (ex is System.Net.NetworkInformation.NetworkInformationException or PlatformNotSupportedException)
        {
            // Garder la liste précédente.
        }

        return _reseaux;
    }
}
