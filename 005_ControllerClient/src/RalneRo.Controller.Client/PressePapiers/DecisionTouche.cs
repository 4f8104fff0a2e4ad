namespace RalneRo.Controller.Client.PressePapiers;

/// <summary>Décision de relais d'un raccourci clavier.</summary>
public enum DecisionTouche
{
    /// <summary>Transmettre tel quel.</summary>
    Transmettre,
    /// <summary>Garder local.</summary>
    Retenir,
    /// <summary>Traiter comme un collage.</summary>
    Coller,
}
