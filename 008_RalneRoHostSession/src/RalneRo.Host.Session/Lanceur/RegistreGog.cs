using RalneRo.Host.Session.Lanceur.Sources;
using Microsoft.Win32;

namespace RalneRo.Host.Session.Lanceur;

/// <summary>
/// Les jeux GOG Galaxy du poste, tels qu'ils sont inscrits dans le registre.
/// La ruche n'est lue qu'en lecture seule.
/// </summary>
[System.Runtime.Versioning.SupportedOSPlatform("windows")]
public static class RegistreGog
{
    /// <summary>Installations inscrites sous la clé 32 bits, sinon sous la clé 64 bits.</summary>
    public static IEnumerable<FicheGog> Lire()
    {
        var fiches = new List<FicheGog>();
        try
        {
            // The fallback applies only when the 32-bit key does not exist at all.
            using var racine = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\WOW6432Node\GOG.com\Games")
                ?? Registry.LocalMachine.OpenSubKey(@"SOFTWARE\GOG.com\Games");
            if (racine is null)
            {
                return fiches;
            }
            foreach (var code in racine.GetSubKeyNames())
            {
                // A subkey can disappear between listing and opening, giving null.
                using var jeu = racine.OpenSubKey(code);
                if (jeu is null)
                {
                    continue;
                }
                // A value of a non-string registry type becomes null through "as".
                fiches.Add(new FicheGog(
                    code,
                    jeu.GetValue("gameName") as string,
                    jeu.GetValue("exe") as string,
                    jeu.GetValue("launchParam") as string,
                    jeu.GetValue("workingDir") as string,
                    jeu.GetValue("path") as string,
                    jeu.GetValue("dependsOn") as string));
            }
        }
        catch (Exception e)
            when (e is System.Security.SecurityException or UnauthorizedAccessException or IOException)
        {
            // Ruche absente ou illisible : GOG n'est pas installé ici.
        }
        // After an exception, the games read so far are still returned.
        return fiches;
    }
}
