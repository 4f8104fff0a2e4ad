/*
 * Keeps a client link over a local named pipe to the session's agent, reconnecting in a background
 * task started by the constructor. Each session connects, checks the server's identity on Windows,
 * sends "bonjour" and waits for a welcome that seeds the state, snapshot and state folder before
 * the link is marked available. Every later line is dispatched to request replies, state or
 * snapshot updates. Public actions go through DemanderAsync, which tags each request with an id
 * and waits for the matching reply in the current connection's pending table. When a session ends,
 * its pending requests fail at once. All shared fields are read and written under _garde, and
 * Change notifications are merged.
 */
using System.Collections.Concurrent;
using System.IO.Pipes;
using System.Text.Json;
using RalneRo.Host.Session.Identity;
using RalneRo.Host.Session.Streaming;

namespace RalneRo.Host.Session.Interface;

/// <summary>
/// Client du canal local vers l'agent : un tuyau nommé ouvert localement par l'agent, donc sans
/// réseau.
/// </summary>
/// <remarks>
/// Les états de l'instantané sont écrits par l'agent ; cette classe ne les recalcule pas : une
/// interface juste rouverte affiche ce que l'agent sait déjà, sans négociation.
/// </remarks>
public sealed partial class HoteLocalTuyau : IHoteLocal, IDisposable
{
    private readonly OptionsClientInterface _options;
    /// <summary>
    /// An explicit pipe name in the options wins; otherwise the name is derived from the current
    /// session.
    /// </summary>
    private readonly string _nomTuyau;
    /// <summary>
    /// Cancelled by Dispose; its token drives the background loop started in the constructor.
    /// </summary>
    private readonly CancellationTokenSource _arret = new();
    private readonly Lock _garde = new();

    /// <summary>
    /// Null between sessions, and DemanderAsync throws at once when it finds it null.
    /// </summary>
    private Connexion? _connexion;
    private HostState _etat = new();
    private InstantaneHote _instantane = InstantaneHote.Vide;
    private string? _dossierEtat;
    private bool _disponible;
    private bool _versionIncompatible;
    private string? _motifIncompatibilite;
    /// <summary>
    /// A 0/1 flag meaning a Change notification is already queued on the thread pool.
    /// </summary>
    private int _changeEnAttente;
    /// <summary>
    /// Incremented before use, so the first request id is 1 and ids never repeat within this
    /// instance.
    /// </summary>
    private long _prochainId;
    /// <summary>
    /// Remembered outside any connection so that each new session declares the count again after
    /// the welcome.
    /// </summary>
    private int _sessionsSortantesDeclarees;

    public HoteLocalTuyau() : this(OptionsClientInterface.ParDefaut) { }

    internal HoteLocalTuyau(OptionsClientInterface options)
    {
        _options = options;
        _nomTuyau = options.NomTuyau ?? ContratInterface.NomTuyauSessionCourante();
        // The loop starts at construction, so the object is already trying to connect when the
        // constructor returns.
        Execution = Task.Run(() => BoucleAsync(_arret.Token));
    }

    internal Task Execution { get; }

    /// <summary>
    /// Est-ce que l'agent de la session courante ouvre son tuyau ?
    /// </summary>
    public static bool AgentJoignable(TimeSpan delai)
        => OperatingSystem.IsWindows()
           && AgentJoignable(ContratInterface.NomTuyauSessionCourante(), delai);

    /// <summary>
    /// A synchronous probe: a timeout, I/O error or access refusal means unreachable. On Windows, a
    /// connected pipe whose server fails VerifierServeur also counts as unreachable.
    /// </summary>
    internal static bool AgentJoignable(string nomTuyau, TimeSpan delai)
    {
        try
        {
            using var client = new NamedPipeClientStream(".", nomTuyau,
                PipeDirection.InOut, PipeOptions.None);
            client.Connect(delai);
            return !OperatingSystem.IsWindows()
                   || ControleAccesInterface.VerifierServeur(client) is null;
        }
        catch (Exception ex) when (ex is TimeoutException or IOException or UnauthorizedAccessException)
        {
            return false;
        }
    }

    public string DossierEtat
    {
        get
        {
            // Resolved locally only when no welcome has supplied a non-empty folder; a later
            // welcome overwrites it.
            lock (_garde) return _dossierEtat ??= HostStateDirectories.Resoudre();
        }
    }

    public HostState Etat
    {
        get
        {
            lock (_garde) return _etat;
        }
    }

    public InstantaneHote Instantane
    {
        get
        {
            lock (_garde) return _instantane;
        }
    }

    public bool Disponible
        => Volatile.Read(ref _disponible);

    public bool VersionIncompatible
        => Volatile.Read(ref _versionIncompatible);

    public string? MotifIncompatibilite
    {
        get
        {
            lock (_garde) return _motifIncompatibilite;
        }
    }

    public event Action? Change;

    // --- Actions

    public async Task<string?> GenererMotDePasseTemporaireAsync(CancellationToken ct = default)
        => (await DemanderAsync(new MessageInterface { M = "genererCode" }, ct)).Texte;

    public Task RevoquerMotDePasseTemporaireAsync(CancellationToken ct = default)
        => DemanderAsync(new MessageInterface { M = "revoquerCode" }, ct);

    public async Task<string?> LireMotDePasseFixeAsync(CancellationToken ct = default)
        => (await DemanderAsync(new MessageInterface { M = "lireMotDePasseFixe" }, ct)).Texte;

    public Task DefinirMotDePasseFixeAsync(string motDePasse, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(motDePasse);
        return DemanderAsync(new MessageInterface { M = "definirMotDePasseFixe", Texte = motDePasse }, ct);
    }

    public Task SupprimerMotDePasseFixeAsync(CancellationToken ct = default)
        => DemanderAsync(new MessageInterface { M = "supprimerMotDePasseFixe" }, ct);

    public Task AppliquerAsync(ModificationReglages modification, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(modification);
        return DemanderAsync(new MessageInterface { M = "appliquer", Modification = modification }, ct);
    }

    public Task DefinirCleSteamGridDbAsync(string cle, CancellationToken ct = default)
        => DemanderAsync(new MessageInterface { M = "definirCleSteamGridDb", Texte = cle }, ct);

    public async Task<string?> ReverifierManetteAsync(CancellationToken ct = default)
        => (await DemanderAsync(new MessageInterface { M = "reverifierManette" }, ct, lente: true)).Texte;

    public Task EcrireFichierEtatAsync(FichierEtat fichier, string contenu, CancellationToken ct = default)
        => DemanderAsync(new MessageInterface { M = "ecrireFichierEtat", Fichier = fichier, Texte = contenu }, ct);

    public Task DeclarerSessionsSortantesAsync(int nombre, CancellationToken ct = default)
    {
        ArgumentOutOfRangeException.ThrowIfNegative(nombre);
        // The full requested count is stored before sending, so a failed request is still replayed
        // on reconnect. Only the value sent is capped at SessionsSortantesMax.
        Volatile.Write(ref _sessionsSortantesDeclarees, nombre);
        return DemanderAsync(new MessageInterface
        {
            M = "declarerSessionsSortantes",
            Nombre = Math.Min(nombre, MethodesInterface.SessionsSortantesMax),
        }, ct);
    }

    public async Task<ExportControleur?> ExporterDonneesControleurAsync(CancellationToken ct = default)
        => (await DemanderAsync(new MessageInterface { M = "exporterDonneesControleur" }, ct, lente: true)).Export;

    public Task ConfirmerMigrationControleurAsync(CancellationToken ct = default)
        => DemanderAsync(new MessageInterface { M = "confirmerMigrationControleur" }, ct);

    // --- Requêtes / réponses

    private async Task<MessageInterface> DemanderAsync(
        MessageInterface requete, CancellationToken ct, bool lente = false)
    {
        // A snapshot of the connection: if it drops after this read, the Fermee check or Echouer
        // still ends the wait.
        var connexion = Volatile.Read(ref _connexion);
        if (connexion is null)
            throw new HoteLocalException(VersionIncompatible
                ? "L'agent RalneRo de cette session est d'une autre version : redémarrez RalneRo."
                : "L'agent RalneRo de cette session est injoignable.");

        var id = Interlocked.Increment(ref _prochainId);
        var attente = new TaskCompletionSource<MessageInterface>(
            TaskCreationOptions.RunContinuationsAsynchronously);
        // Registering before the Fermee check and the write closes the race with Echouer. If
        // Echouer ran first, Fermee is already true; if it runs afterwards, it finds and fails
        // this entry. A fast reply also finds it.
        connexion.EnCours[id] = attente;

        try
        {
            // Connexion déjà coupée : on échoue tout de suite plutôt que d'attendre le délai
            // de la requête.
            if (connexion.Fermee)
                throw new HoteLocalException("Liaison avec l'agent RalneRo perdue.");

            try
            {
                // The "with" copy stamps T and Id without changing the caller's message.
                await connexion.Ecrivain.EcrireAsync(requete with { T = "req", Id = id }, ct);
            }
            catch (IOException ex)
            {
                throw new HoteLocalException("Liaison avec l'agent RalneRo perdue (" + ex.Message + ").");
            }
            catch (ObjectDisposedException)
            {
                throw new HoteLocalException("Liaison avec l'agent RalneRo perdue.");
            }

            // Controller recheck and export pass lente: true and get DelaiRequeteLente instead of
            // DelaiRequete.
            var delai = lente ? _options.DelaiRequeteLente : _options.DelaiRequete;
            MessageInterface reponse;
            try
            {
                // A timeout is rethrown with the method name and delay. Cancellation through ct
                // propagates unchanged.
                reponse = await attente.Task.WaitAsync(delai, ct);
            }
            catch (TimeoutException)
            {
                throw new TimeoutException(
                    $"L'agent RalneRo n'a pas répondu à « {requete.M} » en {delai.TotalSeconds:0} s.");
            }

            // A reply whose Ok is false or null counts as a refusal, using the agent's error text
            // when it gives one.
            if (reponse.Ok != true)
                throw new HoteLocalException(reponse.Erreur
                                             ?? "L'agent RalneRo a refusé « " + requete.M + " ».");

            return reponse;
        }
        finally
        {
            // Removing the entry on every path means a reply arriving after a timeout finds no
            // entry and Recevoir ignores it.
            connexion.EnCours.TryRemove(id, out _);
        }
    }

    // --- Boucle de connexion

    /// <returns>
    /// <see langword="true"/> si la session a eu lieu.
    /// </returns>
    private async Task<bool> SessionAsync(CancellationToken ct)
    {
        // Returns false when the pipe closes before a welcome or the first message is not a
        // welcome. Connection and access failures throw instead.
        await using var tuyau = new NamedPipeClientStream(".", _nomTuyau,
            PipeDirection.InOut, PipeOptions.Asynchronous);
        await tuyau.ConnectAsync(_options.DelaiConnexion, ct);
        if (OperatingSystem.IsWindows())
        {
            var erreurAcces = ControleAccesInterface.VerifierServeur(tuyau);
            if (erreurAcces is not null)
                throw new HoteLocalException($"tuyau de l'agent refusé ({erreurAcces})");
        }

        using var ecrivain = new EcrivainLignes(tuyau);
        var lecteur = new LecteurLignes(tuyau, ContratInterface.TailleMaxLigne);

        await ecrivain.EcrireAsync(new MessageInterface { T = "bonjour", VersionExe = VersionApplication.Courte }, ct);

        byte[]? premiere;
        // The linked source limits only the welcome wait to DelaiBienvenue while still honouring
        // ct. Later reads use ct alone.
        using (var delai = CancellationTokenSource.CreateLinkedTokenSource(ct))
        {
            delai.CancelAfter(_options.DelaiBienvenue);
            premiere = await lecteur.LireAsync(delai.Token);
        }
        if (premiere is null)
            return false;

        // Decoder yields null for a line in another channel version and reports that version.
        // This, like an explicit "refus", marks the interface incompatible.
        var bienvenue = ContratInterface.Decoder(premiere, out var versionDuCanal);
        if (bienvenue is null || bienvenue.T == "refus")
        {
            var motif = bienvenue is not null
                ? bienvenue.Erreur ?? "version refusée par l'agent"
                : $"l'agent parle la version {versionDuCanal} du canal local, cette interface la version 1";
            MarquerIncompatible(motif);
            return false;
        }
        if (bienvenue.T != "bienvenue")
            return false;

        var connexion = new Connexion(ecrivain);
        // All session state is switched in one lock, so a reader never sees the new connection
        // alongside the previous snapshot.
        lock (_garde)
        {
            if (bienvenue.DossierEtat is { Length: > 0 } dossier)
                _dossierEtat = dossier;
            _etat = bienvenue.Etat ?? new HostState();
            _instantane = bienvenue.Instantane ?? InstantaneHote.Vide;
            _versionIncompatible = false;
            _motifIncompatibilite = null;
            _connexion = connexion;
            _disponible = true;
        }
        SignalerChange();

        // The replay runs on its own task because it waits for a reply that this loop must read.
        // Its link, timeout and cancellation errors are ignored.
        var declarees = Volatile.Read(ref _sessionsSortantesDeclarees);
        if (declarees > 0)
            _ = Task.Run(async () =>
            {
                try { await DeclarerSessionsSortantesAsync(declarees, ct); }
                catch (Exception ex) when (ex is HoteLocalException or TimeoutException or OperationCanceledException) { }
            }, ct);

        try
        {
            while (true)
            {
                var ligne = await lecteur.LireAsync(ct);
                if (ligne is null)
                    break;
                // A line in another version mid-session throws JsonException, which is not caught
                // here. It leaves through the finally and out of SessionAsync.
                var message = ContratInterface.Decoder(ligne, out var version)
                              ?? throw new JsonException($"version {version} en cours de connexion");
                Recevoir(connexion, message);
            }
        }
        catch (IOException)
        {
            // Le tuyau est tombé au milieu d'une lecture : on traite comme une fin normale.
        }
        finally
        {
            // The connection is cleared before Echouer, so new requests throw "injoignable"
            // instead of registering on a dead link.
            lock (_garde)
            {
                _connexion = null;
                _disponible = false;
            }
            connexion.Echouer();
            SignalerChange();
        }

        return true;
    }

    private void Recevoir(Connexion connexion, MessageInterface message)
    {
        switch (message.T)
        {
            // A reply whose id is missing or no longer pending matches no case and is dropped.
            case "rep" when message.Id is { } id
                         && connexion.EnCours.TryRemove(id, out var attente):
                attente.TrySetResult(message);
                break;

            // Messages of these types without a payload, and any other type, are ignored.
            case "etat" when message.Etat is { } etat:
                lock (_garde) _etat = etat;
                SignalerChange();
                break;

            case "instantane" when message.Instantane is { } instantane:
                lock (_garde) _instantane = instantane;
                SignalerChange();
                break;
        }
    }

    private void MarquerIncompatible(string motif)
    {
        bool nouveau;
        lock (_garde)
        {
            // Change is raised only on the move from compatible to incompatible. The reason text
            // is still replaced each time.
            nouveau = !_versionIncompatible;
            _versionIncompatible = true;
            _motifIncompatibilite = motif;
        }
        if (nouveau)
            SignalerChange();
    }

    private void SignalerChange()
    {
        // Several calls made before the queued item runs produce one Change. For example, three
        // calls in a row queue one work item and one invocation. The flag is reset before
        // invoking, so a change raised during the handlers queues a new notification.
        if (Interlocked.Exchange(ref _changeEnAttente, 1) == 1)
            return;
        ThreadPool.QueueUserWorkItem(_ =>
        {
            Volatile.Write(ref _changeEnAttente, 0);
            Change?.Invoke();
        });
    }

    /// <summary>
    /// Only cancels the loop's token; it doesn't wait for Execution to finish.
    /// </summary>
    public void Dispose()
        => _arret.Cancel();

    /// <summary>
    /// État d'une connexion par tuyau : les réponses aux requêtes attendent ici jusqu'à la
    /// coupure (cf. <see cref="Echouer"/>).
    /// </summary>
    private sealed class Connexion(EcrivainLignes ecrivain)
    {
        private volatile bool _fermee;

        public EcrivainLignes Ecrivain { get; } = ecrivain;

        public ConcurrentDictionary<long, TaskCompletionSource<MessageInterface>> EnCours { get; }
            = new();

        /// <summary>
        /// Vrai après une coupure.
        /// </summary>
        public bool Fermee => _fermee;

        /// <summary>
        /// S'appelle après coupure pour prévenir les requêtes encore ouvertes — sinon celles-ci
        /// attendraient le délai entier.
        /// </summary>
        public void Echouer()
        {
            // Fermee is set before the sweep so that a request registered after it fails on its
            // own Fermee check. TryRemove ensures each pending entry is failed once, even while
            // DemanderAsync's finally removes entries concurrently.
            _fermee = true;
            foreach (var id in EnCours.Keys)
            {
                if (EnCours.TryRemove(id, out var attente))
                    attente.TrySetException(new HoteLocalException(
                        "Liaison avec l'agent RalneRo perdue pendant la requête."));
            }
        }
    }
}
