using System.Net.Http.Json;
using RalneRo.Protocol.Comptes;
using RalneRo.Protocol.Relais;
using Microsoft.Extensions.Logging;

namespace RalneRo.Host.Session.Attache;

/// <summary>
/// Fournit une liste des relais valide pour l'attache à la session.
/// </summary>
/// <remarks>
/// <para>
/// Ordre de repli : serveur de compte (frais) → signature retenue au dernier appel →
/// dernière signature valide en cache disque → <c>null</c> (l'hôte garde le relais officiel,
/// aucun arrêt).
/// </para>
/// <para>
/// Le résultat est gardé quelques minutes : l'attache est permanente et rouvre un canal à
/// chaque perte de lien, sans que le moindre changement de configuration ait été fait ; sans
/// cela, chaque reconnexion interrogerait le serveur de compte. Le téléchargement est borné en
/// temps : l'attache doit repartir vite, un serveur de compte muet ne la retient jamais.
/// </para>
/// </remarks>
public sealed class SourceListeRelais
{
    /// <summary>
    /// Délai pendant lequel le résultat d'un appel vaut sans qu'il n'y ait d'autre réseau.
    /// </summary>
    /// <remarks>
    /// Court, pour qu'un changement dans l'outil de gestion atteigne tous les hôtes en quelques
    /// minutes ; long devant l'attente de reconnexion courte, pour que l'attache permanente ne
    /// tape pas le serveur de compte à chaque perte de lien.
    /// </remarks>
    public static readonly TimeSpan FraicheurMemoire = TimeSpan.FromMinutes(2);

    /// <summary>
    /// Délai maximal du téléchargement.
    /// </summary>
    /// <remarks>
    /// Court : l'attache doit repartir vite quand le serveur de compte ne répond pas.
    /// </remarks>
    public static readonly TimeSpan DelaiTelechargement = TimeSpan.FromSeconds(3);

    /// <summary>
    /// Nom du fichier de cache.
    /// </summary>
    public const string NomFichierCache = "relais.json";

    private static readonly HttpClient Http = new()
    {
        // Pas de délai global : le téléchargement en est borné plus finement ci-dessous, en
        // rattrapant les annulations.
        Timeout = Timeout.InfiniteTimeSpan,
    };

    private readonly string _dossier;
    private readonly Func<CancellationToken, Task<string?>> _telecharger;
    private readonly IReadOnlyDictionary<string, string> _cles;
    private readonly TimeProvider _horloge;
    private readonly ILogger _logger;
    private readonly SemaphoreSlim _verrou = new(1, 1);

    private string? _jetonMemoire;
    private DateTimeOffset _recueA;
    private string? _derniereOrigine;

    /// <summary>
    /// Un seul rafraîchissement de fond à la fois : les appels simultanés le partagent.
    /// </summary>
    private int _rafraichissementEnCours;

    /// <summary>
    /// Tâche du rafraîchissement de fond lancé lors du dernier appel, ou une tâche déjà
    /// terminée en son absence. Aucun consommateur ne l'attend : elle existe pour que les tests
    /// et l'arrêt puissent en tenir compte.
    /// </summary>
    internal Task RafraichissementEnFond { get; private set; } = Task.CompletedTask;

    /// <summary>
    /// Crée la source.
    /// </summary>
    /// <param name="dossierEtat">Dossier d'état de l'hôte (cache de la liste).</param>
    /// <param name="telecharger">Produit la liste signée brute du serveur de compte, ou <c>null</c>.</param>
    /// <param name="logger">Journal.</param>
    /// <param name="cles">Clés publiques habilitées à signer la liste ; <c>null</c> = officielles.</param>
    /// <param name="horloge">Temps écoulé (tests) ; <c>null</c> = horloge système.</param>
    public SourceListeRelais(
        string dossierEtat,
        Func<CancellationToken, Task<string?>>? telecharger,
        ILogger logger,
        IReadOnlyDictionary<string, string>? cles = null,
        TimeProvider? horloge = null)
    {
        _dossier = dossierEtat;
        // A null downloader falls back to the account server endpoint.
        _telecharger = telecharger ?? TelechargerDepuisServeurComptesAsync;
        _logger = logger;
        _cles = cles ?? JetonSigne.ClesOfficielles;
        _horloge = horloge ?? TimeProvider.System;
    }

    /// <summary>
    /// Obtient la liste des relais à utiliser, ou <c>null</c> si aucune n'est valide.
    /// </summary>
    /// <param name="annulation">Jeton d'annulation (arrêt de l'hôte).</param>
    public async Task<ContenuListeRelais?> ObtenirAsync(CancellationToken annulation)
    {
        await _verrou.WaitAsync(annulation).ConfigureAwait(false);
        try
        {
            var maintenant = _horloge.GetUtcNow();

            // The memory token is re-verified on every call, because its validity window may have
            // closed since it was retained.
            var valide = _jetonMemoire is null ? null : ListeRelais.Verifier(_jetonMemoire, maintenant, _cles);
            // Both conditions are needed. For example, a token retained at 10:00:00 is served
            // without network at 10:01:59, but from 10:02:00 a download is attempted even if its
            // signature dates still hold.
            if (valide is not null && maintenant - _recueA < FraicheurMemoire)
            {
                return valide;
            }

            // Attache dynamique coupée : une liste valide est servie tout de suite et le
            // serveur de compte n'est interrogé qu'en fond.
            var retenue = valide ?? LireCache();
            // When a list has dynamic attach active, the refresh is synchronous. Only lists with
            // it cut are served stale while the refresh runs in the background.
            if (retenue is not null && !retenue.AttacheDynamique)
            {
                RafraichirEnFond();
                // The "cache" origin is noted only when the list came from disk, not from memory.
                if (valide is null)
                {
                    Noter("cache", retenue);
                }
                return retenue;
            }

            var jeton = await TelechargerAsync(annulation).ConfigureAwait(false);
            if (jeton is not null)
            {
                var liste = Retenir(jeton, maintenant);
                if (liste is not null)
                {
                    return liste;
                }
                _logger.LogWarning("Liste des relais REFUSÉE (signature, type ou dates invalides) : elle est ignorée.");
            }

            // Repli sur la dernière signature encore valide du cache disque.
            var secours = LireCache();
            if (secours is null)
            {
                Noter("aucune", null);
            }
            else
            {
                Noter("cache", secours);
            }
            return secours;
        }
        finally
        {
            _verrou.Release();
        }
    }

    /// <summary>
    /// Télécharge la liste signée, sans jamais attendre le serveur de compte plus d'un délai
    /// court.
    /// </summary>
    /// <returns>Le jeton brut, ou <c>null</c> s'il n'y en a pas d'accessible.</returns>
    private async Task<string?> TelechargerAsync(CancellationToken annulation)
    {
        try
        {
            // Passing the clock makes the 3 s limit follow the test clock as well as the system
            // one.
            using var delai = new CancellationTokenSource(DelaiTelechargement, _horloge);
            using var lie = CancellationTokenSource.CreateLinkedTokenSource(annulation, delai.Token);
            return await _telecharger(lie.Token).ConfigureAwait(false);
        }
        // Délai dépassé : seule l'annulation demandée par l'appelant se propage.
        catch (OperationCanceledException) when (!annulation.IsCancellationRequested)
        {
            return null;
        }
        // Une panne du serveur de compte ne coûte que la liste dynamique, jamais l'accès au
        // réseau de relais.
        catch (Exception e) when (e is HttpRequestException or IOException or System.Text.Json.JsonException or NotSupportedException)
        {
            _logger.LogDebug(e, "Liste des relais : serveur de compte injoignable.");
            return null;
        }
    }

    /// <summary>
    /// Accepte un jeton brut et le retient s'il est valide, en mémoire comme en cache.
    /// </summary>
    /// <returns>La liste acceptée, ou <c>null</c> si le jeton est refusé.</returns>
    private ContenuListeRelais? Retenir(string jeton, DateTimeOffset maintenant)
    {
        var liste = ListeRelais.Verifier(jeton, maintenant, _cles);
        if (liste is null)
        {
            return null;
        }

        _jetonMemoire = jeton;
        // In ObtenirAsync, maintenant is taken before the download, so freshness counts from up to
        // 3 s before the token arrived. The background path passes the time after the download.
        _recueA = maintenant;
        EcritureAtomique.Ecrire(
            _dossier,
            NomFichierCache,
            new CacheListeRelais { Liste = jeton, RecueUtc = maintenant.UtcDateTime }.Serialiser());
        Noter("gestion", liste);
        return liste;
    }

    /// <summary>
    /// Lance un téléchargement de fond si aucun n'est en cours.
    /// </summary>
    /// <remarks>
    /// Le verrou de la source n'est pas pris pendant le téléchargement : le résultat est publié
    /// en brève section critique, pour qu'aucun appel ne soit jamais retenu par le réseau. Les
    /// pannes sont avalées : seule la liste, déjà servie, est en jeu.
    /// </remarks>
    private void RafraichirEnFond()
    {
        // A previous value of 1 means a refresh is already in flight. RafraichissementEnFond then
        // keeps pointing at that task.
        if (Interlocked.Exchange(ref _rafraichissementEnCours, 1) == 1)
        {
            return;
        }

        RafraichissementEnFond = Task.Run(async () =>
        {
            try
            {
                // Shutdown does not cancel this download. It is bounded only by
                // DelaiTelechargement, so a timeout returns null rather than throwing.
                var jeton = await TelechargerAsync(CancellationToken.None).ConfigureAwait(false);
                if (jeton is null)
                {
                    return;
                }
                // The lock is taken only after the download, so no foreground call waits on this
                // network request.
                await _verrou.WaitAsync().ConfigureAwait(false);
                try
                {
                    // The time is re-read because up to 3 s may have passed since the download
                    // started.
                    if (Retenir(jeton, _horloge.GetUtcNow()) is null)
                    {
                        _logger.LogWarning("Liste des relais REFUSÉE (signature, type ou dates invalides) : elle est ignorée.");
                    }
                }
                finally
                {
                    _verrou.Release();
                }
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException or OperationCanceledException)
            {
                _logger.LogDebug(e, "Liste des relais : rafraîchissement de fond interrompu.");
            }
            finally
            {
                // The reset runs on every exit, including failures, so a later call can start a
                // new refresh.
                Volatile.Write(ref _rafraichissementEnCours, 0);
            }
        });
    }

    /// <summary>
    /// Lit le cache, revérifié : un cache corrompu, mal signé ou expiré est ignoré.
    /// </summary>
    public ContenuListeRelais? LireCache()
    {
        try
        {
            var fichier = Path.Combine(_dossier, NomFichierCache);
            if (!File.Exists(fichier))
            {
                return null;
            }
            var cache = CacheListeRelais.Deserialiser(File.ReadAllText(fichier));
            // The cache is checked against the current time, so a list that has expired since it
            // was written is dropped.
            return ListeRelais.Verifier(cache?.Liste, _horloge.GetUtcNow(), _cles);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            // Lecture impossible : l'attache continue sur le relais officiel.
            return null;
        }
    }

    /// <summary>
    /// Note la source ayant abouti, une seule fois.
    /// </summary>
    private void Noter(string origine, ContenuListeRelais? liste)
    {
        // The key includes the issue time, the flag and the relay count. A repeated identical list
        // logs once, while a newly issued one, such as "gestion:<EmisA>:True:4", logs again. Every
        // call happens under _verrou.
        var cle = liste is null ? origine : $"{origine}:{liste.EmisA}:{liste.AttacheDynamique}:{liste.Relais.Count}";
        if (cle == _derniereOrigine)
        {
            return;
        }
        _derniereOrigine = cle;

        if (origine == "gestion")
        {
            _logger.LogInformation(
                "Liste des relais reçue du serveur de compte : {N} relais, attache dynamique {Attache}.",
                liste!.Relais.Count,
                liste.AttacheDynamique ? "active" : "coupée");
        }
        else if (origine == "cache")
        {
            _logger.LogInformation(
                "Serveur de compte injoignable : liste des relais du cache ({N} relais, attache dynamique {Attache}, valable jusqu'au {Fin:u}).",
                liste!.Relais.Count,
                liste.AttacheDynamique ? "active" : "coupée",
                DateTimeOffset.FromUnixTimeSeconds(liste.ExpireA));
        }
        else
        {
            _logger.LogInformation("Aucune liste des relais valide (serveur de compte injoignable, cache absent ou expiré) : relais officiel.");
        }
    }

    private static async Task<string?> TelechargerDepuisServeurComptesAsync(CancellationToken annulation)
    {
        using var reponse = await Http
            .GetAsync(new Uri($"{ServeurComptes.Courant}/api/relais/liste"), HttpCompletionOption.ResponseHeadersRead, annulation)
            .ConfigureAwait(false);
        if (!reponse.IsSuccessStatusCode || (reponse.Content.Headers.ContentLength is > 65536))
        {
            // Échec ou réponse trop grande : aucune liste, le relais officiel reste.
            return null;
        }
        var contenu = await reponse.Content.ReadFromJsonAsync<ReponseListeRelais>(annulation).ConfigureAwait(false);
        // Only a string of 1 to 32768 characters is returned. An empty string gives null.
        return contenu?.Liste is { Length: > 0 and <= 32768 } brut ? brut : null;
    }
}
