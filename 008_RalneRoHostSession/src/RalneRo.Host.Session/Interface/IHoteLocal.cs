namespace RalneRo.Host.Session.Interface;

using RalneRo.Host.Session.Identity;

/// <summary>Accès de l'application de pilotage à l'agent présent sur le poste.</summary>
public interface IHoteLocal : IDisposable
{
    /// <summary>Dossier d'état de l'hôte, source des écritures des fichiers d'état.</summary>
    string DossierEtat { get; }

    /// <summary>État courant de l'hôte.</summary>
    HostState Etat { get; }

    /// <summary>Instantané courant transmis par l'agent.</summary>
    InstantaneHote Instantane { get; }

    /// <summary>Vrai tant que l'agent répond et qu'un instantané a été reçu.</summary>
    bool Disponible { get; }

    /// <summary>Survient à chaque instantané reçu, sur la boucle de l'interface.</summary>
    event Action? Change;

    /// <summary>Génère un code temporaire dans l'agent d'exécution.</summary>
    /// <returns>Le code généré ou vide si l'agent a refusé.</returns>
    Task<string> GenererMotDePasseTemporaireAsync(CancellationToken ct = default);

    /// <summary>Révoque le code temporaire actif dans l'agent d'exécution.</summary>
    Task RevoquerMotDePasseTemporaireAsync(CancellationToken ct = default);

    /// <summary>Lit le mot de passe fixe de l'agent d'exécution; vide si absent.</summary>
    Task<string> LireMotDePasseFixeAsync(CancellationToken ct = default);

    /// <summary>Enregistre un nouveau mot de passe fixe dans l'agent d'exécution.</summary>
    Task DefinirMotDePasseFixeAsync(string motDePasse, CancellationToken ct = default);

    /// <summary>Retire le mot de passe fixe de l'agent d'exécution.</summary>
    Task SupprimerMotDePasseFixeAsync(CancellationToken ct = default);

    /// <summary>Publie un changement de réglage dans l'agent d'exécution.</summary>
    Task AppliquerAsync(ModificationReglages modification, CancellationToken ct = default);

    /// <summary>Enregistre la clé SteamGridDB dans l'agent d'exécution.</summary>
    Task DefinirCleSteamGridDbAsync(string cle, CancellationToken ct = default);

    /// <summary>Déclenche une reverification manuelle à la racine des manettes.</summary>
    /// <returns>Le résumé renvoyé par l'agent d'exécution.</returns>
    Task<string> ReverifierManetteAsync(CancellationToken ct = default);

    /// <summary>Écrit un fichier d'état dans le dossier de l'hôte.</summary>
    Task EcrireFichierEtatAsync(FichierEtat fichier, string contenu, CancellationToken ct = default);

    /// <summary>Déclare un nombre de sessions sortantes menées pour la statistique de démonstration.</summary>
    Task DeclarerSessionsSortantesAsync(int nombre, CancellationToken ct = default);

    /// <summary>Exporte les données du contrôleur portées par le relais local.</summary>
    Task<ExportControleur> ExporterDonneesControleurAsync(CancellationToken ct = default);

    /// <summary>Valide un import reçu du serveur après son succès distant.</summary>
    Task ConfirmerMigrationControleurAsync(CancellationToken ct = default);
}

/// <summary>Méthodes de l'interface agent-application portées dans les enveloppes du contrat d'interface.</summary>
public static class MethodesInterface
{
    /// <summary>Génère un code temporaire d'accès distant.</summary>
    public const string GenererCode = "genererCode";

    /// <summary>Révoque le code temporaire actif.</summary>
    public const string RevoquerCode = "revoquerCode";

    /// <summary>Lit le mot de passe fixe accessible à l'application de pilotage.</summary>
    public const string LireMotDePasseFixe = "lireMotDePasseFixe";

    /// <summary>Enregistre un nouveau mot de passe fixe.</summary>
    public const string DefinirMotDePasseFixe = "definirMotDePasseFixe";

    /// <summary>Retire le mot de passe fixe.</summary>
    public const string SupprimerMotDePasseFixe = "supprimerMotDePasseFixe";

    /// <summary>Applique un changement de réglage.</summary>
    public const string Appliquer = "appliquer";

    /// <summary>Enregistre la clé d'accès SteamGridDB.</summary>
    public const string DefinirCleSteamGridDb = "definirCleSteamGridDb";

    /// <summary>Déclenche une reverification manuelle des manettes.</summary>
    public const string ReverifierManette = "reverifierManette";

    /// <summary>Écrit un fichier d'état dans le dossier de l'hôte.</summary>
    public const string EcrireFichierEtat = "ecrireFichierEtat";

    /// <summary>Déclare un nombre de sessions sortantes menées pour la statistique de démonstration.</summary>
    public const string DeclarerSessionsSortantes = "declarerSessionsSortantes";

    /// <summary>Exporte les données du contrôleur portées par le relais local.</summary>
    public const string ExporterDonneesControleur = "exporterDonneesControleur";

    /// <summary>Confirme la migration du contrôleur après import côté serveur réussi.</summary>
    public const string ConfirmerMigrationControleur = "confirmerMigrationControleur";

    /// <summary>Borne cohérente avec la limite de persistance du contrôleur.</summary>
    public const int SessionsSortantesMax = 1000;
}
