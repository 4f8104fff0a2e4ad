using RalneRo.Host.Session.Lanceur.Sources;
using Microsoft.Win32;

namespace RalneRo.Host.Session.Lanceur;

/// <summary>
/// Résolution d’une référence de registre de la forme <c>RUCHE\chemin\valeur</c>.
/// Seules HKEY_LOCAL_MACHINE et HKEY_CURRENT_USER sont lues, et en lecture
/// seule : une autre ruche ne résout jamais rien.
/// </summary>
[System.Runtime.Versioning.SupportedOSPlatform("windows")]
public static class RegistreEa
{
    /// <summary>
    /// Valeur texte de la référence, cherchée en vue 64 bits d’abord, puis 32.
    /// Une clé absente sous l’une des vues n’empêche pas de chercher sous l’autre.
    /// </summary>
    public static string? Resoudre(string reference)
    {
        var separateur = reference.IndexOf('\\');
        var dernier = reference.LastIndexOf('\\');
        // Needs a hive, a path and a value name, so at least two backslashes, the first not
        // leading. Example: "HKEY_CURRENT_USER\A\B\C" gives path "A\B" and value "C".
        if (separateur <= 0 || dernier <= separateur)
        {
            return null;
        }
        // Only full hive names match, case-insensitively; abbreviated forms return null.
        var ruche = reference[..separateur].ToUpperInvariant() switch
        {
            "HKEY_LOCAL_MACHINE" => RegistryHive.LocalMachine,
            "HKEY_CURRENT_USER" => RegistryHive.CurrentUser,
            _ => (RegistryHive?)null,
        };
        if (ruche is null)
        {
            return null;
        }
        var chemin = reference[(separateur + 1)..dernier];
        var valeur = reference[(dernier + 1)..];
        foreach (var vue in new[] { RegistryView.Registry64, RegistryView.Registry32 })
        {
            try
            {
                // For the current user the view is ignored, so the same key is read on both
                // passes.
                using var cle = ruche == RegistryHive.CurrentUser
                    ? InventaireWindows.OuvrirRucheUtilisateur(chemin)
                    : RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, vue)
                        .OpenSubKey(chemin);
                // A blank value counts as absent, so the other view is still tried.
                if (cle?.GetValue(valeur) is string texte && !string.IsNullOrWhiteSpace(texte))
                {
                    return texte;
                }
            }
            catch (Exception exception) when (
                exception is System.Security.SecurityException or UnauthorizedAccessException or IOException)
            {
                // Clé absente ou illisible sous cette vue : l’autre peut convenir.
            }
        }
        return null;
    }
}
