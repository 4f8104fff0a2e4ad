namespace RalneRo.Controller.Client.Fichiers;

/// <summary>
/// Source de données du gestionnaire de fichiers : chemins absolus natifs de l'hôte.
/// Chemin vide = racine (profils utilisateur + disques). Toutes les opérations lèvent
/// <see cref="System.IO.IOException"/> avec un motif lisible si elles ne peuvent
/// aboutir.
/// </summary>
public interface ISourceFichiers
{
    /// <summary>
    /// An empty path lists the roots. Like every member here, it throws IOException with a readable
    /// reason when it cannot complete.
    /// </summary>
    Task<ListeDossier> ListerAsync(string chemin, CancellationToken ct = default);

    /// <summary>Crée le dossier (et ses parents) ; renvoie son chemin canonique.</summary>
    Task<string> CreerDossierAsync(string chemin, CancellationToken ct = default);

    /// <summary>Supprime fichiers et dossiers ; les lecteurs entiers sont refusés. Un échec
    /// sur plusieurs chemins est remonté agrégé.</summary>
    Task SupprimerAsync(IReadOnlyList<string> chemins, CancellationToken ct = default);

    /// <summary>Renomme fichier ou dossier (collision = erreur, jamais d'écrasement
    /// silencieux) ; renvoie le nouveau chemin canonique.</summary>
    Task<string> RenommerAsync(string chemin, string nom, CancellationToken ct = default);
}
