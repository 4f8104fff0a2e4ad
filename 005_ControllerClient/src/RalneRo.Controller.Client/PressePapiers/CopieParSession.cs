namespace RalneRo.Controller.Client.PressePapiers;

/// <summary>
/// État de la copie en cours : l'UI affiche des libellés distincts pour chaque issue.
/// </summary>
public enum EtatCopie
{
    /// <summary>Le transfert est en cours.</summary>
    EnCours,
    /// <summary>
    /// Final outcomes, each with its own UI label; only EnCours is transient.
    /// </summary>
    Termine,
    Annule,
    Erreur,
}

/// <summary>Sens d'une copie, du point de vue de cette machine.</summary>
public enum SensCopie
{
    /// <summary>De cette machine vers le pair.</summary>
    Envoi,
    /// <summary>Du pair vers cette machine.</summary>
    Reception,
}
