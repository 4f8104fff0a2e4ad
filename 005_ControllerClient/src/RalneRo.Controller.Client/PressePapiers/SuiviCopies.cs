using System;

namespace RalneRo.Controller.Client.PressePapiers;

/// <summary>
/// Point unique où le socle publie la progression d'un transfert de fichiers ; la
/// présentation revient à l'afficheur installé par l'appelant.
/// </summary>
public static class SuiviCopies
{
    /// <summary>Afficheur — fourni par l'appelant ; nul s'il n'en a installé aucun.</summary>
    public static Action<ProgressionCopie, Action<uint>>? Afficheur { get; set; }

    /// <summary>Publie la progression — no-op si aucun afficheur n'est installé.</summary>
    public static void Publier(ProgressionCopie progression, Action<uint> annuler)
        => Afficheur?.Invoke(progression, annuler);
}
