using RalneRo.Controller.Core.Salon;

namespace RalneRo.Controller.Salon;

/// <summary>
/// Contrat exposé par l'hôte au Salon.
/// </summary>
public interface IHoteSalon
{
    /// <summary>Les postes connus du réseau.</summary>
    IReadOnlyList<PosteSalon> Postes();

    /// <summary>Le mot de passe mémorisé pour une machine, s'il en existe un.</summary>
    string? MotDePasseMemorise(string machineId);

    /// <summary>Ouvre la session client (connexion au PC distant).</summary>
    ISessionSalon OuvrirSession(PosteSalon poste, string motDePasse);

    /// <summary>Ferme la session client.</summary>
    void FermerSession();

    /// <summary>Indique à l'hôte si un jeu est au premier plan.</summary>
    void DefinirJeuAuPremierPlan(bool jeu);

    /// <summary>Indique si la licence permet de lancer le Salon.</summary>
    bool LicencePermetSalon { get; }

    /// <summary>Dossier où le Salon lit/écrit son fichier d'état.</summary>
    string DossierEtat { get; }

    /// <summary>Demande à l'hôte de quitter le Salon.</summary>
    void QuitterSalon();
}
