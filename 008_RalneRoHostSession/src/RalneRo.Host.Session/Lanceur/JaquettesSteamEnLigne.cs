using RalneRo.Protocol;
using System.Globalization;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json.Serialization;

namespace RalneRo.Host.Session.Lanceur;

/// <summary>
/// Jaquettes depuis le magasin Steam, pour les jeux dont aucun launcher
/// installé n'a apporté d'icône.
/// </summary>
public sealed class JaquettesSteamEnLigne : ISourceJaquettesEnLigne
{
    /// <summary>Réponse de la recherche du magasin Steam.</summary>
    private sealed class ResultatsBoutique
    {
        [JsonPropertyName("items")]
        public List<ElementBoutique>? Elements { get; set; }
    }

    private sealed class ElementBoutique
    {
        [JsonPropertyName("id")]
        public long Id { get; set; }

        [JsonPropertyName("name")]
        public string? Nom { get; set; }
    }

    /// <summary>
    /// Taille maximale acceptée d'une image : une vignette du magasin pèse
    /// quelques centaines de Kio.
    /// </summary>
    public const int TailleMax = 4 * 1024 * 1024;

    /// <summary>
    /// Suffixes d'édition écartés du titre normalisé avant la seconde
    /// comparaison. Aucune recherche floue : « Baldur's Gate » reste distinct
    /// de « Baldur's Gate 3 », mais « Doom Definitive Edition » retrouve bien
    /// la fiche « Doom ».
    /// </summary>
    private static readonly string[] SuffixesEdition =
    [
        "gameoftheyearedition",
        "gotyedition",
        "goty",
        "remastered",
        "definitiveedition",
        "completeedition",
        "enhancededition",
        "deluxeedition",
        "ultimateedition",
        "standardedition",
        "directorscut",
    ];

    private readonly HttpClient _http;

    /// <summary>Crée la source autour d'un client HTTP fourni par l'agent.</summary>
    public JaquettesSteamEnLigne(HttpClient http)
    {
        _http = http;
    }

    /// <summary>
    /// Client de production : dix secondes au plus, identité RalneRo dans
    /// l'en-tête User-Agent.
    /// </summary>
    public static HttpClient ClientParDefaut()
    {
        var http = new HttpClient
        {
            Timeout = TimeSpan.FromSeconds(10),
        };
        http.DefaultRequestHeaders.UserAgent.ParseAdd("RalneRo-Salon/1.0");
        return http;
    }

    /// <summary>
    /// L'affiche du jeu : l'appid vient de l'identifiant pour un jeu Steam,
    /// sinon d'une recherche par titre dans le magasin. <c>null</c> si rien
    /// n'est trouvé ou si le réseau fait défaut.
    /// </summary>
    public async Task<byte[]?> TelechargerAsync(JeuInventorie jeu, CancellationToken ct)
    {
        try
        {
            var appId = jeu.Source == SourceJeu.Steam && jeu.Id.StartsWith("steam:", StringComparison.Ordinal)
                ? jeu.Id["steam:".Length..]
                : await ChercherAppIdAsync(jeu.Titre, ct).ConfigureAwait(false);
            if (appId is null || !appId.All(char.IsAsciiDigit))
            {
                return null;
            }
            // L'affiche en double résolution d'abord, puis la simple.
            foreach (var gabarit in new[] { "library_600x900_2x.jpg", "library_600x900.jpg" })
            {
                var octets = await LireImageAsync(
                        "https://cdn.cloudflare.steamstatic.com/steam/apps/" + appId + "/" + gabarit, ct)
                    .ConfigureAwait(false);
                if (octets is not null)
                {
                    return octets;
                }
            }
            return null;
        }
        catch (Exception e)
            when (e is HttpRequestException or TaskCanceledException or System.Text.Json.JsonException
                   or NotSupportedException)
        {
            return null;
        }
    }

    /// <summary>
    /// L'appid d'un jeu Steam lu dans son identifiant <c>steam:&lt;appid&gt;</c> ;
    /// <c>null</c> pour tout autre identifiant (le titre ne sert qu'à la recherche).
    /// </summary>
    public static long? AppIdDepuis(string id, string titre)
        => id.StartsWith("steam:", StringComparison.Ordinal)
           && long.TryParse(id.AsSpan("steam:".Length), NumberStyles.None, CultureInfo.InvariantCulture, out var appId)
            ? appId
            : null;

    /// <summary>
    /// L'appid par recherche du titre dans le magasin Steam : le premier
    /// résultat dont le titre normalisé est identique, sinon le premier dont
    /// le titre sans suffixe d'édition correspond. <c>null</c> si aucun.
    /// </summary>
    private async Task<string?> ChercherAppIdAsync(string titre, CancellationToken ct)
    {
        var resultats = await _http.GetFromJsonAsync<ResultatsBoutique>(
                "https://store.steampowered.com/api/storesearch/?term=" + Uri.EscapeDataString(titre)
                + "&l=french&cc=FR", ct)
            .ConfigureAwait(false);
        var voulu = Normaliser(titre);
        var base_ = SansEdition(voulu);
        var elements = resultats?.Elements?
            .Where(e => e.Nom is not null)
            .ToList() ?? new List<ElementBoutique>();
        var trouve = elements.FirstOrDefault(e => Normaliser(e.Nom!) == voulu)
            ?? elements.FirstOrDefault(e => SansEdition(Normaliser(e.Nom!)) == base_);
        return trouve?.Id.ToString(CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Titre base retiré d'un SEUL bonus d'edition, jamais par recherche
    /// floue : renvoie l'argument s'il n'en porte aucun.
    /// </summary>
    internal static string SansEdition(string normalise)
    {
        foreach (var suffixe in SuffixesEdition)
        {
            if (normalise.Length > suffixe.Length && normalise.EndsWith(suffixe, StringComparison.Ordinal))
            {
                return normalise[..^suffixe.Length];
            }
        }
        return normalise;
    }

    private async Task<byte[]?> LireImageAsync(string adresse, CancellationToken ct)
    {
        using var reponse = await _http.GetAsync(adresse, HttpCompletionOption.ResponseHeadersRead, ct)
            .ConfigureAwait(false);
        if (!reponse.IsSuccessStatusCode || reponse.Content.Headers.ContentLength > TailleMax)
        {
            // Code non-2XX du CDN (fiche sans affiche, 403, 5XX) ou image
            // annoncée trop lourde : pas d'affiche.
            return null;
        }
        var octets = await reponse.Content.ReadAsByteArrayAsync(ct).ConfigureAwait(false);
        return octets.Length > 0 && octets.Length <= TailleMax && EstImage(octets)
            ? octets
            : null;
    }

    /// <summary>
    /// JPEG ou PNG : seuls ces deux formats sont attendus, et un autre contenu
    /// trahit le plus souvent une page d'erreur.
    /// </summary>
    internal static bool EstImage(ReadOnlySpan<byte> octets)
    {
        return octets.Length > 3 && octets[0] == 0xFF && octets[1] == 0xD8 && octets[2] == 0xFF
               || octets.Length > 4 && octets[0] == 0x89 && octets[1] == 0x50 && octets[2] == 0x4E && octets[3] == 0x47;
    }

    /// <summary>Minuscules sans accents ni ponctuation : « NieR:Automata » et « NieR Automata » se rejoignent.</summary>
    internal static string Normaliser(string titre)
    {
        var decompose = titre.Normalize(NormalizationForm.FormD);
        var sortie = new StringBuilder(decompose.Length);
        foreach (var lettre in decompose)
        {
            if (char.IsLetterOrDigit(lettre) && CharUnicodeInfo.GetUnicodeCategory(lettre) != UnicodeCategory.NonSpacingMark)
            {
                sortie.Append(char.ToLowerInvariant(lettre));
            }
        }
        return sortie.ToString();
    }
}
