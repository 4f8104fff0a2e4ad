namespace RalneRo.Transport;

/// <summary>
/// Cadence et fenêtres du pilote UDP.
/// </summary>
public sealed record OptionsLiaison
{
    public OptionsTransport Transport { get; init; } = new();

    /// <summary>Fenêtre d'attente d'un écho.</summary>
    public TimeSpan DelaiEcho { get; init; } = TimeSpan.FromMilliseconds(1200);

    /// <summary>Fenêtre d'attente du marqueur.</summary>
    public TimeSpan DelaiMarqueur { get; init; } = TimeSpan.FromSeconds(1);

    public int MaxRetenus { get; init; } = 4096;

    public TimeSpan IntervalleInscription { get; init; } = TimeSpan.FromSeconds(15);

    public TimeSpan DelaiExclusion { get; init; } = TimeSpan.FromSeconds(5);

    /// <summary>
    /// Defaults to processor count minus one, clamped to one through three. For example, 8
    /// processors give 3, 2 give 1, and 1 processor gives 0, which is raised to 1.
    /// </summary>
    public int OuvreursParalleles { get; init; } = OuvreursConseilles;

    public bool AccepterVideoClaire { get; init; }

    /// <summary>
    /// Ouvreurs conseillés : un de moins que le nombre de processeurs, entre un et trois.
    /// </summary>
    public static int OuvreursConseilles => Math.Clamp(Environment.ProcessorCount - 1, 1, 3);
}
