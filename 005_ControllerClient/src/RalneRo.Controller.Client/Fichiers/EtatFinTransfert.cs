namespace RalneRo.Controller.Client.Fichiers;

/// <summary>État final d'un transfert de fichiers.</summary>
public enum EtatFinTransfert
{
    /// <summary>
    /// Only final outcomes; unlike EtatCopie, there is no in-progress value.
    /// </summary>
    Termine,
    Annule,
    Erreur,
}
