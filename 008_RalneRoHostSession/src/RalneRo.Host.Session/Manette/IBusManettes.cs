namespace RalneRo.Host.Session.Manette;

/// <summary>Fabrique de manettes virtuelles.</summary>
public interface IBusManettes
{
    /// <summary>Raison si le bus est absent ou inutilisable.</summary>
    string? MotifIndisponible { get; }

    /// <summary>Vérifie à nouveau le driver.</summary>
    /// <returns>Le résumé de la vérification.</returns>
    string Reverifier();

    /// <summary>Branche une manette virtuelle, null si le bus est indisponible.</summary>
    IManetteVirtuelle? Brancher(out string? motif);
}
