namespace RalneRo.Host.Session.Lanceur;

/// <summary>Port d'inventaire et de gestion des processus de jeux réalisés par la session.</summary>
public interface IProcessusJeux
{
    /// <summary>Liste les processus vivants engendrés par la session.</summary>
    IReadOnlyList<ProcessusSession> Lister();

    /// <summary>Fermeture douce, sans confirmation dans la salle.</summary>
    int Fermer(IReadOnlyList<int> pids);

    /// <summary>Terminaison dure de l'arbre de processus.</summary>
    int Terminer(IReadOnlyList<int> pids);

    /// <summary>Place une fenêtre d'un processus vivant au premier plan.</summary>
    /// <param name="pids">Processus dont la fenêtre doit être mise au premier plan.</param>
    /// <returns>Vrai si une fenêtre a pu être ramenée au premier plan.</returns>
    bool MettreAuPremierPlan(IReadOnlyList<int> pids);
}
