namespace RalneRo.Host.Session.Telemetrie;

/// <summary>Issue d'un envoi de mémoire de statistiques au point de terminaison.</summary>
internal enum IssueEnvoi
{
    /// <summary>Réponse de succès, mémoire considérée comme remise.</summary>
    Accepte,

    /// <summary>Jeton sortant inconnu du point de terminaison.</summary>
    JetonInconnu,

    /// <summary>Échec réseau, point de terminaison en erreur ou en indisponibilité.</summary>
    Echec
}
