namespace RalneRo.Host.Session.Manette;

/// <summary>Bus de manettes indisponible sur ce poste : il n'en branche aucune et dit pourquoi.</summary>
public sealed class BusManettesAbsent(string motif) : IBusManettes
{
    public string? MotifIndisponible => motif;

    public string Reverifier() => motif;

    public IManetteVirtuelle? Brancher(out string? raison)
    {
        raison = motif;
        return null;
    }
}
