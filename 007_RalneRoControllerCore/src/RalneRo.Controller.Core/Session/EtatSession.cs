namespace RalneRo.Controller.Core.Session;

/// <summary>Machine d'états d'une session côté contrôleur (docs/architecture.md §6.1).</summary>
public enum EtatSession
{
    /// <summary>Aucune session.</summary>
    Inactif,
    Connexion,
    /// <summary>Le serveur a confirmé que l'agent n'est pas en ligne ; attente de sa prochaine connexion sans nouvelle invite opérateur.</summary>
    AgentHorsLigne,
    Handshake,
    /// <summary>Invitation acceptée : le serveur est connecté, le canal chiffré est établi, mais aucune image valide n'a encore été reçue.</summary>
    ChiffreAttenteImage,
    Direct,
    /// <summary>Le serveur signale que l'agent a quitté le relais ; l'état est rendu visible sans arrêter l'UI.</summary>
    AgentDeconnecte,
    Reconnexion,
    Echec,
    Ferme
}

public static class EtatSessionExtensions
{
    public static string Libelle(this EtatSession état) => état switch
    {
        EtatSession.Inactif => "En attente",
        EtatSession.Connexion => "Connexion…",
        EtatSession.AgentHorsLigne => "Agent hors ligne",
        EtatSession.Handshake => "Handshake chiffré…",
        EtatSession.ChiffreAttenteImage => "Connecté (E2E)",
        EtatSession.Direct => "En direct",
        EtatSession.AgentDeconnecte => "Agent déconnecté",
        EtatSession.Reconnexion => "Reconnexion…",
        EtatSession.Echec => "Échec",
        EtatSession.Ferme => "Fermé",
        _ => "État inconnu"
    };

    /// <summary>Vrai quand la session est en cours (toute activité, y compris la reconnexion et la connexion chiffrée préalable à la première image). Garde-fou : il existe des états hors de ceux-là, il faut donc lire `AgentHorsLigne` explicitement plutôt que de déduire son arrêt du simple fait que l'état n'est pas actif.</summary>
    public static bool EstActif(this EtatSession état) => état is EtatSession.Connexion
        or EtatSession.Handshake or EtatSession.ChiffreAttenteImage or EtatSession.Direct or EtatSession.Reconnexion;
}
