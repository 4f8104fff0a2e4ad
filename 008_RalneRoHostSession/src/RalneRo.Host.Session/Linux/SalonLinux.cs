using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using RalneRo.Host.Session.Lanceur;
using RalneRo.Host.Session.Lanceur.Sources;

namespace RalneRo.Host.Session.Linux;

/// <summary>
/// Construit les dépendances du salon Linux.
///
/// - Inventaire : la source spéciale, puis Steam. Les sources Steam
///   (bibliothèques VDF, raccourcis) sont réutilisées telles quelles. Ensuite
///   viennent les entrées manuelles. L'emplacement de Steam est cherché dans
///   ses installations connues (native, Debian, Flatpak, Snap). Sans Steam,
///   la source n'inventorie rien.
/// - Jaquettes : réduites avec SkiaSharp et cherchées en ligne chez Steam,
///   puis chez SteamGridDB.
/// - Lancement par xdg-open, processus lus dans /proc.
/// </summary>
[System.Runtime.Versioning.SupportedOSPlatform("linux")]
internal static class SalonLinux
{
    public static DependancesSalon Dependances(string dossierEtat,
        Func<string?>? cleSteamGridDb)
    {
        // Les jaquettes en ligne viennent de Steam. SteamGridDB sert aussi
        // quand une clé est fournie.
        var platesFormes = new Func<IReadOnlyList<IInventaireJeux>>(() =>
        {
            var sources = Sources();
            var tous = new IInventaireJeux[sources.Count + 1];
            var i = 0;
            foreach (var s in sources)
            {
                tous[i++] = s;
            }
            tous[i] = new SourceManuelle(EntreesManuelles.Chemin(dossierEtat));
            return tous;
        });
        var http = JaquettesSteamEnLigne.ClientParDefaut();
        return new DependancesSalon(platesFormes,
            new ReductionJaquetteSkia(),
            new LancementLinux(),
            new ProcessusLinux(),
            JaquettesEnLigne: new CacheJaquettesEnLigne(
                Path.Combine(dossierEtat, "salon-jaquettes"),
                new JaquettesEnSerie(
                    new JaquettesSteamEnLigne(http),
                    new JaquettesSteamGridDb(http, cleSteamGridDb ?? (() => null)))));
    }

    /// <summary>
    /// Les sources d'inventaire de l'hôte : la source spéciale, puis Steam
    /// s'il est installé.
    /// </summary>
    public static IReadOnlyList<IInventaireJeux> Sources()
    {
        var steam = DossierSteam();
        var sources = new List<IInventaireJeux> { new SourceSpeciale(() => steam is not null) };
        if (steam is not null)
        {
            sources.Add(new SourceSteam(steam));
            sources.Add(new SourceRaccourcisSteam(steam));
        }
        return sources;
    }

    /// <summary>
    /// L'installation de Steam pour cet utilisateur. La présence du fichier qui
    /// liste les bibliothèques suffit.
    /// </summary>
    public static string? DossierSteam()
    {
        var maison = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        var donnees = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
        var candidats = new[]
        {
            Path.Combine(!string.IsNullOrWhiteSpace(donnees) ? donnees : Path.Combine(maison, ".local", "share"), "Steam"),
            Path.Combine(maison, ".steam", "steam"),
            Path.Combine(maison, ".steam", "debian-installation"),
            Path.Combine(maison, ".var", "app", "com.valvesoftware.Steam", ".local", "share", "Steam"),
            Path.Combine(maison, "snap", "steam", "common", ".local", "share", "Steam")
        };
        return candidats.FirstOrDefault(c => File.Exists(Path.Combine(c, "steamapps", "libraryfolders.vdf")));
    }
}
