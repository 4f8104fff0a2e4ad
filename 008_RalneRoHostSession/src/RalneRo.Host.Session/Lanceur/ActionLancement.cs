namespace RalneRo.Host.Session.Lanceur;

/// <summary>
/// L'action d'un jeu — la mécanique de lancement que le teneur exécute.
/// </summary>
public abstract record ActionLancement;

/// <summary>Une URI à ouvrir confiée au shell.</summary>
public sealed record LancementUri(string Uri) : ActionLancement;

/// <summary>Un exécutable local à démarrer.</summary>
public sealed record LancementProgramme(
    string Executable,
    string Arguments,
    string? DossierTravail = null) : ActionLancement;

/// <summary>L'affichage du bureau, distinct du lancement d'un jeu.</summary>
public sealed record AffichageBureau() : ActionLancement
{
    /// <summary>L'instance partagée.</summary>
    public static AffichageBureau Instance { get; } = new();
}
