namespace RalneRo.Host.Session.Lanceur;

using RalneRo.Protocol;

/// <summary>Port d'accès à la configuration d'affichage d'un poste.</summary>
public interface IAffichageEcran
{
    /// <summary>Nom de périphérique Windows d'un moniteur, null s'il est introuvable.</summary>
    string? Peripherique(MonitorInfo moniteur);

    /// <summary>Mode courant d'un périphérique, null si indisponible.</summary>
    ModeAffichage? ModeActuel(string peripherique);

    /// <summary>Modes disponibles d'un périphérique.</summary>
    IReadOnlyList<ModeAffichage> Modes(string peripherique);

    /// <summary>Applique un mode de manière temporaire.</summary>
    /// <param name="peripherique">Périphérique.</param>
    /// <param name="mode">Mode cible.</param>
    /// <param name="erreur">Code d'erreur si refus.</param>
    /// <returns>Vrai si la transition est acceptée par Windows.</returns>
    bool Appliquer(string peripherique, ModeAffichage mode, out string erreur);

    /// <summary>Rétablit la configuration enregistrée plutôt qu'un mode mémorisé hors transaction.</summary>
    bool RetablirRegistre(string peripherique, out string erreur);
}
