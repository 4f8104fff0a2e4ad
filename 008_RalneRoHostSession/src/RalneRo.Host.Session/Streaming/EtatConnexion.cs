namespace RalneRo.Host.Session.Streaming;

/// <summary>État du transport, communiqué pour l'affichage d'abord.</summary>
public enum EtatConnexion
{
    /// <summary>
    /// Arrete is the default value, so an unset state reads stopped.
    /// </summary>
    Arrete,
    Connexion,
    Connecte,
    Reconnexion,
    Erreur
}
