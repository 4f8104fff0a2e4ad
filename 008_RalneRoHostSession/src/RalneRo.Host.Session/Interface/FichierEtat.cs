namespace RalneRo.Host.Session.Interface;

/// <summary>Fichier d'état géré par l'agent, mutualisé entre l'agent et l'application de pilotage.</summary>
public enum FichierEtat
{
    /// <summary>Entrées du salon affichées dans la liste d'affichage.</summary>
    EntreesSalon,

    /// <summary>Suivi du cycle de vérification de mise à jour du pilotage.</summary>
    MiseAJourVerifier,

    /// <summary>Suivi de la demande d'application de mise à jour du pilotage.</summary>
    MiseAJourDemande
}
