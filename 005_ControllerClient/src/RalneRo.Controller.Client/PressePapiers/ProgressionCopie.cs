using System;

namespace RalneRo.Controller.Client.PressePapiers;

/// <summary>
/// Une valeur remontée de la progression d'un transfert de fichiers : ce qui se copie,
/// combien a déjà été reçu et l'état courant. <c>Total</c> et <c>Faits</c> sont en octets
/// pour chiffrer l'avancement.
/// </summary>
/// <param name="Transfert">Numéro du transfert.</param>
/// <param name="Sens">Sens du transfert.</param>
public sealed record ProgressionCopie(uint Transfert, SensCopie Sens, string Libelle, long Total,
                                      long Faits, EtatCopie Etat, string? Message = null)
{
    /// <summary>Avancement en fraction 0..1 ; 0 quand Total n'est pas encore connu.</summary>
    public double Fraction => Total > 0
        ? Math.Clamp(Faits / (double)Total, 0d, 1d)
        : (Etat == EtatCopie.Termine ? 1d : 0d);
}
