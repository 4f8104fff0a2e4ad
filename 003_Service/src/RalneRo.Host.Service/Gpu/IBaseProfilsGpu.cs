namespace RalneRo.Host.Service.Gpu;

/// <summary>
/// Une valeur de réglage lue sur un profil du pilote, avec son caractère prédéfini.
/// </summary>
public readonly record struct ReglageGpu(uint Valeur, bool Predefini);

/// <summary>
/// Base des profils applicatifs du pilote NVIDIA : profils, applications et
/// réglages posés sur eux.
/// </summary>
public interface IBaseProfilsGpu : IDisposable
{
    /// <summary>Profil au NOM exact, s'il existe.</summary>
    nint? TrouverProfil(string nom);

    /// <summary>
    /// Profil qui porte l'EXÉCUTABLE, où qu'il soit enregistré.
    /// </summary>
    nint? TrouverApplication(string executable);

    /// <summary>Crée un profil au NOM indiqué.</summary>
    nint CreerProfil(string nom);

    /// <summary>Enregistre l'exécutable sur le profil.</summary>
    void AjouterApplication(nint profil, string executable);

    /// <summary>Valeur posée sur le profil, <c>null</c> si le réglage n'y figure pas.</summary>
    ReglageGpu? LireReglage(nint profil, uint idReglage);

    void EcrireReglage(nint profil, uint idReglage, uint valeur);

    void SupprimerReglage(nint profil, uint idReglage);

    /// <summary>Sauvegarde des profils dans la base du pilote.</summary>
    void Enregistrer();

    void SupprimerProfil(nint profil);
}
