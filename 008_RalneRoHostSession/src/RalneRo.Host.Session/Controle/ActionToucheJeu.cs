namespace RalneRo.Host.Session.Controle;

/// <summary>Action à appliquer à une touche clavier quand un mode jeu est actif.</summary>
internal enum ActionToucheJeu
{
    /// <summary>Transmettre normalement à la cible.</summary>
    Transmettre,

    /// <summary>Transmettre une répétition automatique, sans toucher au suivi de la clé.</summary>
    Repetition,

    /// <summary>Relâcher les touches maintenues auxquelles ce mode n'autorise plus d'envoi.</summary>
    Liberer,

    /// <summary>Bascule plein écran du salon local.</summary>
    BasculerPleinEcran,

    /// <summary>Ouvre le menu local du salon.</summary>
    MenuSalon,

    /// <summary>Déjà traitée par le mode Windows, à ignorer.</summary>
    DejaEnvoyee
}
