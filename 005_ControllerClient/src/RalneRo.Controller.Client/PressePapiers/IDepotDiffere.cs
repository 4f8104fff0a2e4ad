namespace RalneRo.Controller.Client.PressePapiers;

/// <summary>
/// Dépôt différé dans le presse-papiers local : le contenu n'est fourni qu'au moment où
/// il est demandé.
/// </summary>
public interface IDepotDiffere
{
    bool DiffereDisponible { get; }
    /// <summary>
    /// The provider runs only when content is requested; the owner identifies the offer for
    /// RetirerFichiers.
    /// </summary>
    bool ProposerFichiers(object proprietaire, Func<IReadOnlyList<string>> fournir);
    bool ProposerTexte(object proprietaire, Func<string> fournir);
    void RetirerFichiers(object proprietaire);
}
