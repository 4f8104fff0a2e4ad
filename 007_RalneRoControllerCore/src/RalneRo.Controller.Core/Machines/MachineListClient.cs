using System.Net.Http.Json;
using System.Text.Json;
using RalneRo.Protocol.Control;
using RalneRo.Protocol.Decouverte;
using RalneRo.Protocol.Relais;

namespace RalneRo.Controller.Core.Machines;

/// <summary>
/// Client REST des serveurs RalneRo. Deux roles : <b>lister</b> les machines (profils visibles par le droit) et
/// obtenir le <b>jeton viewer</b> a presenter au relais pour une session de controle.
/// </summary>
public sealed class MachineListClient
{
    private readonly HttpClient _http;

    public const string CheminMachinesRelais = "/api/machines";

    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);

    public MachineListClient(HttpClient? httpClient = null)
    {
        _http = httpClient ?? new HttpClient { Timeout = TimeSpan.FromSeconds(10) };
    }

    /// <remarks>Requete <c>/api/machines?ids=…</c>, lots de 100 ids : au-dela l'URL depasserait les limites courantes.</remarks>
    public Task<IReadOnlyList<ProfilMachine>> ListerMachinesAsync(
        string serveurUrl, IEnumerable<string> memorises, CancellationToken ct)
        => ListerSurAsync(serveurUrl, CheminMachinesRelais, memorises, ct);

    /// <summary>
    /// Les machines visibles du serveur configure, a defaut celles du serveur comptes, partitionnees
    /// avec les ids memorises (cf. <see cref="SelectionMachines.Choisir"/>).
    /// </summary>
    public async Task<ListeMachines> ListerMachinesAvecRepliAsync(
        string? serveurConfigure, string? serveurComptes, IEnumerable<string> memorises, CancellationToken ct)
    {
        var memo = memorises.ToArray();

        var visibles = serveurConfigure is not null
            ? await ListerMachinesAsync(serveurConfigure, memo, ct).ConfigureAwait(false)
            : serveurComptes is not null
                ? await ListerMachinesAsync(serveurComptes, memo, ct).ConfigureAwait(false)
                : Array.Empty<ProfilMachine>();

        var (accessibles, memoInconnus) = SelectionMachines.Choisir(visibles, memo);
        return new ListeMachines(accessibles, serveurConfigure ?? serveurComptes ?? "", serveurConfigure is null && serveurComptes is not null);
    }

    /// <summary>
    /// Le <b>poste local</b> (<c>GET /api/poste</c>, <see cref="AccesLocal.RoutePoste"/>) tel que le decrit son serveur local.
    /// Reseau/timeout/HTTP non-2xx/reponse illisible → <c>null</c> : aucun RalneRo ne repond a cette adresse.
    /// </summary>
    public async Task<PosteLocalInfo?> PosteLocalAsync(string urlServeur, CancellationToken ct)
    {
        try
        {
            using var reponse = await _http.GetAsync(
                NouveauUri(urlServeur, AccesLocal.RoutePoste), HttpCompletionOption.ResponseContentRead, ct).ConfigureAwait(false);
            reponse.EnsureSuccessStatusCode();
            return await reponse.Content.ReadFromJsonAsync<PosteLocalInfo>(JsonOptions, ct).ConfigureAwait(false);
        }
        catch (Exception e) when (e is HttpRequestException or OperationCanceledException or JsonException or UriFormatException)
        {
            return null;
        }
    }

    /// <summary>
    /// Un seul profil, l'actif peut etre absent (null). 404 n'est pas une erreur : c'est la reponse
    /// utile « la machine n'existe pas ».
    /// </summary>
    public async Task<ProfilMachine?> EtatMachineAsync(string serveurUrl, string machineId, CancellationToken ct)
    {
        var uri = NouveauUri(serveurUrl, "/api/machines/" + Uri.EscapeDataString(machineId));
        using var reponse = await _http.GetAsync(uri, HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false);
        if (reponse.StatusCode == System.Net.HttpStatusCode.NotFound) return null;
        await LeverSiErreurAsync(reponse, ct).ConfigureAwait(false);
        return await reponse.Content.ReadFromJsonAsync<ProfilMachine>(JsonOptions, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Lot (<c>GET {cheminBase}?ids=…</c>) sur un serveur DONNE : seuls les ids de 9 chiffres sont
    /// transmis, par lots de 100. Sans id valide, un seul appel est fait sans <c>ids</c>.
    /// </summary>
    private async Task<IReadOnlyList<ProfilMachine>> ListerSurAsync(
        string serveurUrl, string cheminBase, IEnumerable<string> memorises, CancellationToken ct)
    {
        var ids = memorises
            .Where(id => id.Length == 9 && id.All(char.IsAsciiDigit))
            .Distinct(StringComparer.Ordinal)
            .ToArray();

        var resultat = new Dictionary<string, ProfilMachine>(StringComparer.Ordinal);
        var lots = Math.Max(1, (ids.Length + 100 - 1) / 100);
        for (var lot = 0; lot < lots; lot++)
        {
            var chemin = cheminBase;
            var idsDuLot = ids.Skip(lot * 100).Take(100).ToArray();
            if (idsDuLot.Length > 0) chemin += "?ids=" + string.Join(',', idsDuLot);

            var uri = NouveauUri(serveurUrl, chemin);
            using var reponse = await _http.GetAsync(uri, HttpCompletionOption.ResponseHeadersRead, ct);
            await LeverSiErreurAsync(reponse, ct);
            var page = await reponse.Content
                .ReadFromJsonAsync<List<ProfilMachine>>(JsonOptions, ct) ?? [];
            foreach (var m in page) resultat.TryAdd(m.MachineId, m);
        }

        return [.. resultat.Values];
    }

    /// <summary>
    /// Jeton viewer pour une session. Sans <paramref name="jetonDroits"/> : requete anonyme.
    /// Avec : requete authentifiee (Bearer), la prise eventuelle est transmise dans l'en-tete
    /// <c>X-RalneRo-Prise</c>.
    /// </summary>
    public async Task<string> ObtenirJetonViewerAsync(
        string serveurUrl, string machineId, CancellationToken ct,
        string? jetonDroits = null, string? prise = null)
    {
        var uri = NouveauUri(serveurUrl, "/api/machines/" + Uri.EscapeDataString(machineId) + "/token-viewer");
        using var requete = new HttpRequestMessage(HttpMethod.Get, uri);
        if (jetonDroits is not null)
        {
            requete.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", jetonDroits);
            if (!string.IsNullOrEmpty(prise))
                requete.Headers.TryAddWithoutValidation("X-RalneRo-Prise", prise);
        }
        using var reponse = await _http.SendAsync(
            requete, HttpCompletionOption.ResponseHeadersRead, ct);
        await LeverSiErreurAsync(reponse, ct);

        using var doc = JsonDocument.Parse(await reponse.Content.ReadAsStringAsync(ct));
        // Le relais repond « token », le serveur local d'un poste (AccesLocal) « jeton ».
        if (!doc.RootElement.TryGetProperty("token", out var token) && !doc.RootElement.TryGetProperty("jeton", out token)
            || token.ValueKind != JsonValueKind.String)
            throw new ApiServeurException(reponse.StatusCode, "Réponse de jeton viewer sans champ « token ».");

        return token.GetString()!;
    }

    /// <summary>
    /// Demande d'allocation UDP (<c>POST /api/udp/allocation</c>), authentifiee par
    /// <paramref name="jetonDroits"/> (Bearer). Reponse vide ou illisible → <see cref="ApiServeurException"/>.
    /// </summary>
    public async Task<AllocationUdpReponse> DemanderAllocationUdpAsync(
        string relaisUrl, DemandeAllocationUdp demande, string jetonDroits, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(demande);
        ArgumentException.ThrowIfNullOrWhiteSpace(jetonDroits);

        using var requete = new HttpRequestMessage(HttpMethod.Post, NouveauUri(relaisUrl, "/api/udp/allocation"))
        {
            Content = JsonContent.Create(demande, options: JsonOptions),
        };
        requete.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", jetonDroits);
        using var reponse = await _http.SendAsync(
            requete, HttpCompletionOption.ResponseHeadersRead, ct);

        await LeverSiErreurAsync(reponse, ct);
        try
        {
            return await reponse.Content
                .ReadFromJsonAsync<AllocationUdpReponse>(JsonOptions, ct)
                ?? throw new ApiServeurException(reponse.StatusCode, "Réponse d'allocation vide.");
        }
        catch (JsonException)
        {
            throw new ApiServeurException(reponse.StatusCode, "Réponse d'allocation illisible.");
        }
    }

    /// <summary>
    /// Calcule l'URL WebSocket du relais a partir de l'URL du serveur (http(s)://... -> ws(s)://...),
    /// le chemin etant fourni par <see cref="RoutesRelais"/>.
    ///
    /// <paramref name="sessionWindows"/> : transmis tel quel a <see cref="RoutesRelais"/> — null = defaut du serveur.
    /// </summary>
    public static Uri UrlWebSocket(string serveurUrl, string machineId, string jeton, int? sessionWindows = null)
    {
        var basee = NouveauUri(serveurUrl, "/");
        var schema = basee.Scheme switch
        {
            "https" or "wss" => "wss",
            "http" or "ws" => "ws",
            _ => throw new UriFormatException($"Schéma « {basee.Scheme} » non supporté (http/https attendus)."),
        };

        return new Uri($"{schema}://{basee.Authority}{RoutesRelais.CheminViewer(machineId, jeton, sessionWindows)}");
    }

    private static Uri NouveauUri(string serveurUrl, string chemin)
    {
        if (!Uri.TryCreate(serveurUrl, UriKind.Absolute, out var basee) ||
            basee.Scheme is not ("http" or "https" or "ws" or "wss"))
            throw new UriFormatException($"Url de serveur invalide : « {serveurUrl} » (http:// ou https:// attendu).");

        return new Uri(basee, chemin);
    }

    private static async Task LeverSiErreurAsync(HttpResponseMessage reponse, CancellationToken ct)
    {
        if (reponse.IsSuccessStatusCode) return;

        // Lit le corps comme chaine d'abord, puis tente le JSON : une reponse d'erreur en text/plain
        // ne doit pas masquer le code HTTP.
        var corps = "";
        try { corps = await reponse.Content.ReadAsStringAsync(ct); }
        catch (Exception e) when (e is HttpRequestException or IOException) { /* corps indisponible ; le message reste utile */ }

        var code = "";
        var message = "";
        try
        {
            using var doc = JsonDocument.Parse(corps);
            if (doc.RootElement.ValueKind == JsonValueKind.Object)
            {
                code = Texte(doc.RootElement, "code");
                message = Texte(doc.RootElement, "erreur");
            }
        }
        catch (JsonException) { /* corps non-JSON (proxy, 502 texte) : on retombe sur le code HTTP */ }

        var apercu = corps.Length > 200 ? corps[..200] : corps;
        throw new ApiServeurException(
            reponse.StatusCode,
            apercu is { Length: > 0 }
                ? $"{(int)reponse.StatusCode} — {apercu}"
                : $"Le serveur a répondu {(int)reponse.StatusCode}.")
        {
            CodeErreur = code,
            MessageServeur = message,
        };
    }

    private static string Texte(JsonElement objet, string champ)
        => objet.TryGetProperty(champ, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() ?? "" : "";
}
