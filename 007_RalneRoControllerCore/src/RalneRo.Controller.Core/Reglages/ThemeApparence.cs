namespace RalneRo.Controller.Core.Reglages;

/// <summary>Thémes proposés dans la boite Apparence ; valeur historique préservée.</summary>
public static class ThemeApparence
{
    /// <summary>
    /// Normaliser trims and lowercases input, so " SOMBRE" maps to sombre. Null or unrecognised
    /// text maps to clair.
    /// </summary>
    public const string Clair   = "clair";
    public const string Sombre  = "sombre";
    public const string Systeme = "systeme";

    /// <summary>Valeur inconnue d'un fichier édité à la main vaut le thème historique clair.</summary>
    public static string Normaliser(string? valeur) => valeur?.Trim().ToLowerInvariant() switch
    {
        Sombre  => Sombre,
        Systeme => Systeme,
        _       => Clair
    };
}
