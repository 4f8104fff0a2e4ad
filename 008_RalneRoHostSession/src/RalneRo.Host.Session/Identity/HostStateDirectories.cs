/*
 * Chooses the host state folder: a non-blank override variable as given, then a RalneRo subfolder
 * of ProgramData if a test write succeeds, then one under AppData, finally one under local
 * application data. The parameterless Resoudre feeds the real environment to the three-argument
 * overload.
 */
namespace RalneRo.Host.Session.Identity;

/// <summary>
/// Résolution du dossier d'état de l'hôte.
/// Priorité (CDC §9) : <see cref="VariableEnvironnement"/> →
/// <c>%PROGRAMDATA%\MGSDesk</c> s'il est inscriptible →
/// <c>%APPDATA%\MGSDesk</c> → profil local.
/// </summary>
public static class HostStateDirectories
{
    /// <summary>Variable d'environnement surchargeant tout le reste.</summary>
    public const string VariableEnvironnement = "RALNERO_STATE_DIR";

    /// <summary>Nom du sous-dossier.</summary>
    public const string NomSousDossier = "RalneRo";

    /// <summary>Résolution à partir de l'environnement réel.</summary>
    public static string Resoudre()
        => Resoudre(
            Environment.GetEnvironmentVariable(VariableEnvironnement),
            Environment.GetEnvironmentVariable("PROGRAMDATA"),
            Environment.GetEnvironmentVariable("APPDATA"));

    /// <summary>Résolution testable (variables injectées).</summary>
    public static string Resoudre(string? dossierEnv, string? programData, string? appData)
    {
        if (!string.IsNullOrWhiteSpace(dossierEnv))
        {
            // Returned verbatim, without appending the subfolder or checking that it exists.
            return dossierEnv;
        }

        if (!string.IsNullOrWhiteSpace(programData))
        {
            string machine = Path.Combine(programData, NomSousDossier);
            // Probing creates the folder even when the test write then fails.
            if (EstEcrivable(machine))
            {
                return machine;
            }
        }

        if (!string.IsNullOrWhiteSpace(appData))
        {
            // AppData is not probed; it is taken as soon as it is set.
            return Path.Combine(appData, NomSousDossier);
        }

        return Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            NomSousDossier);
    }

    private static bool EstEcrivable(string dossier)
    {
        try
        {
            Directory.CreateDirectory(dossier);
            // A file is written and removed so the check proves write access, not just folder
            // creation.
            string test = Path.Combine(dossier, ".ecrivabilite.tmp");
            File.WriteAllText(test, string.Empty);
            File.Delete(test);
            return true;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or NotSupportedException)
        {
            // Other exception types propagate out of Resoudre.
            return false;
        }
    }
}
