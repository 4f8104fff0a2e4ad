using RalneRo.Protocol;

namespace RalneRo.Controller.Client.Fichiers;

/// <summary>
/// Système de fichiers sous-jacent, côté hôte ou en session locale, sur chemins absolus.
/// Toutes les méthodes peuvent lever <see cref="System.IO.IOException"/> /
/// <see cref="System.UnauthorizedAccessException"/> — le serveur les convertit en statut.
/// </summary>
public interface ISystemeFichiers
{
    /// <summary>Racines (profils utilisateur puis lecteurs, avec libellé d'affichage).</summary>
    IReadOnlyList<EntreeFichier> Racines();

    /// <summary>Liste un dossier, plafonnée à <paramref name="max"/> entrées
    /// (<see cref="ListeDossier.Tronquee"/> signale le dépassement). Inclut les
    /// indicateurs cachés/système.</summary>
    ListeDossier Lister(string dossier, int max);

    /// <summary>Métadonnées d'un unique chemin (fichier ou dossier).
    /// <c>null</c> si le chemin n'existe pas ou n'est pas accessible.</summary>
    EntreeFichier? Info(string chemin);

    /// <summary>Flux en lecture (séquentiel).</summary>
    Stream OuvrirLecture(string chemin);
    /// <summary>Flux en écriture (séquentiel). Cf. <see cref="OuvrirLecture"/>.</summary>
    Stream CreerEcriture(string chemin);

    /// <summary>Existant = pas d'erreur. Crée récursivement les parents manquants.</summary>
    void CreerDossier(string chemin);

    /// <summary>Supprime fichier ou dossier (récursif).</summary>
    void Supprimer(string chemin);

    /// <summary>Déplace ou renomme. <paramref name="ecraser"/> = autorise d'écraser une
    /// entrée existante (sinon <see cref="IOException"/> si <paramref name="cible"/>
    /// existe déjà).</summary>
    void Deplacer(string source, string cible, bool ecraser);

    /// <summary>Fixe la date de dernière modification (UTC).</summary>
    void DefinirModification(string chemin, DateTime utc);

    /// <summary>Octets libres sur le volume <paramref name="dossier"/> ; <c>null</c> si
    /// inconnu.</summary>
    long? EspaceLibre(string dossier);

    /// <summary>Chemin absolu normalisé ; lève sur un chemin relatif ou vide.</summary>
    string Canonique(string chemin);
}
