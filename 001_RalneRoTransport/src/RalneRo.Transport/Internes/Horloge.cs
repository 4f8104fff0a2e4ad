namespace RalneRo.Transport.Internes;

using System.Diagnostics;

/// <summary>Base de temps monotone du transport, en microsecondes.</summary>
internal static class Horloge
{
    /// <summary>
    /// Converts Stopwatch ticks to microseconds at the frequency the platform reports, so the scale
    /// does not depend on the timer resolution.
    /// </summary>
    private static readonly double FacteurMicro =
        1_000_000.0 / Stopwatch.Frequency;

    /// <summary>Instant courant en microsecondes.</summary>
    public static long MaintenantMicro() =>
        (long)(Stopwatch.GetTimestamp() * FacteurMicro);

    /// <summary>Durée convertie en microsecondes.</summary>
    public static long Micro(TimeSpan duree) => duree.Ticks / 10;
}
