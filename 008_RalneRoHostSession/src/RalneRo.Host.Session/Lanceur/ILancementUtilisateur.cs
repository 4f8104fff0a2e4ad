namespace RalneRo.Host.Session.Lanceur;

/// <summary>Délégation de lancement au poste utilisateur.</summary>
public interface ILancementUtilisateur
{
    /// <summary>Transmet une commande de lancement au poste connecté.</summary>
    bool Lancer(ActionLancement action, out string erreur);
}
