using System.Globalization;
using RalneRo.Protocol;

namespace RalneRo.Host.Session.Lanceur.Sources;

/// <summary>
/// Les jeux Steam installés : les manifestes <c>appmanifest_*.acf</c> de chaque
/// bibliothèque (le dossier de Steam, puis celles de <c>libraryfolders.vdf</c>).
/// Un jeu est <c>steam:&lt;appid&gt;</c>, lancé par <c>steam://rungameid/&lt;appid&gt;</c>,
/// avec l'affiche que Steam garde en cache s'il l'a déjà téléchargée.
/// </summary>
public sealed class SourceSteam : IInventaireJeux
{
    /// <summary>Outils que Steam installe comme des jeux : jamais au catalogue.</summary>
    private static readonly string[] PrefixesOutils =
        ["Proton ", "Proton-", "Steam Linux Runtime", "Steamworks Common Redistributables", "Steamworks Shared"];

    /// <summary>Bit « entièrement installé » de <c>StateFlags</c>.</summary>
    private const int Installe = 4;

    private readonly string _dossierSteam;

    public SourceSteam(string dossierSteam)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(dossierSteam);
        _dossierSteam = dossierSteam;
    }

    public string Nom => "Steam";

    public IReadOnlyList<JeuInventorie> Lire()
    {
        var jeux = new Dictionary<string, JeuInventorie>(StringComparer.Ordinal);
        foreach (var bibliotheque in Bibliotheques())
        {
            var steamapps = Path.Combine(bibliotheque, "steamapps");
            List<string> manifestes;
            try
            {
                manifestes = [.. Directory.EnumerateFiles(steamapps, "appmanifest_*.acf")];
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            {
                // Bibliothèque sur un disque absent : on passe à la suivante.
                continue;
            }
            foreach (var manifeste in manifestes)
            {
                if (LireManifeste(manifeste, steamapps) is { } jeu)
                {
                    jeux.TryAdd(jeu.Id, jeu);
                }
            }
        }
        return [.. jeux.Values];
    }

    /// <summary>Le dossier de Steam, puis les bibliothèques déclarées, sans doublon.</summary>
    internal IReadOnlyList<string> Bibliotheques()
    {
        var dossiers = new List<string> { _dossierSteam };
        try
        {
            var racine = Vdf.Lire(File.ReadAllText(Path.Combine(_dossierSteam, "steamapps", "libraryfolders.vdf")));
            var liste = Vdf.Noeud(racine, "libraryfolders") ?? Vdf.Noeud(racine, "LibraryFolders") ?? racine;
            foreach (var (cle, valeur) in liste)
            {
                // Format courant : { "path" "…" } ; ancien format : "1" "D:\\SteamLibrary".
                var chemin = valeur is Dictionary<string, object> noeud ? Vdf.Texte(noeud, "path")
                    : cle.All(char.IsAsciiDigit) ? valeur as string
                    : null;
                if (!string.IsNullOrWhiteSpace(chemin))
                {
                    dossiers.Add(chemin);
                }
            }
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or FormatException)
        {
            // Liste illisible : le dossier de Steam seul.
        }
        return dossiers
            .Select(d => Path.TrimEndingDirectorySeparator(d))
            .Distinct(OperatingSystem.IsWindows() ? StringComparer.OrdinalIgnoreCase : StringComparer.Ordinal)
            .ToList();
    }

    private JeuInventorie? LireManifeste(string manifeste, string steamapps)
    {
        Dictionary<string, object>? etat;
        try
        {
            etat = Vdf.Noeud(Vdf.Lire(File.ReadAllText(manifeste)), "AppState");
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or FormatException)
        {
            return null;
        }
        if (etat is null
            || Vdf.Texte(etat, "appid") is not { Length: > 0 } appId || !appId.All(char.IsAsciiDigit)
            || !int.TryParse(Vdf.Texte(etat, "StateFlags"), NumberStyles.None, CultureInfo.InvariantCulture, out var drapeaux)
            || (drapeaux & Installe) == 0
            || Inventaire.Titre(Vdf.Texte(etat, "name")) is not { } titre
            || PrefixesOutils.Any(p => titre.StartsWith(p, StringComparison.OrdinalIgnoreCase)))
        {
            return null;
        }
        var dossier = Vdf.Texte(etat, "installdir") is { Length: > 0 } installation
            ? Path.Combine(steamapps, "common", installation)
            : null;
        long.TryParse(Vdf.Texte(etat, "LastPlayed"), NumberStyles.None, CultureInfo.InvariantCulture, out var dernierePartie);
        return new JeuInventorie(
            "steam:" + appId,
            titre,
            SourceJeu.Steam,
            new LancementUri("steam://rungameid/" + appId),
            dossier,
            Jaquette(appId),
            dernierePartie);
    }

    /// <summary>L'affiche 600×900 du cache de Steam (ancienne et nouvelle disposition).</summary>
    private string? Jaquette(string appId)
    {
        var cache = Path.Combine(_dossierSteam, "appcache", "librarycache");
        return Inventaire.FichierExistant(Path.Combine(cache, appId + "_library_600x900.jpg"))
               ?? Inventaire.FichierExistant(Path.Combine(cache, appId, "library_600x900.jpg"));
    }
}
