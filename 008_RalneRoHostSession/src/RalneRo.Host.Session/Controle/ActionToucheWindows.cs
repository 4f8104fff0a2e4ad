namespace RalneRo.Host.Session.Controle;

/// <summary>Action à appliquer à une touche quand le mode Windows est actif.</summary>
internal enum ActionToucheWindows
{
    /// <summary>Laisser Windows traiter la touche localement.</summary>
    Laisser,

    /// <summary>Transmettre normalement.</summary>
    Transmettre,

    /// <summary>Transmettre une répétition automatique.</summary>
    Repetition,

    /// <summary>Transmettre et laisser le poste local traiter la touche.</summary>
    TransmettreEtLaisser,

    /// <summary>
    /// Same meaning as the game-mode actions of the same name: toggles local room full screen.
    /// </summary>
    BasculerPleinEcran,
    /// <summary>
    /// Opens the local room menu.
    /// </summary>
    MenuSalon,

    /// <summary>Application locale déjà effectuée par le chemin du geste système.</summary>
    DejaEnvoyee
}
