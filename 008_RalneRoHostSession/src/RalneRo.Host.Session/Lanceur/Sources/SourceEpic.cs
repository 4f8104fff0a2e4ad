/*
 * Reads the *.item JSON files at the top level of a folder and turns each one that describes a
 * complete, main, game-category install into a JeuInventorie. Each entry gets an epic: id and a
 * launcher URI. A missing folder yields an empty list. Files that fail with I/O or access errors
 * are skipped, and malformed JSON makes LireManifeste return null. When two manifests share an
 * AppName, only the first one enumerated is kept.
 */
using System.Text.Json;
using RalneRo.Protocol;

namespace RalneRo.Host.Session.Lanceur.Sources;

/// <summary>Jeux Epic Games Store décrits par les manifestes .item du launcher installé.</summary>
public sealed class SourceEpic : IInventaireJeux
{
    private readonly string _dossierManifestes;

    /// <param name="dossierManifestes">Dossier ManifestData de l'Epic Games Launcher installé.</param>
    public SourceEpic(string dossierManifestes)
    {
        ArgumentException.ThrowIfNullOrEmpty(dossierManifestes);
        _dossierManifestes = dossierManifestes;
    }

    public string Nom => "Epic Games";

    public IReadOnlyList<JeuInventorie> Lire()
    {
        if (!Directory.Exists(_dossierManifestes)) return [];
        var jeux = new Dictionary<string, JeuInventorie>(StringComparer.Ordinal);
        foreach (var chemin in Directory.EnumerateFiles(_dossierManifestes, "*.item"))
        {
            JeuInventorie? jeu;
            // Only I/O and access errors are absorbed here; JSON errors are already turned into
            // null inside LireManifeste.
            try { jeu = LireManifeste(File.ReadAllText(chemin)); }
            catch (Exception erreur) when (erreur is IOException or UnauthorizedAccessException) { continue; }
            if (jeu is not null) jeux.TryAdd(jeu.Id, jeu);
        }
        return [.. jeux.Values];
    }

    public static JeuInventorie? LireManifeste(string json)
    {
        try
        {
            // Trailing commas and comments are tolerated, so loosely written manifests still
            // parse.
            using var document = JsonDocument.Parse(json, new JsonDocumentOptions { AllowTrailingCommas = true, CommentHandling = JsonCommentHandling.Skip });
            var racine = document.RootElement;
            if (racine.ValueKind != JsonValueKind.Object) return null;
            var appName = Texte(racine, "AppName");
            var namespaceCatalogue = Texte(racine, "CatalogNamespace");
            var itemCatalogue = Texte(racine, "CatalogItemId");
            var principal = Texte(racine, "MainGameAppName");
            // Rejects entries with an empty AppName, CatalogNamespace or CatalogItemId. It also
            // rejects entries flagged as incomplete installs, entries whose MainGameAppName names
            // a different app, and entries whose categories are not a game.
            if (string.IsNullOrEmpty(appName) || string.IsNullOrEmpty(namespaceCatalogue)
                || string.IsNullOrEmpty(itemCatalogue) || Booleen(racine, "bIsIncompleteInstall")
                || (!string.IsNullOrEmpty(principal) && !string.Equals(principal, appName, StringComparison.Ordinal))
                || !EstUnJeu(racine)) return null;
            var id = $"epic:{appName}";
            var nom = Inventaire.Titre(Texte(racine, "DisplayName"));
            if (nom is null || !IdJeuSalon.EstValide(id)) return null;
            var uri = $"com.epicgames.launcher://apps/{Uri.EscapeDataString(namespaceCatalogue)}%3A{Uri.EscapeDataString(itemCatalogue)}%3A{Uri.EscapeDataString(appName)}?action=launch&silent=true";
            return new JeuInventorie(id, nom, SourceJeu.Epic, new LancementUri(uri), Texte(racine, "InstallLocation"));
        }
        catch (JsonException) { return null; }
    }

    private static bool EstUnJeu(JsonElement racine)
    {
        // A missing or non-array AppCategories counts as a game; otherwise "addons" or "plugins"
        // rejects the entry at once, and "games" must appear for it to be accepted. For example,
        // ["games","addons"] yields false.
        if (!racine.TryGetProperty("AppCategories", out var categories) || categories.ValueKind != JsonValueKind.Array) return true;
        var jeu = false;
        foreach (var element in categories.EnumerateArray())
        {
            var categorie = element.ValueKind == JsonValueKind.String ? element.GetString() : null;
            if (string.Equals(categorie, "addons", StringComparison.OrdinalIgnoreCase)
                || string.Equals(categorie, "plugins", StringComparison.OrdinalIgnoreCase)) return false;
            jeu |= string.Equals(categorie, "games", StringComparison.OrdinalIgnoreCase);
        }
        return jeu;
    }
    private static string? Texte(JsonElement objet, string nom) => objet.TryGetProperty(nom, out var valeur) && valeur.ValueKind == JsonValueKind.String ? valeur.GetString() : null;
    /// <summary>
    /// Only a JSON true literal counts, so the string "true" reads as false.
    /// </summary>
    private static bool Booleen(JsonElement objet, string nom) => objet.TryGetProperty(nom, out var valeur) && valeur.ValueKind == JsonValueKind.True;
}
