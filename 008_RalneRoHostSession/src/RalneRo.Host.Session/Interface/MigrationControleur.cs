namespace RalneRo.Host.Session.Interface;

/// <summary>
/// Migration des données du contrôleur (carnet, réglages) laissées dans un ancien
/// dossier : l'agent les exporte en fichiers nommés, l'interface les reprend dans
/// le profil de son utilisateur puis confirme, et la source est effacée. Un
/// marqueur posé dans la source interdit tout second export.
/// </summary>
internal sealed class MigrationControleur
{
    /// <summary>Marqueur d'une source déjà migrée.</summary>
    internal const string Marqueur = ".migre";

    /// <summary>Fichier au-delà duquel l'export l'ignore.</summary>
    private const long TailleMax = 4 * 1024 * 1024;

    /// <summary>La migration ne concerne que Windows, où l'agent et l'interface peuvent tourner sous des comptes différents.</summary>
    public static bool Applicable() => OperatingSystem.IsWindows();

    /// <summary>Fichiers de la source (chemins relatifs, séparateur <c>/</c>) ; <c>null</c> s'il n'y a rien à migrer.</summary>
    public ExportControleur? Exporter(string source)
    {
        if (!Directory.Exists(source) || File.Exists(Path.Combine(source, Marqueur))) return null;
        var fichiers = new Dictionary<string, string>(StringComparer.Ordinal);
        try
        {
            foreach (var chemin in Directory.EnumerateFiles(source, "*", SearchOption.AllDirectories))
            {
                if (new FileInfo(chemin).Length > TailleMax) continue;
                fichiers[Path.GetRelativePath(source, chemin).Replace(Path.DirectorySeparatorChar, '/')] = File.ReadAllText(chemin);
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return null;
        }
        return fichiers.Count == 0 ? null : new ExportControleur(fichiers);
    }

    /// <summary>Pose le marqueur puis efface le reste de la source ; faux si une partie est restée.</summary>
    public static bool EffacerSource(string source)
    {
        try
        {
            File.WriteAllText(Path.Combine(source, Marqueur), DateTime.UtcNow.ToString("O"));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return false;
        }
        bool complet = true;
        foreach (var entree in Directory.EnumerateFileSystemEntries(source))
        {
            if (Path.GetFileName(entree) == Marqueur) continue;
            try
            {
                if (Directory.Exists(entree)) Directory.Delete(entree, recursive: true);
                else File.Delete(entree);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                complet = false;
            }
        }
        return complet;
    }
}
