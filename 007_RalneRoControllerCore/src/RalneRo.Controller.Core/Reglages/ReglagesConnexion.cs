using System.Text.Json.Serialization;

namespace RalneRo.Controller.Core.Reglages;

/// <summary>
/// Mode souris du profil jeu : absolu par défaut, relatif sur demande.
/// </summary>
public static class ModesSouris
{
    /// <summary>
    /// These lowercase strings are the stored sourisJeu values. Normaliser trims and ignores case,
    /// so " Relative" becomes relative, while null, empty or unknown text becomes absolue.
    /// </summary>
    public const string Absolue  = "absolue";
    /// <summary>
    /// SourisJeuRelative compares exactly against this value, so "RELATIVE" counts as relative only
    /// after Normaliser has run.
    /// </summary>
    public const string Relative = "relative";

    /// <summary>Toute valeur autre que relative est lue comme absolue.</summary>
    public static string Normaliser(string? valeur) =>
        string.Equals(valeur?.Trim(), Relative, StringComparison.OrdinalIgnoreCase) ? Relative : Absolue;
}

/// <summary>
/// Réglages actifs d'une connexion : deux profils flux (standard et jeu) + le
/// mode souris du profil jeu.
/// </summary>
public sealed record ReglagesConnexion(
    [property: JsonPropertyName("standard")] ProfilFlux Standard,
    [property: JsonPropertyName("jeu")] ProfilFlux Jeu)
{
    /// <summary>Mode souris du profil jeu.</summary>
    [JsonPropertyName("sourisJeu")]
    public string SourisJeu { get; init; } = ModesSouris.Absolue;

    /// <summary>Valeurs normalisées : défauts pour les profils absents.</summary>
    public ReglagesConnexion Normaliser() => new(
        (Standard ?? ReglagesFlux.DefautStandard).Normaliser(),
        (Jeu ?? ReglagesFlux.DefautJeu).Normaliser())
    {
        SourisJeu = ModesSouris.Normaliser(SourisJeu)
    };

    /// <summary>Vrai seulement pour le profil jeu avec curseur relatif demandé.</summary>
    [JsonIgnore]
    public bool SourisJeuRelative => SourisJeu == ModesSouris.Relative;

    /// <summary>Profil réellement utilisé selon le mode jeu de la connexion.</summary>
    public ProfilFlux Pour(bool modeJeu) => modeJeu ? Jeu : Standard;
}
