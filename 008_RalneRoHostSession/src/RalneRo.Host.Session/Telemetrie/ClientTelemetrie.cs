/*
 * Handles host telemetry over HTTP with the account server. InscrireAsync must succeed first: it
 * fetches a challenge, combines the server's 32-byte public key with the caller's shared-secret
 * function into a proof, and posts the registration. EnvoyerAsync and DetacherAsync then
 * authenticate with a bearer token. Every call shares one static HttpClient. The exception types
 * each method catches become a reason string, an outcome or false instead of propagating.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Security.Cryptography;
using RalneRo.Protocol.Comptes;
using RalneRo.Protocol.Telemetrie;

namespace RalneRo.Host.Session.Telemetrie;

/// <summary>Client HTTP du serveur de comptes côté hôte pour la télémétrie
/// (FENLEREN_telemetrie.md §5-6) : l'enrôlement par défi, puis les envois et le
/// détachement avec le jeton rendu.</summary>
internal static class ClientTelemetrie
{
    /// <summary>
    /// One client for the whole process, so the 20-second timeout and the User-Agent header apply
    /// to every request.
    /// </summary>
    private static readonly HttpClient Http = CreerClient();

    private static HttpClient CreerClient() => new()
    {
        Timeout = TimeSpan.FromSeconds(20),
        DefaultRequestHeaders = { UserAgent = { new ProductInfoHeaderValue("RalneRo", VersionApplication.Courte) } }
    };

    /// <summary>
    /// The route is appended as text to ServeurComptes.Courant, with no separator added.
    /// </summary>
    private static Uri Adresse(string route) => new(ServeurComptes.Courant + route);

    /// <summary>L'enrôlement complet : réclame le défi, dérive la preuve (le
    /// secret ne quitte pas la machine), inscrit. Renvoie le rendu du serveur
    /// ou le motif du refus.</summary>
    public static async Task<(InscriptionTelemetrieReponse? Inscription, string? Motif)> InscrireAsync(
        string machineId, string nom, string cleMachinePublique,
        Func<byte[], byte[]> secretPartage, CancellationToken ct)
    {
        try
        {
            using var defi = await Http.PostAsync(Adresse("/api/telemetrie/defi"), content: null, ct);
            if (!defi.IsSuccessStatusCode)
            {
                return (null, await MotifAsync(defi, ct));
            }

            var reponseDefi = await defi.Content.ReadFromJsonAsync<DefiTelemetrieReponse>(ct);
            // A missing key becomes an empty string and decodes to an empty array, so the length
            // check rejects it. Malformed base64 throws a FormatException, which the catch below
            // turns into a reason.
            var clePublique = Convert.FromBase64String(reponseDefi?.ClePublique ?? "");
            if (reponseDefi is null || clePublique.Length != 32)
            {
                return (null, "défi illisible");
            }

            // The caller derives the shared secret from the server key, so the secret itself is
            // never sent.
            byte[] partage = secretPartage(clePublique);
            string preuve;
            try
            {
                preuve = Convert.ToBase64String(PreuveTelemetrie.Calculer(partage, reponseDefi.Defi, machineId));
            }
            finally
            {
                // The derived secret is wiped even if computing the proof throws.
                CryptographicOperations.ZeroMemory(partage);
            }

            using var inscription = await Http.PostAsJsonAsync(Adresse("/api/telemetrie/inscrire"),
                new InscriptionTelemetrieRequete(machineId, nom, cleMachinePublique, reponseDefi.Defi, preuve), ct);
            if (!inscription.IsSuccessStatusCode)
            {
                return (null, await MotifAsync(inscription, ct));
            }

            // A body that is JSON null yields (null, null): no registration and no reason.
            var recu = await inscription.Content.ReadFromJsonAsync<InscriptionTelemetrieReponse>(ct);
            return (recu, null);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or System.Text.Json.JsonException or FormatException)
        {
            // TaskCanceledException covers both the 20-second timeout and cancellation by the
            // caller, so both are reported as an unreachable server.
            return (null, $"serveur de compte injoignable ({ex.Message})");
        }
    }

    private static async Task<string> MotifAsync(HttpResponseMessage reponse, CancellationToken ct)
    {
        try
        {
            // Any failure to read the error body is swallowed and only the status code is kept.
            // For example, a 403 with an error body gives "HTTP 403 Code : Erreur".
            var erreur = await reponse.Content.ReadFromJsonAsync<ErreurCompte>(ct);
            if (erreur is not null)
            {
                return $"HTTP {(int)reponse.StatusCode} {erreur.Code} : {erreur.Erreur}";
            }
        }
        catch (Exception)
        {
        }

        return $"HTTP {(int)reponse.StatusCode}";
    }

    /// <summary>Un envoi d'instantané. Le jeton voyage en <c>Authorization:
    /// Bearer</c> — jamais dans l'URL, qui finit toujours dans un journal
    /// (FENLEREN_telemetrie.md §6).</summary>
    /// <returns>L'issue, l'intervalle qu'impose le serveur, et le motif de
    /// l'échec le cas échéant.</returns>
    public static async Task<(IssueEnvoi Issue, int IntervalleSecondes, string? Motif)> EnvoyerAsync(
        string jeton, InstantaneTelemetrie instantane, CancellationToken ct)
    {
        try
        {
            using var requete = new HttpRequestMessage(HttpMethod.Post, Adresse("/api/telemetrie"))
            {
                Content = JsonContent.Create(instantane)
            };
            requete.Headers.Authorization = new AuthenticationHeaderValue("Bearer", jeton);
            using var reponse = await Http.SendAsync(requete, ct);

            switch (reponse.StatusCode)
            {
                case HttpStatusCode.OK:
                    var ok = await reponse.Content.ReadFromJsonAsync<EnvoiTelemetrieReponse>(ct);
                    // A missing body or interval becomes 0 before BornerIntervalle applies its
                    // bounds.
                    return (IssueEnvoi.Accepte, LimitesTelemetrie.BornerIntervalle(ok?.IntervalleSecondes ?? 0), null);
                case HttpStatusCode.Unauthorized:
                    // Outcomes other than acceptance use a fixed 60-second interval instead of a
                    // server value.
                    return (IssueEnvoi.JetonInconnu, 60, null);
                default:
                    return (IssueEnvoi.Echec, 60, $"HTTP {(int)reponse.StatusCode}");
            }
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or System.Text.Json.JsonException)
        {
            // The exception message becomes the reason, with the same 60-second interval as an
            // HTTP failure.
            return (IssueEnvoi.Echec, 60, ex.Message);
        }
    }

    /// <summary>Le détachement de la machine (FENLEREN_telemetrie.md §5) : un
    /// jeton déjà inconnu du serveur compte comme détaché.</summary>
    public static async Task<bool> DetacherAsync(string jeton, CancellationToken ct)
    {
        try
        {
            using var requete = new HttpRequestMessage(HttpMethod.Delete, Adresse("/api/telemetrie"));
            requete.Headers.Authorization = new AuthenticationHeaderValue("Bearer", jeton);
            using var reponse = await Http.SendAsync(requete, ct);
            // A 401 counts as detached because the server no longer knows the token.
            return reponse.IsSuccessStatusCode || reponse.StatusCode == HttpStatusCode.Unauthorized;
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        {
            // Only network errors and timeouts or cancellation yield false; any other exception
            // reaches the caller.
            return false;
        }
    }
}
