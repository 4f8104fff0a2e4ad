using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using RalneRo.Protocol.Comptes;

namespace RalneRo.Controller.Core.Comptes;

/// <summary>L'API a refusé une opération de compte : code métier structuré, message prêt à
/// afficher.</summary>
public sealed class ErreurCompteException : Exception
{
    public ErreurCompteException(HttpStatusCode statut, string code, string message)
        : base(message)
    {
        Statut = statut;
        Code = code;
    }

    public HttpStatusCode Statut { get; }
    public string Code { get; }

    /// <summary>Le serveur n'expose pas les comptes (404 non métier : [spec §21c → post-MVP] un serveur sans cette
    /// surface). Sans objet avec le code corps "non-inscrit" (il signifie le contraire :
    /// l'espace existe, pas le compte).</summary>
    public bool ComptesAbsents => Statut == HttpStatusCode.NotFound && Code.Length == 0;

    /// <summary>Le jeton mémorisé n'est plus valide (révoqué, expiré, surperseded par une
    /// nouvelle connexion ailleurs) : le client doit se déconnecter localement.</summary>
    public bool SessionMorte => Code == "jeton-invalide";
}

/// <summary>
/// Client des routes de compte du serveur RalneRo Réseau ([062 §21c → post-MVP], serveur
/// ralnero-serveur-reseau/routes/comptes.py). Converge sur le modèle des autres requêteurs : JSON
/// web casse-insensible, URL validée par l'appelant, HttpClient rejetable en tests.
/// </summary>
public sealed class CompteClient
{
    /// <summary>
    /// Web defaults mean camelCase names and case-insensitive matching. The same options are used
    /// for request bodies, responses and error bodies.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions =
        new(JsonSerializerDefaults.Web);

    private readonly HttpClient _http;

    public CompteClient(HttpClient? httpClient = null)
    {
        // The 15 s timeout applies only to the client created here. An injected HttpClient keeps
        // its own timeout and settings.
        _http = httpClient ?? new HttpClient { Timeout = TimeSpan.FromSeconds(15) };
    }

    /// <summary>Crée le compte, ouvre une session du poste, active la licence de l'espace
    /// choisie ou d'essai — dans la transaction du serveur.</summary>
    public Task<SessionCompteReponse> InscrireAsync(
        string serveurUrl, InscriptionRequete requete, CancellationToken ct) =>
        EnvoyerAsync<SessionCompteReponse>(
            HttpMethod.Post, serveurUrl, "/api/comptes/inscription", jeton: null, corps: requete, ct);

    public Task<SessionCompteReponse> ConnecterAsync(
        string serveurUrl, ConnexionRequete requete, CancellationToken ct) =>
        EnvoyerAsync<SessionCompteReponse>(
            HttpMethod.Post, serveurUrl, "/api/comptes/connexion", jeton: null, corps: requete, ct);

    /// <summary>204 ; idempotent côté serveur. Best-effort d'un point de vue métier : l'appelant
    /// jette sa session locale quoi qu'il advienne.</summary>
    public Task DeconnecterAsync(string serveurUrl, string jeton, CancellationToken ct) =>
        EnvoyerAsync<object>(HttpMethod.Post, serveurUrl, "/api/comptes/deconnexion", jeton, corps: null, ct,
            sansCorps: true);

    public Task<MoiReponse> MoiAsync(string serveurUrl, string jeton, CancellationToken ct) =>
        EnvoyerAsync<MoiReponse>(HttpMethod.Get, serveurUrl, "/api/comptes/moi", jeton, corps: null, ct);

    /// <summary>
    /// Droits sans session — la porte d'entrée : une URL, appel public.
    /// </summary>
    public async Task<DroitsLicence> DroitsSansCompteAsync(
        string serveurUrl, CancellationToken ct)
        => (await EnvoyerAsync<DroitsReponse>(HttpMethod.Get, serveurUrl,
                "/api/comptes/droits", jeton: null, corps: null, ct).ConfigureAwait(false))
            .Droits;

    /// <summary>Droits SIGNÉS [021 §19b–bis] : l'état plus droits_au and signature, pour un
    /// relais qui le retransmet et le vérifie au lieu de faire confiance à sa liaison TCP.</summary>
    public async Task<DroitsReponse> DroitsSansCompteSignesAsync(
        string serveurUrl, CancellationToken ct)
        => await EnvoyerAsync<DroitsReponse>(HttpMethod.Get, serveurUrl,
            "/api/comptes/droits", jeton: null, corps: null, ct).ConfigureAwait(false);

    /// <summary>
    /// Jeton d'audience d'un relais pour le compte courant d'un serveur cloud (spec §19.9b,
    /// décision 088). `poste` (décision 095) : le machine_id à signer, défaut le poste courant
    /// — le contrôleur passe l'hôte QU'IL COMPTE JOINDRE.
    /// </summary>
    public Task<JetonRelaisReponse> JetonRelaisAsync(string serveurUrl, string jeton,
        string relaisUrl, CancellationToken ct, string? poste = null)
        => EnvoyerAsync<JetonRelaisReponse>(
            HttpMethod.Get, serveurUrl, CheminJetonRelais(relaisUrl, poste), jeton,
            corps: null, ct);

    public static string CheminJetonRelais(string relaisUrl, string? poste) =>
        $"/api/comptes/jeton-relais?relais={Uri.EscapeDataString(relaisUrl.Trim())}" +
        (string.IsNullOrWhiteSpace(poste)
            ? ""
            : $"&poste={Uri.EscapeDataString(poste.Trim())}");

    /// <summary>204 ; change le mot de passe ET révoque toutes les sessions (la courante
    /// comprise — l'appelant rejoue la connexion avec le nouveau).</summary>
    public Task ChangerMotDePasseAsync(
        string serveurUrl, string jeton, string actuel, string nouveau, CancellationToken ct) =>
        EnvoyerAsync<object>(HttpMethod.Post, serveurUrl, "/api/comptes/mot-de-passe", jeton,
            new ChangementMotDePasseRequete(actuel, nouveau), ct, sansCorps: true);

    /// <summary>
    /// Demande un lien de réinitialisation, forme jeton PUR (décision 083) : le serveur le lit le
    /// cas échéant dans sa console d'exploitation — RIEN N'EST ENVOYÉ (jamais par réponse de
    /// l'API ; les récupérations automatiques sont la feuille de route). 204 dans tous les cas.
    /// </summary>
    public Task DemanderReinitialisationAsync(string serveurUrl, string email, CancellationToken ct) =>
        EnvoyerAsync<object>(HttpMethod.Post, serveurUrl, "/api/comptes/mot-de-passe-oublie", jeton: null,
            new MotDePasseOublieRequete(email), ct, sansCorps: true);

    /// <summary>Grille tarifaire des espaces SaaS [spec §21c → post-MVP], route publique (400 sur le serveur
    /// local : il n'en vend pas).</summary>
    public async Task<IReadOnlyList<OffrePublique>> OffresAsync(
        string serveurUrl, CancellationToken ct)
        => await EnvoyerAsync<List<OffrePublique>>(
            HttpMethod.Get, serveurUrl, "/api/offres", jeton: null, corps: null, ct)
            .ConfigureAwait(false);

    /// <summary>Ouvre un checkout Stripe [154 §37b-β] vers l'offre BL choisie : offre inconnue /
    /// sans licence associée → 400, Stripe indisponible → 502 (tous les
    /// messages prêts à afficher).</summary>
    public async Task<string> OuvrirAbonnementAsync(
        string serveurUrl, string jeton, int offreId, CancellationToken ct)
        => (await EnvoyerAsync<LienReponse>(
                HttpMethod.Post, serveurUrl, "/api/comptes/abonnement", jeton,
                new AbonnementRequete(offreId), ct)
            .ConfigureAwait(false))
            .Url;

    /// <summary>Session du portail d'abonnement Stripe (mode paiement → 400, message prêt à
    /// afficher).</summary>
    public async Task<string> OuvrirPortailAsync(
        string serveurUrl, string jeton, CancellationToken ct)
        => (await EnvoyerAsync<LienReponse>(
                HttpMethod.Post, serveurUrl, "/api/comptes/abonnement/portail", jeton, corps: null, ct)
            .ConfigureAwait(false))
            .Url;

    /// <summary>Postes du compte ET les hôtes de VOS licences (ralnero-docs/065
    /// §H2 corrigé) : `super_admin` du serveur voit TOUT le serveur.</summary>
    public async Task<IReadOnlyList<PosteCompte>> PostesAsync(
        string serveurUrl, string jeton, CancellationToken ct)
        => await EnvoyerAsync<List<PosteCompte>>(
            HttpMethod.Get, serveurUrl, "/api/comptes/postes", jeton, corps: null, ct).ConfigureAwait(false);

    /// <summary>204 ; enregistre ou remplace le poste (machine_id identifie). Le serveur refuse
    /// un hôte hors de vos licences (409 code hote-absent, décision 151).</summary>
    public Task EnregistrerPosteAsync(
        string serveurUrl, string jeton, PosteCompte poste, CancellationToken ct) =>
        EnvoyerAsync<object>(HttpMethod.Put, serveurUrl, "/api/comptes/postes", jeton, poste, ct,
            sansCorps: true);

    /// <summary>204 ; idempotent : 404 des comptes acceptés comme déjà supprimés.</summary>
    public async Task SupprimerPosteAsync(
        string serveurUrl, string jeton, string machineId, CancellationToken ct)
    {
        // Only a 404 is absorbed, and that includes a 404 from a server with no account routes at
        // all. Every other status is still thrown.
        try
        {
            await EnvoyerAsync<object>(HttpMethod.Delete, serveurUrl,
                "/api/comptes/postes/" + Uri.EscapeDataString(machineId), jeton, corps: null, ct,
                sansCorps: true).ConfigureAwait(false);
        }
        catch (ErreurCompteException e) when (e.Statut == HttpStatusCode.NotFound)
        {
            // Déjà disparu : l'objectif (poste plus listé) est atteint.
        }
    }

    // -- Coffre scellé du compte [064 §60] : le serveur n'y voit qu'un témoin déjà chiffré --

    public Task<CoffreCompte> CoffreAsync(string serveurUrl, string jeton, CancellationToken ct) =>
        EnvoyerAsync<CoffreCompte>(
            HttpMethod.Get, serveurUrl, "/api/comptes/coffre", jeton, corps: null, ct);

    /// <summary>204 ; idempotent : le coffre a déjà un témoin → 409 accepté comme atteignant
    /// l'objectif (il existe). Le témoin doit être posé AVANT tout sceau,
    /// le client le garantit en appelant ceci à la connexion [064 §60b, décision 086].</summary>
    public async Task DeposerTemoinAsync(
        string serveurUrl, string jeton, string temoin, CancellationToken ct)
    {
        // Only a 409 is absorbed. The witness already on the server is left as it is and is not
        // compared with temoin.
        try
        {
            await EnvoyerAsync<object>(HttpMethod.Put, serveurUrl, "/api/comptes/coffre", jeton,
                new TemoinRequete(temoin), ct, sansCorps: true).ConfigureAwait(false);
        }
        catch (ErreurCompteException e) when (e.Statut == HttpStatusCode.Conflict)
        {
            // Témoin déjà là (une session antérieure, ou un appareil vieux de cette branche,
            // 086 §2) : l'objectif est atteint.
        }
    }

    private async Task<T> EnvoyerAsync<T>(
        HttpMethod methode, string serveurUrl, string chemin, string? jeton, object? corps,
        CancellationToken ct, bool sansCorps = false) where T : class
    {
        // The URL is checked on every call because callers pass it each time. Only absolute http
        // or https URLs are accepted, and anything else throws before any network access.
        if (!Uri.TryCreate(serveurUrl, UriKind.Absolute, out var baseUri)
            || (baseUri.Scheme != Uri.UriSchemeHttp && baseUri.Scheme != Uri.UriSchemeHttps))
        {
            throw new UriFormatException($"Url de serveur invalide : « {serveurUrl} » (http:// ou https:// attendu).");
        }
        using var requete = new HttpRequestMessage(methode, new Uri(baseUri, chemin));
        // A null jeton means a public route, and no Authorization header is sent.
        if (jeton is not null)
            requete.Headers.Authorization = new AuthenticationHeaderValue("Bearer", jeton);
        // The body is serialized by its runtime type, so all its properties are written rather
        // than those of a declared object.
        if (corps is not null)
            requete.Content = JsonContent.Create(corps, corps.GetType(), options: JsonOptions);
        using var reponse = await _http.SendAsync(requete, ct).ConfigureAwait(false);
        // The error body is read here, before the response is disposed at the end of this method.
        if (!reponse.IsSuccessStatusCode)
            throw await LireErreurAsync(reponse, ct).ConfigureAwait(false);
        // When sansCorps is set, success returns null. Only the wrappers returning a plain Task
        // use this, and they discard the result.
        if (sansCorps)
            return null!;
        try
        {
            // A literal JSON null becomes an error with an empty code, just like an unreadable
            // body.
            return await reponse.Content.ReadFromJsonAsync<T>(JsonOptions, ct).ConfigureAwait(false)
                ?? throw new ErreurCompteException(reponse.StatusCode, "", "Réponse vide du serveur.");
        }
        catch (JsonException)
        {
            // Only JsonException is rewrapped here. Network failures and cancellation propagate
            // unchanged.
            throw new ErreurCompteException(reponse.StatusCode, "", "Réponse illisible du serveur.");
        }
    }

    private static async Task<ErreurCompteException> LireErreurAsync(
        HttpResponseMessage reponse, CancellationToken ct)
    {
        try
        {
            var corps = JsonSerializer.Deserialize<ErreurCompte>(
                await reponse.Content.ReadAsStringAsync(ct).ConfigureAwait(false), JsonOptions);
            // The server's own error is used only when both its code and its message are
            // non-empty. Anything less falls through to the generic message.
            if (corps is { Code.Length: > 0 } && corps.Erreur is { Length: > 0 })
                return new ErreurCompteException(reponse.StatusCode, corps.Code, corps.Erreur);
        }
        catch (Exception e) when (e is JsonException or HttpRequestException or IOException or NullReferenceException)
        {
            // Corps illisible : on retombe sur un message générique selon le statut.
        }
        // The fallback always has an empty code, which is what ComptesAbsents checks. A 404
        // carrying a structured code such as "non-inscrit" keeps that code and is not read as a
        // server without accounts.
        return new ErreurCompteException(reponse.StatusCode, "",
            reponse.StatusCode == HttpStatusCode.NotFound
                ? "Ce serveur ne gère pas les comptes."
                : $"Le serveur a répondu {(int)reponse.StatusCode}.");
    }
}
