using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json.Serialization;
using RalneRo.Protocol;

namespace RalneRo.Host.Session.Lanceur;

/// <summary>
/// L'interface SteamGridDB, consultée avec le jeton que l'utilisateur a
/// configuré. Sans jeton, désactivée.
///
/// <b>Elle ne sert que les jeux dont la provenance est Steam.</b>
/// </summary>
public sealed class JaquettesSteamGridDb(HttpClient http, Func<string?> cle) : ISourceJaquettesEnLigne
{
    public const string Api = "https://www.steamgriddb.com/api/v2/";

    /// <summary>Le plafond de poids d'une image téléchargée.</summary>
    private const long PlafondOctets = 4_194_304;

    /// <summary>Grilles verticales 600×900, statiques, en PNG ou JPEG, sans
    /// contenu adulte ni humoristique.</summary>
    internal const string FiltreGrilles =
        "?dimensions=600x900&types=static&mimes=image/png,image/jpeg&nsfw=false&humor=false";

    /// <summary>La clé est lue au moment de la consultation.</summary>
    public bool Active => !string.IsNullOrWhiteSpace(cle());

    public async Task<byte[]?> TelechargerAsync(JeuInventorie jeu, CancellationToken ct)
    {
        if (jeu.Source != SourceJeu.Steam) return null;
        var cleCourante = cle();
        if (string.IsNullOrWhiteSpace(cleCourante)) return null;

        // Par le titre d'abord, par l'appid dérivé si le titre ne donne rien.
        // La recherche donne un jeu SteamGridDB (grids/game), l'appid un jeu Steam (grids/steam).
        var cherche = await ChercherJeuAsync(jeu.Titre, cleCourante, ct).ConfigureAwait(false);
        var route = "game";
        if (cherche is null
            && JaquettesSteamEnLigne.AppIdDepuis(jeu.Id, jeu.Titre) is { } id)
            (cherche, route) = (id, "steam");
        if (cherche is null) return null;

        var reponse = await LireApiAsync<List<Grille>>(
            $"grids/{route}/{cherche.Value}{FiltreGrilles}", cleCourante, ct).ConfigureAwait(false);
        // Seules les adresses du site sont suivies ; un contenu rejeté passe à
        // la suivante.
        foreach (var grille in reponse?.Donnees ?? [])
            if (EstAdresseImage(grille.Url)
                && await LireImageAsync(grille.Url!, ct).ConfigureAwait(false) is { } octets)
                return octets;
        return null;
    }

    internal static bool EstCleValide(string cle) =>
        cle.Length is >= 16 and <= 128 && cle.All(char.IsAsciiLetterOrDigit);

    internal static bool EstAdresseImage(string? adresse) =>
        Uri.TryCreate(adresse, UriKind.Absolute, out var uri)
        && uri.Scheme == Uri.UriSchemeHttps
        && (uri.Host.Equals("steamgriddb.com", StringComparison.OrdinalIgnoreCase)
            || uri.Host.EndsWith(".steamgriddb.com", StringComparison.OrdinalIgnoreCase));

    private async Task<long?> ChercherJeuAsync(string titre, string cle, CancellationToken ct)
    {
        var reponse = await LireApiAsync<List<JeuSgdb>>(
            $"search/autocomplete/{Uri.EscapeDataString(titre)}", cle, ct).ConfigureAwait(false);
        var candidats = reponse?.Donnees?.Where(j => j.Nom is not null).ToList() ?? [];
        // Le nom voulu, puis à défaut la forme sans édition.
        var voulu = JaquettesSteamEnLigne.Normaliser(titre);
        var base_ = JaquettesSteamEnLigne.SansEdition(voulu);
        return (candidats.FirstOrDefault(j => JaquettesSteamEnLigne.Normaliser(j.Nom) == voulu)
             ?? candidats.FirstOrDefault(j => JaquettesSteamEnLigne.SansEdition(JaquettesSteamEnLigne.Normaliser(j.Nom)) == base_))?.Id;
    }

    private async Task<Reponse<T>?> LireApiAsync<T>(string chemin, string cle, CancellationToken ct)
    {
        using var requete = new HttpRequestMessage(HttpMethod.Get, Api + chemin);
        requete.Headers.Authorization = new AuthenticationHeaderValue("Bearer", cle);
        using var reponse = await http.SendAsync(requete, ct).ConfigureAwait(false);
        if (!reponse.IsSuccessStatusCode) return null;
        var donnees = await reponse.Content.ReadFromJsonAsync<Reponse<T>>(ct).ConfigureAwait(false);
        return donnees is { Succes: true } ? donnees : null;
    }

    /// <summary>Au-delà du plafond, la réponse est écartée : d'abord sur la
    /// longueur annoncée, avant de lire le corps, puis sur les octets reçus,
    /// qui doivent former une image.</summary>
    private async Task<byte[]?> LireImageAsync(string adresse, CancellationToken ct)
    {
        using var reponse = await http.GetAsync(adresse, HttpCompletionOption.ResponseHeadersRead, ct)
            .ConfigureAwait(false);
        if (!reponse.IsSuccessStatusCode || reponse.Content.Headers.ContentLength > PlafondOctets)
            return null;
        var octets = await reponse.Content.ReadAsByteArrayAsync(ct).ConfigureAwait(false);
        return octets.Length > 0 && octets.Length <= PlafondOctets
            && JaquettesSteamEnLigne.EstImage(octets) ? octets : null;
    }

    /// <summary>Le corps de l'API, sa clé <code>data</code> portant l'objet
    /// utile.</summary>
    private sealed class Reponse<T>
    {
        [JsonPropertyName("success")] public bool Succes { get; set; }
        [JsonPropertyName("data")] public T? Donnees { get; set; }
    }

    private sealed class JeuSgdb
    {
        [JsonPropertyName("id")] public long Id { get; set; }
        [JsonPropertyName("name")] public string? Nom { get; set; }
    }

    private sealed class Grille
    {
        [JsonPropertyName("url")] public string? Url { get; set; }
    }
}
