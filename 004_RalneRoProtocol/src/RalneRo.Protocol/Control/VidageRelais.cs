namespace RalneRo.Protocol.Control;

/// <summary>Demande d'activer ou de désactiver le vidage d'un relais.</summary>
public sealed record DemandeVidageRelais(bool Actif);

public sealed record EtatVidageRelais(
    bool Actif,
    DateTime? DepuisUtc,
    bool MiseAJourDemandee,
    string? ModeMiseAJour);

/// <summary>Modes de mise à jour reconnus.</summary>
public static class ModesMiseAJour
{
    public const string Sortie = "sortie";
    public const string Fichier = "fichier";

    /// <summary>
    /// Case and surrounding spaces are ignored; a null, blank or unknown mode yields null.
    /// </summary>
    public static string? Normaliser(string? mode) => (mode ?? "").Trim().ToLowerInvariant() switch
    {
        Sortie => Sortie,
        Fichier => Fichier,
        _ => null
    };
}
