/*
 * Runs a local named-pipe server, on Windows only, through which an interface process talks to the
 * host agent (IHoteLocal) using newline-framed JSON messages. An accept loop creates pipe
 * instances and hands each connection to its own task. That task may check the client's identity,
 * then requires a "bonjour" message within a deadline and answers "bienvenue" with the current
 * state and snapshot. After that it serves "req" messages by dispatching them to the host and
 * replying "rep". Beside the request loop, a per-client pump pushes "etat" and "instantane"
 * messages whenever their serialized JSON differs from what that client last received, and
 * outgoing-session counts declared by clients are summed under a semaphore, reported to the host
 * and withdrawn when a client leaves.
 */
using System.Diagnostics.CodeAnalysis;
using System.IO.Pipes;
using System.Runtime.Versioning;
using System.Text.Json;
using RalneRo.Host.Session.Diagnostic;
using RalneRo.Host.Session.Identity;
using Microsoft.Extensions.Logging;

namespace RalneRo.Host.Session.Interface;

public sealed class ServeurInterface : IDisposable
{
    private readonly IHoteLocal _hote;
    private readonly OptionsServeurInterface _options;
    private readonly string _nomTuyau;
    private readonly ILogger _journal;
    private readonly CancellationTokenSource _arret;
    /// <summary>
    /// Guards only the two refusal-log fields below.
    /// </summary>
    private readonly Lock _garde = new();
    /// <summary>
    /// Outgoing sessions declared per client id; only nonzero counts are kept, and access goes
    /// through _verrouSortantes because the host is awaited while it is held, which a lock
    /// statement cannot span.
    /// </summary>
    private readonly Dictionary<long, int> _sortantesParClient = [];
    private readonly SemaphoreSlim _verrouSortantes = new(1, 1);
    /// <summary>
    /// Incremented once per accepted connection, so client ids start at 1 and are not reused by
    /// this server.
    /// </summary>
    private long _prochainClient;
    /// <summary>
    /// Counts only clients that passed the handshake.
    /// </summary>
    private int _clients;
    /// <summary>
    /// Counts "etat" and "instantane" pushes, not bienvenue or replies.
    /// </summary>
    private long _notificationsEnvoyees;
    private string? _dernierRefusJournalise;
    private DateTime _dernierRefusLe = DateTime.MinValue;

    private ServeurInterface(IHoteLocal hote, OptionsServeurInterface options, CancellationToken ct)
    {
        _hote = hote;
        _options = options;
        _nomTuyau = options.NomTuyau ?? ContratInterface.NomTuyauSessionCourante();
        _journal = options.Journal ?? JournalAgent.Courant;
        // Linked so that either the caller's token or Dispose stops the accept loop and every
        // session.
        _arret = CancellationTokenSource.CreateLinkedTokenSource(ct);
        // Off Windows no pipe is created and Execution is already complete, so anyone awaiting it
        // returns at once.
        if (!OperatingSystem.IsWindows())
        {
            Execution = Task.CompletedTask;
            return;
        }

        Execution = LancerAcceptation();
    }

    public static ServeurInterface Demarrer(IHoteLocal hote, CancellationToken ct = default) =>
        Demarrer(hote, OptionsServeurInterface.ParDefaut, ct);

    internal static ServeurInterface Demarrer(
        IHoteLocal hote, OptionsServeurInterface options, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(hote);
        return new ServeurInterface(hote, options, ct);
    }

    /// <summary>
    /// Completes when the accept loop ends; session tasks are started without being awaited and are
    /// not part of it.
    /// </summary>
    public Task Execution { get; }
    public string NomTuyau => _nomTuyau;
    internal int ClientsConnectes => Volatile.Read(ref _clients);
    internal long NotificationsEnvoyees => Interlocked.Read(ref _notificationsEnvoyees);

    [SupportedOSPlatform("windows")]
    private NamedPipeServerStream CreerInstance(bool premiere)
    {
        // FirstPipeInstance on the first creation makes it fail if the pipe name already exists,
        // so a second server on the same name does not start.
        var options = PipeOptions.Asynchronous |
            (premiere ? PipeOptions.FirstPipeInstance : PipeOptions.None);
        // ClientsMax caps concurrent instances; buffer sizes of 0 leave them to the system.
        return NamedPipeServerStreamAcl.Create(
            _nomTuyau, PipeDirection.InOut, _options.ClientsMax, PipeTransmissionMode.Byte,
            options, 0, 0, InstanceUnique.ConstruireSecurite());
    }

    [SupportedOSPlatform("windows")]
    private Task LancerAcceptation()
    {
        var ct = _arret.Token;
        // Started with CancellationToken.None so the task always runs; the loop checks the token
        // itself.
        return Task.Run(() => AccepterAsync(ct), CancellationToken.None);
    }

    [SupportedOSPlatform("windows")]
    private async Task AccepterAsync(CancellationToken ct)
    {
        for (var premiere = true; !ct.IsCancellationRequested;)
        {
            NamedPipeServerStream? tuyau = null;
            try
            {
                tuyau = CreerInstance(premiere);
                // Cleared only after creation succeeds, so a failure on the very first instance
                // escapes the IOException filter and faults Execution.
                premiere = false;
                await tuyau.WaitForConnectionAsync(ct);
            }
            catch (OperationCanceledException)
            {
                // Cancellation while waiting: the unconnected instance is disposed and the loop
                // ends.
                if (tuyau is not null)
                    await tuyau.DisposeAsync();
                break;
            }
            catch (IOException e) when (!premiere)
            {
                if (tuyau is not null)
                    await tuyau.DisposeAsync();
                _journal.LogWarning("Canal de l'interface indisponible : {Message}", e.Message);
                try
                {
                    await Task.Delay(TimeSpan.FromSeconds(1), ct);
                }
                catch (OperationCanceledException)
                {
                    break;
                }

                continue;
            }

            var connecte = tuyau;
            // Each connection is served on its own task while the loop immediately creates the
            // next instance.
            _ = Task.Run(() => ServirAsync(connecte, ct), CancellationToken.None);
        }
    }

    [SupportedOSPlatform("windows")]
    private async Task ServirAsync(NamedPipeServerStream tuyau, CancellationToken ct)
    {
        // Taken before the identity check, so refused clients consume ids too.
        var client = Interlocked.Increment(ref _prochainClient);
        // Gates the cleanup in finally so only clients counted in _clients are uncounted and have
        // their sessions withdrawn.
        var accepte = false;
        // Per-session token, cancelled when the request loop ends to stop this client's pump.
        using var fin = CancellationTokenSource.CreateLinkedTokenSource(ct);
        try
        {
            await using (tuyau)
            {
                if (_options.VerifierIdentite)
                {
                    // Null means accepted; otherwise the reason is logged, throttled, and the pipe
                    // closed.
                    var refus = ControleAccesInterface.Verifier(tuyau);
                    if (refus is not null)
                    {
                        JournaliserRefus("Canal de l'interface : client refusé (" + refus + ").");
                        return;
                    }
                }

                using var ecrivain = new EcrivainLignes(tuyau);
                // A line longer than TailleMaxLigne raises LigneTropLongueException, caught below
                // to drop the client.
                var lecteur = new LecteurLignes(tuyau, ContratInterface.TailleMaxLigne);
                var notifications = new NotificationsClient(this, ecrivain);
                if (!await PoigneeDeMainAsync(lecteur, ecrivain, notifications, fin.Token))
                    return;
                accepte = true;
                Interlocked.Increment(ref _clients);
                // Started after bienvenue, whose captured JSON is the pump's baseline, so its
                // first pass sends only what changed since.
                var pompe = notifications.PomperAsync(fin.Token);
                try
                {
                    await TraiterRequetesAsync(client, lecteur, ecrivain, notifications, fin.Token);
                }
                finally
                {
                    // Stops the pump and waits for it before the writer is disposed; the
                    // continuation absorbs the pump's fault or cancellation so this await does not
                    // throw.
                    await fin.CancelAsync();
                    await pompe.ContinueWith(static _ => { }, TaskScheduler.Default);
                }
            }
        }
        catch (OperationCanceledException) when (fin.IsCancellationRequested)
        {
        }
        catch (LigneTropLongueException e)
        {
            _journal.LogWarning("Canal de l'interface : {Motif} Client déconnecté.", e.Message);
        }
        catch (JsonException e)
        {
            _journal.LogWarning(
                "Canal de l'interface : message illisible ({Motif}). Client déconnecté.", e.Message);
        }
        catch (IOException)
        {
        }
        catch (Exception e)
        {
            _journal.LogWarning(e, "Canal de l'interface : client en faute.");
        }
        finally
        {
            if (accepte)
            {
                Interlocked.Decrement(ref _clients);
                await RetirerSortantesAsync(client);
            }
        }
    }

    private async Task<bool> PoigneeDeMainAsync(
        LecteurLignes lecteur, EcrivainLignes ecrivain, NotificationsClient notifications, CancellationToken ct)
    {
        using var delai = CancellationTokenSource.CreateLinkedTokenSource(ct);
        // The client has DelaiBonjour to send its first line.
        delai.CancelAfter(_options.DelaiBonjour);
        byte[]? ligne;
        try
        {
            ligne = await lecteur.LireAsync(delai.Token);
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
            return false;
        }

        // Null means the stream ended before any line arrived.
        if (ligne is null)
            return false;
        // Decoder returns null when the client's protocol version differs, reporting that version
        // through the out parameter.
        var premier = ContratInterface.Decoder(ligne, out var version);
        if (premier?.T != "bonjour")
        {
            // Two refusal reasons: mismatched version, or a first message other than "bonjour";
            // either is logged and sent with the agent version before closing.
            var motif = premier is null
                ? $"version {version} du canal local, l'agent parle la version {ContratInterface.Version}"
                : $"premier message « {premier.T} » au lieu de « {TypesMessage.Bonjour} »";
            _journal.LogWarning("Canal de l'interface : client refusé ({Motif}).", motif);
            await ecrivain.EcrireAsync(new MessageInterface
            {
                T = "refus",
                Erreur = motif,
                VersionExe = _hote.Instantane.VersionAgent
            }, ct);
            return false;
        }

        // Captures state with secrets removed and records both as the last JSON sent to this
        // client.
        var (etat, instantane) = notifications.CapturerPourBienvenue();
        await ecrivain.EcrireAsync(new MessageInterface
        {
            T = "bienvenue",
            DossierEtat = _hote.DossierEtat,
            VersionExe = instantane.VersionAgent,
            Etat = etat,
            Instantane = instantane
        }, ct);
        return true;
    }

    private async Task TraiterRequetesAsync(
        long client, LecteurLignes lecteur, EcrivainLignes ecrivain, NotificationsClient notifications,
        CancellationToken ct)
    {
        while (true)
        {
            // Null means the client closed the pipe, ending the loop normally so the pump is
            // cancelled.
            var ligne = await lecteur.LireAsync(ct);
            if (ligne is null)
                break;
            // A version change mid-connection is treated as unreadable input and ends the session.
            var requete = ContratInterface.Decoder(ligne, out var version)
                          ?? throw new JsonException($"version {version} en cours de connexion");
            // Messages other than "req", or a "req" without Id, are ignored without reply.
            if (requete.T != "req" || requete.Id is not { } id)
                continue;
            MessageInterface reponse;
            try
            {
                // The method's result gets T, Id and Ok overlaid, keeping whichever payload field
                // it set.
                reponse = await ExecuterAsync(client, requete, ct) with
                {
                    T = "rep",
                    Id = id,
                    Ok = true
                };
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                throw;
            }
            catch (Exception e)
            {
                reponse = new MessageInterface
                {
                    T = "rep", Id = id, Ok = false, Erreur = e.Message
                };
            }

            // Pushes pending state changes before the reply, so changes made by the request reach
            // the client ahead of its answer.
            await notifications.EnvoyerSiChangeAsync(ct);
            try
            {
                await ecrivain.EcrireAsync(reponse, ct);
            }
            catch (LigneTropLongueException)
            {
                await ecrivain.EcrireAsync(new MessageInterface
                {
                    T = "rep",
                    Id = id,
                    Ok = false,
                    Erreur = "réponse trop volumineuse pour le canal local"
                }, ct);
            }
        }
    }

    [SuppressMessage("ApiDesign", "RS0030", Justification = "Serveur local de confiance.")]
    private async Task<MessageInterface> ExecuterAsync(
        long client, MessageInterface requete, CancellationToken ct)
    {
        // Each case fills at most one payload field of this empty message; the unknown-method case
        // throws and so becomes an Ok=false reply.
        var reponse = new MessageInterface();
        switch (requete.M)
        {
            case "genererCode":
                return reponse with { Texte = await _hote.GenererMotDePasseTemporaireAsync(ct) };
            case "revoquerCode":
                await _hote.RevoquerMotDePasseTemporaireAsync(ct);
                return reponse;
            // Le mot de passe fixe n'entre jamais dans HostState : il ne
            // traverse le canal que dans cette réponse directe.
            case "lireMotDePasseFixe":
                return reponse with { Texte = await _hote.LireMotDePasseFixeAsync(ct) };
            case "definirMotDePasseFixe":
                // Texte is required here, while the SteamGridDB key below passes a possibly null
                // Texte through.
                await _hote.DefinirMotDePasseFixeAsync(requete.Texte ?? throw Argument("texte"), ct);
                return reponse;
            case "definirCleSteamGridDb":
                await _hote.DefinirCleSteamGridDbAsync(requete.Texte, ct);
                return reponse;
            case "supprimerMotDePasseFixe":
                await _hote.SupprimerMotDePasseFixeAsync(ct);
                return reponse;
            case "appliquer":
                await _hote.AppliquerAsync(requete.Modification ?? throw Argument("modification"), ct);
                return reponse;
            case "reverifierManette":
                return reponse with { Texte = await _hote.ReverifierManetteAsync(ct) };
            case "ecrireFichierEtat":
                // Rejects a missing Fichier and any numeric value that is not a declared enum
                // member.
                if (requete.Fichier is not { } fichier || !Enum.IsDefined(fichier))
                    throw Argument("fichier");
                await _hote.EcrireFichierEtatAsync(fichier, requete.Texte, ct);
                return reponse;
            case "declarerSessionsSortantes":
                // Accepts 0 through SessionsSortantesMax inclusive.
                if (requete.Nombre is not { } nombre || nombre < 0 || nombre > MethodesInterface.SessionsSortantesMax)
                    throw Argument("nombre");
                await DeclarerSortantesAsync(client, nombre, ct);
                return reponse;
            case "exporterDonneesControleur":
                return reponse with { Export = await _hote.ExporterDonneesControleurAsync(ct) };
            case "confirmerMigrationControleur":
                await _hote.ConfirmerMigrationControleurAsync(ct);
                return reponse;
            default:
                throw new InvalidOperationException($"méthode « {requete.M} » inconnue de l'agent");
        }
    }

    private static ArgumentException Argument(string nom) =>
        new("argument « " + nom + " » absent ou invalide");

    private async Task DeclarerSortantesAsync(long client, int nombre, CancellationToken ct)
    {
        await _verrouSortantes.WaitAsync(ct);
        try
        {
            // Zero removes the entry so the dictionary holds only nonzero counts.
            if (nombre == 0)
                _sortantesParClient.Remove(client);
            else
                _sortantesParClient[client] = nombre;
            // The host receives the total over all clients: client 1 declaring 2 and client 2
            // declaring 3 gives 5; client 1 then declaring 0 gives 3.
            await _hote.DeclarerSessionsSortantesAsync(_sortantesParClient.Values.Sum(), ct);
        }
        finally
        {
            _verrouSortantes.Release();
        }
    }

    private async Task RetirerSortantesAsync(long client)
    {
        // Retrait sûr même lorsque la session se termine pendant l'arrêt du
        // service : l'attente d'entrée dans le verrou se passe de jeton.
        try
        {
            await _verrouSortantes.WaitAsync();
            try
            {
                // The host is told only when this client had declared something.
                if (_sortantesParClient.Remove(client))
                    await _hote.DeclarerSessionsSortantesAsync(
                        _sortantesParClient.Values.Sum(), CancellationToken.None);
            }
            finally
            {
                _verrouSortantes.Release();
            }
        }
        catch (Exception e) when (e is not OutOfMemoryException)
        {
            _journal.LogWarning(e, "Canal de l'interface : sessions sortantes d'une interface partie non retirées.");
        }
    }

    private void JournaliserRefus(string message)
    {
        lock (_garde)
        {
            var maintenant = DateTime.UtcNow;
            // The same message within one minute of its last logging is dropped; a different
            // message is logged and becomes the new reference.
            if (message == _dernierRefusJournalise && maintenant - _dernierRefusLe < TimeSpan.FromMinutes(1))
                return;
            _dernierRefusJournalise = message;
            _dernierRefusLe = maintenant;
        }

        // Written outside the lock so logging does not hold _garde.
        _journal.LogWarning("{Message}", message);
    }

    public void Dispose()
    {
        // Only requests cancellation; it does not wait for Execution or open sessions.
        _arret.Cancel();
    }

    /// <summary>
    /// Per-client notification state, shared by the pump and the request loop through the same
    /// writer.
    /// </summary>
    private sealed class NotificationsClient(ServeurInterface serveur, EcrivainLignes ecrivain)
    {
        /// <summary>
        /// Maximum count 1, so any burst of Change events collapses into a single pending wakeup.
        /// </summary>
        private readonly SemaphoreSlim _reveil = new(0, 1);
        /// <summary>
        /// Serializes sends between the pump and the request loop so writes and baselines do not
        /// interleave.
        /// </summary>
        private readonly SemaphoreSlim _envoi = new(1, 1);
        private string? _etatEnvoye;
        private string? _instantaneEnvoye;

        // Les deux états de la bienvenue deviennent ceux qu'annonce le prochain
        // envoi.
        public (HostState Etat, InstantaneHote Instantane) CapturerPourBienvenue()
        {
            var etat = ContratInterface.SansSecrets(serveur._hote.Etat);
            var instantane = serveur._hote.Instantane;
            _etatEnvoye = Serialiser(etat);
            _instantaneEnvoye = Serialiser(instantane);
            return (etat, instantane);
        }

        public async Task PomperAsync(CancellationToken ct)
        {
            // Subscribed before the first check, so a change occurring in between still leaves a
            // wakeup pending.
            serveur._hote.Change += Reveiller;
            try
            {
                await EnvoyerSiChangeAsync(ct);
                // Le filet de relecture rattrape un changement pendant l'envoi
                // ou échappant à la notification, sans inonder la session ni
                // revenir à une interrogation permanente.
                while (!ct.IsCancellationRequested)
                {
                    // Returns on a Change event or after RelectureEtat, and a check follows either
                    // way.
                    await _reveil.WaitAsync(serveur._options.RelectureEtat, ct);
                    await EnvoyerSiChangeAsync(ct);
                    // Throttles to at most one check per IntervalleNotifications, however often
                    // Change fires.
                    await Task.Delay(serveur._options.IntervalleNotifications, ct);
                }
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
            }
            catch (IOException)
            {
            }
            finally
            {
                // Unsubscribes in every outcome so the host does not keep waking a finished
                // client.
                serveur._hote.Change -= Reveiller;
            }
        }

        public async Task EnvoyerSiChangeAsync(CancellationToken ct)
        {
            await _envoi.WaitAsync(ct);
            try
            {
                // Un JSON identique à celui déjà envoyé ne repart pas.
                var etat = ContratInterface.SansSecrets(serveur._hote.Etat);
                var etatJson = Serialiser(etat);
                // The baseline is updated only after a successful write, so a failed send is
                // retried on the next check.
                if (etatJson != _etatEnvoye)
                {
                    await ecrivain.EcrireAsync(new MessageInterface
                    {
                        T = "etat",
                        Etat = etat
                    }, ct);
                    _etatEnvoye = etatJson;
                    Interlocked.Increment(ref serveur._notificationsEnvoyees);
                }

                var instantane = serveur._hote.Instantane;
                var instantaneJson = Serialiser(instantane);
                if (instantaneJson != _instantaneEnvoye)
                {
                    await ecrivain.EcrireAsync(new MessageInterface
                    {
                        T = "instantane",
                        Instantane = instantane
                    }, ct);
                    _instantaneEnvoye = instantaneJson;
                    Interlocked.Increment(ref serveur._notificationsEnvoyees);
                }
            }
            finally
            {
                _envoi.Release();
            }
        }

        private void Reveiller()
        {
            try
            {
                // Releases only when no wakeup is pending; the catch covers two callers both
                // seeing zero before either releases.
                if (_reveil.CurrentCount == 0)
                    _reveil.Release();
            }
            catch (SemaphoreFullException)
            {
            }
        }

        private static string Serialiser<T>(T valeur) => JsonSerializer.Serialize(valeur, ContratInterface.Json);
    }
}
