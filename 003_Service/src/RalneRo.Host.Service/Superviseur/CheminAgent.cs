namespace RalneRo.Host.Service;

/// <summary>
/// Résolution du chemin de l'agent session (<c>RalneRo.Host.Session.exe</c>).
/// </summary>
public static class CheminAgent
{
    public const string NomExecutable = "RalneRo.Host.Session.exe";
    public const string VariableEnvironnement = "RALNERO_AGENT_EXE";

    /// <summary>Ordre de résolution : variable d'environnement, puis répertoire du
    /// service, puis sous-dossier <c>agent</c> (installation).</summary>
    public static string? ResoudreCourant()
        => Resoudre(
            Environment.GetEnvironmentVariable(VariableEnvironnement),
            AppContext.BaseDirectory,
            File.Exists);

    public static string? Resoudre(string? cheminEnv, string repertoireService, Func<string, bool> fichierExiste)
    {
        if (!string.IsNullOrWhiteSpace(cheminEnv) && fichierExiste(cheminEnv))
        {
            return Path.GetFullPath(cheminEnv);
        }

        var adjacent = Path.Combine(repertoireService, NomExecutable);
        if (fichierExiste(adjacent))
        {
            return adjacent;
        }

        var sousDossier = Path.Combine(repertoireService, "agent", NomExecutable);
        return fichierExiste(sousDossier) ? sousDossier : null;
    }
}
