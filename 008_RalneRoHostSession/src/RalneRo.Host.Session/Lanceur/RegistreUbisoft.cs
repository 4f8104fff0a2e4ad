/*
 * Lists Ubisoft installs from the launcher's HKLM key, trying WOW6432Node first and the native
 * branch only when that key is missing. Each numbered subkey becomes a FicheUbisoft with its
 * number and InstallDir. Its name comes from the uninstall entry "Uplay Install <number>" through
 * RegistreDesinstallation.NomAffiche, and is null if that entry is absent.
 */
using System.Runtime.Versioning;
using RalneRo.Host.Session.Lanceur.Sources;
using Microsoft.Win32;

namespace RalneRo.Host.Session.Lanceur;

/// <summary>
/// Installations Ubisoft, telles que le lanceur les déclare dans le registre.
/// </summary>
[SupportedOSPlatform("windows")]
public static class RegistreUbisoft
{
    /// <summary>Fiches lisibles des installations que le lanceur annonce.</summary>
    public static IEnumerable<FicheUbisoft> Lire()
    {
        List<FicheUbisoft> fiches = [];
        try
        {
            using var racine =
                Registry.LocalMachine.OpenSubKey(@"SOFTWARE\WOW6432Node\Ubisoft\Launcher\Installs")
                ?? Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Ubisoft\Launcher\Installs");
            if (racine is null)
            {
                return fiches;
            }
            // One try covers the whole loop, so an access error on any subkey stops the scan and
            // returns only the entries already read.
            foreach (var numero in racine.GetSubKeyNames())
            {
                using var install = racine.OpenSubKey(numero);
                if (install is null)
                {
                    continue;
                }
                fiches.Add(
                    new(
                        numero,
                        install.GetValue("InstallDir") as string,
                        RegistreDesinstallation.NomAffiche("Uplay Install " + numero)));
            }
        }
        catch (Exception exception) when (
            exception is System.Security.SecurityException or UnauthorizedAccessException or IOException)
        {
            // Registre illisible : les fiches déjà lues suffisent.
        }
        return fiches;
    }
}
