namespace RalneRo.Host.Session.Lanceur.Sources;

/// <summary>
/// Une fiche Uninstall telle que le registre la livre.
/// </summary>
public sealed record FicheDesinstallation(
    string? Cle,
    string? Nom,
    string? Editeur,
    string? Dossier,
    string? Desinstallation)
{
    /// <summary>Chemin d'installation normalisé, null s'il est vide.</summary>
    public string? DossierPropre
    {
        get
        {
            // Strips spaces, then quotes, then spaces inside the quotes: ` "C:\App\ " ` becomes
            // `C:\App\`.
            var brut = Dossier?.Trim().Trim('"').Trim();
            if (string.IsNullOrEmpty(brut)) return null;
            // Slashes become the platform separator and a trailing separator is dropped, so on
            // Windows `C:/App/` gives `C:\App`.
            return Path.TrimEndingDirectorySeparator(brut.Replace('/', Path.DirectorySeparatorChar));
        }
    }
}
