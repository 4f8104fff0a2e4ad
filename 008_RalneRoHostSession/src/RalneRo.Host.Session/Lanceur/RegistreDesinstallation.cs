/*
 * Reads the Windows uninstall entries from three registry places into one flat list, and looks up
 * the display name of a single entry. Lire calls Ajouter three times in a fixed order: HKLM
 * native, HKLM WOW6432Node, then the user hive through InventaireWindows.OuvrirRucheUtilisateur.
 * The list keeps that order and does not merge duplicates, so an entry found under more than one
 * branch appears more than once. Access errors are swallowed per branch and per subkey, so one
 * unreadable key only drops itself.
 */
using System.Runtime.Versioning;
using RalneRo.Host.Session.Lanceur.Sources;
using Microsoft.Win32;

namespace RalneRo.Host.Session.Lanceur;

/// <summary>
/// Registre de désinstallation, lu sous HKLM (branche native et WOW6432Node)
/// et dans la ruche de l’utilisateur. Lecture stricte — aucune écriture.
/// </summary>
[SupportedOSPlatform("windows")]
public static class RegistreDesinstallation
{
    const string Chemin = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall";

    /// <summary>
    /// The root is opened through a delegate so that an exception thrown while opening it is caught
    /// by the outer try, and a null root means the branch does not exist, so nothing is added.
    /// </summary>
    private static void Ajouter(List<FicheDesinstallation> fiches, Func<RegistryKey?> ouvrir)
    {
        try
        {
            using var racine = ouvrir();
            if (racine is null)
            {
                return;
            }
            foreach (var nom in racine.GetSubKeyNames())
            {
                try
                {
                    using var k = racine.OpenSubKey(nom);
                    if (k is not null)
                    {
                        // Each value is read with "as string", so a missing or non-text value
                        // becomes null; a subkey with no DisplayName still yields an entry.
                        fiches.Add(new(
                            nom,
                            k.GetValue("DisplayName") as string,
                            k.GetValue("Publisher") as string,
                            k.GetValue("InstallLocation") as string,
                            k.GetValue("UninstallString") as string));
                    }
                }
                catch (Exception exception) when (exception is System.Security.SecurityException or UnauthorizedAccessException or IOException)
                {
                }
            }
        }
        catch (Exception exception) when (exception is System.Security.SecurityException or UnauthorizedAccessException or IOException)
        {
        }
    }

    /// <summary>Toutes les fiches de désinstallation lisibles du compte courant.</summary>
    public static IReadOnlyList<FicheDesinstallation> Lire()
    {
        var fiches = new List<FicheDesinstallation>();
        Ajouter(fiches, () => Registry.LocalMachine.OpenSubKey(Chemin));
        Ajouter(fiches, () => Registry.LocalMachine.OpenSubKey(@"SOFTWARE\WOW6432Node\Microsoft\Windows\CurrentVersion\Uninstall"));
        Ajouter(fiches, () => InventaireWindows.OuvrirRucheUtilisateur(Chemin));
        return fiches;
    }

    /// <summary>
    /// <c>DisplayName</c> de la fiche sous WOW6432Node, puis sous la branche
    /// native, sinon <see langword="null"/>.
    /// </summary>
    public static string? NomAffiche(string cle)
    {
        // Chemin gets a trailing backslash so that branch plus cle forms a full subkey path, for
        // example Chemin\Uplay Install 7. Only HKLM is searched, and a blank name under
        // WOW6432Node falls through to the native branch.
        foreach (var branche in new[] { @"SOFTWARE\WOW6432Node\Microsoft\Windows\CurrentVersion\Uninstall\", Chemin + @"\" })
        {
            try
            {
                using var k = Registry.LocalMachine.OpenSubKey(branche + cle);
                if (k?.GetValue("DisplayName") is string nom && !string.IsNullOrWhiteSpace(nom))
                {
                    return nom;
                }
            }
            catch (Exception exception) when (exception is System.Security.SecurityException or UnauthorizedAccessException or IOException)
            {
            }
        }
        return null;
    }
}
