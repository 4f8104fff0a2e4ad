namespace RalneRo.Controller.Core.Reglages;

/// <summary>
/// Résout le répertoire applicatif où controller.json doit résider.
/// </summary>
public static class ControllerStateDirectories
{
    /// <summary>Variable d'environnement qui impose le répertoire d'état.</summary>
    public const string VariableEnvironnement = "RALNERO_STATE_DIR";

    public const string NomSousDossier = "RalneRo";

    public static string Resoudre() => Resoudre(
        Environment.GetEnvironmentVariable(VariableEnvironnement),
        Environment.GetEnvironmentVariable("APPDATA"));

    /// <summary>Règle pure : testable sans toucher l'environnement réel.</summary>
    public static string Resoudre(string? dossierEnv, string? appData)
    {
        // The override is returned as is, without the RalneRo subfolder. A whitespace-only value
        // counts as unset.
        if (!string.IsNullOrWhiteSpace(dossierEnv))
            return dossierEnv;

        if (!string.IsNullOrWhiteSpace(appData))
            return Path.Combine(appData, NomSousDossier);

        // Used only when APPDATA is also missing or blank.
        return Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            NomSousDossier);
    }
}
