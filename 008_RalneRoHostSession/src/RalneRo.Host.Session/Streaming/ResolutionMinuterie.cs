using System.Runtime.InteropServices;

namespace RalneRo.Host.Session.Streaming;

/// <summary>
/// Résolution haute (1 ms) de la minuterie Windows, demandée de façon
/// globale par décompte des demandeurs.
/// </summary>
internal static class ResolutionMinuterie
{
    private static readonly object Verrou = new();
    private static int _demandes;

    [DllImport("winmm.dll")]
    private static extern uint timeBeginPeriod(uint periodeMs);

    [DllImport("winmm.dll")]
    private static extern uint timeEndPeriod(uint periodeMs);

    /// <summary>
    /// Demande la résolution haute (1 ms). Sans effet hors Windows.
    /// </summary>
    public static void Demander()
    {
        lock (Verrou)
        {
            // The count also grows outside Windows, so Demander and Rendre stay paired. Only the
            // first request changes the timer.
            if (_demandes++ == 0 && OperatingSystem.IsWindows())
                timeBeginPeriod(1);
        }
    }

    /// <summary>
    /// Libère la demande ; coupe la résolution haute quand plus personne
    /// ne la réclame.
    /// </summary>
    public static void Rendre()
    {
        lock (Verrou)
        {
            if (_demandes <= 0) // jamais négatif
                return;
            // Only the last release restores it, using the same 1 ms value that was passed to
            // timeBeginPeriod.
            if (--_demandes == 0 && OperatingSystem.IsWindows())
                timeEndPeriod(1);
        }
    }
}
