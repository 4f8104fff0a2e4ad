namespace RalneRo.Host.Session.Capture;

/// <summary>Rotation d'un écran, multiple de 90 degrés.</summary>
public enum RotationEcran
{
    /// <summary>
    /// Values 0 to 3 count quarter turns; Demi is 2, meaning 180 degrees.
    /// </summary>
    Aucune,
    Quart,
    Demi,
    TroisQuarts
}
