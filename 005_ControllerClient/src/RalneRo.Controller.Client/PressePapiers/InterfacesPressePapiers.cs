namespace RalneRo.Controller.Client.PressePapiers;

/// <summary>
/// Presse-papiers natif de la machine locale.
/// </summary>
public interface IPressePapiersLocal
{
    /// <summary>Compteur de séquence natif : change à chaque copie locale, reste stable sinon
    /// — la détection de changement ne lit pas le contenu en boucle.</summary>
    uint Sequence { get; }

    /// <summary>Lit le contenu du presse-papiers.</summary>
    ContenuPressePapiers Lire();

    /// <summary>Écrit du texte.</summary>
    uint EcrireTexte(string texte);
    /// <summary>Écrit une liste de chemins absolus locaux.</summary>
    uint EcrireFichiers(IReadOnlyList<string> chemins);
}

/// <summary>
/// Côté hôte : dépôt dans le presse-papiers du contenu reçu du contrôleur.
/// </summary>
public interface IDepotPressePapiers
{
    /// <summary>Remplace le texte ; lève sur échec.</summary>
    void DeposerTexte(string texte);
    /// <summary>
    /// Counterpart of DeposerTexte for a list of file paths.
    /// </summary>
    void DeposerFichiers(IReadOnlyList<string> chemins);
}

/// <summary>
/// Dépôt d'une image PNG reçue dans le presse-papiers.
/// </summary>
public interface IDepotImages
{
    /// <summary>
    /// Tells whether DeposerImage can be used on this machine.
    /// </summary>
    bool ImagesDisponibles { get; }
    void DeposerImage(byte[] png);
}

/// <summary>
/// Écriture différée du presse-papiers : le contenu n'est fourni qu'à la demande.
/// </summary>
public interface IPressePapiersDiffere
{
    /// <summary>
    /// The provider runs only when content is requested, not at the time of this call.
    /// </summary>
    uint EcrireTexteDiffere(object proprietaire, Func<string> fournir);
    /// <summary>
    /// Pass the same owner to RetirerFichiersDifferes to withdraw the offer while it is still
    /// pending.
    /// </summary>
    uint EcrireFichiersDifferes(object proprietaire, Func<IReadOnlyList<string>> fournir);
    /// <summary>Retire une proposition de fichiers encore en attente de rendu.</summary>
    uint RetirerFichiersDifferes(object proprietaire);
    /// <summary>Du contenu a été rendu.</summary>
    event Action<uint>? Rendu;
}
