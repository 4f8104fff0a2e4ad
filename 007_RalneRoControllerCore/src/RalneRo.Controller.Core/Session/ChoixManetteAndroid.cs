namespace RalneRo.Controller.Core.Session;

/// <summary>
/// Choix de la source quand plusieurs périphériques émettent à la fois.
///
/// La capacité prime : un périphérique plus riche prend toujours la main.
/// À capacité égale, un candidat ne prend la main qu'après un silence suffisant de la source retenue.
/// </summary>
public static class ChoixManetteAndroid
{
    /// <summary>Bits Android : les deux seules origines qu'on cartographie.</summary>
    public const int SourceManette = 0x0400;        // bits de SOURCE_GAMEPAD, hors classe
    /// <summary>
    /// Unlike SourceManette, this mask must match in full (see Rang), not just by any one bit.
    /// </summary>
    public const int SourceJoystick = 0x0100_0010;  // SOURCE_JOYSTICK

    /// <summary>
    /// Silence de la source retenue au-delà duquel un périphérique de même rang peut prendre la main.
    /// </summary>
    public const long DelaiRepriseMs = 1500;

    /// <summary>
    /// Capacité d'un périphérique d'après ses sources Android : plus haut = plus riche.
    /// Manette : 2, joystick : 1, autre : 0.
    /// </summary>
    public static int Rang(int sources)
    {
        // Checked first, so a device that also reports joystick bits ranks 2.
        if ((sources & SourceManette) != 0) return 2;
        if ((sources & SourceJoystick) == SourceJoystick) return 1;
        return 0;
    }

    /// <summary>
    /// Faut-il qu'un périphérique de rang <paramref name="rangCandidat"/> prenne le pas sur la
    /// source retenue, silencieuse depuis <paramref name="silenceRetenueMs"/> ?
    ///
    /// Un candidat de rang nul n'est jamais retenu ; sans source retenue, il prend la main.
    /// Un rang plus élevé l'emporte toujours ; à rang égal, il faut que la source retenue
    /// soit silencieuse depuis au moins <see cref="DelaiRepriseMs"/>.
    /// </summary>
    public static bool PeutRemplacer(int? rangRetenu, int rangCandidat, long silenceRetenueMs)
    {
        if (rangCandidat <= 0) return false;
        if (rangRetenu is not { } r) return true;
        if (rangCandidat > r) return true;
        // Example: two same-rank devices; the new one wins only once the retained one has been
        // silent for 1500 ms or more.
        return rangCandidat == r && silenceRetenueMs >= DelaiRepriseMs;
    }
}
