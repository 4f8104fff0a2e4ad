using System.Runtime.Versioning;
using RalneRo.Host.Session.Lanceur.Sources;
using Microsoft.Win32;

namespace RalneRo.Host.Session.Lanceur;

/// <summary>
/// Lecture seule des paquets de jeu Xbox : dépôt AppModel du compte ouvert,
/// puis bibliothèques des lecteurs fixes. Un paquet du dépôt n’est retenu que
/// s’il porte un <c>MicrosoftGame.config</c>.
/// </summary>
[SupportedOSPlatform("windows")]
public static class PaquetsXboxWindows
{
    private const string Depot =
        @"Software\Classes\Local Settings\Software\Microsoft\Windows\CurrentVersion\AppModel\Repository\Packages";

    /// <summary>
    /// Paquets de jeu du dépôt du compte ouvert (hors dossier Windows), puis
    /// ceux de tous les lecteurs fixes prêts.
    /// </summary>
    public static IEnumerable<PaquetXbox> Lire()
    {
        var vus = new List<PaquetXbox>();
        var windows = Environment.GetFolderPath(Environment.SpecialFolder.Windows);
        try
        {
            using var depot = InventaireWindows.OuvrirClassesUtilisateur(Depot);
            // When the key cannot be opened the loop runs over nothing, so depot is non-null
            // inside it.
            foreach (var nom in depot?.GetSubKeyNames() ?? [])
            {
                try
                {
                    using var cle = depot.OpenSubKey(nom);
                    // Paquets système sous le dossier Windows et paquets sans
                    // MicrosoftGame.config écartés.
                    if (cle?.GetValue("PackageRootFolder") as string is not { } racine
                        || string.IsNullOrWhiteSpace(racine)
                        || (windows.Length > 0
                            && racine.StartsWith(windows, StringComparison.OrdinalIgnoreCase))
                        || !File.Exists(Path.Combine(racine, "MicrosoftGame.config")))
                    {
                        continue;
                    }
                    vus.Add(new(
                        racine,
                        SourceXbox.FamilleDepuisNomComplet(nom),
                        cle.GetValue("DisplayName") as string));
                }
                catch (Exception exception) when (exception is System.Security.SecurityException or UnauthorizedAccessException or IOException or ArgumentException)
                {
                }
            }
        }
        catch (Exception exception) when (exception is System.Security.SecurityException or UnauthorizedAccessException or IOException)
        {
        }
        // Drives are scanned even when the registry part failed. Nothing removes a package that
        // both sources list.
        foreach (var lecteur in DriveInfo.GetDrives())
        {
            try
            {
                // Drives that are not ready or not fixed are never read, and a drive that fails
                // while being read is skipped.
                if (lecteur.DriveType == DriveType.Fixed && lecteur.IsReady)
                {
                    vus.AddRange(BibliothequesXbox.Paquets(lecteur.RootDirectory.FullName));
                }
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
            {
                // Lecteur illisible : on passe au suivant.
            }
        }
        return vus;
    }
}
