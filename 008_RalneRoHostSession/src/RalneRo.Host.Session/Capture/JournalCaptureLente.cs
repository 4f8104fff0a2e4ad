namespace RalneRo.Host.Session.Capture;

using Microsoft.Extensions.Logging;

/// <summary>
/// Journal espacé d'une capture qui dépasse son cadre — c'est ce que le contrôleur ressent comme une image figée.
/// Une ligne est écrite toutes les <see cref="Pause"/> au plus.
/// </summary>
internal sealed class JournalCaptureLente
{
    /// <summary>Durée au-delà de laquelle une capture est jugée lente.</summary>
    public static readonly TimeSpan Seuil = TimeSpan.FromMilliseconds(100);

    /// <summary>Intervalle minimal entre deux lignes de journal.</summary>
    public static readonly TimeSpan Pause = TimeSpan.FromSeconds(10);

    private readonly ILogger? _logger;
    private readonly string _backend;
    private int _lentesTues;
    private TimeSpan _pireTue;
    /// <summary>
    /// MinValue makes the first slow capture log at once, since the gap from it exceeds Pause.
    /// </summary>
    private DateTime _dernierLog = DateTime.MinValue;

    public JournalCaptureLente(ILogger? logger, string backend)
    {
        _logger = logger;
        _backend = backend;
    }

    /// <summary>Marque le début d'une capture (horloge monotone, pas d'allocation).</summary>
    public static long Debut() => System.Diagnostics.Stopwatch.GetTimestamp();

    /// <summary>
    /// Marque la fin d'une capture commencée à <paramref name="debut"/> : <c>LogWarning</c> s'il a fallu
    /// dépasser le <see cref="Seuil"/> — espacé de <see cref="Pause"/>, avec le compte des lentes
    /// non journalisées entre deux lignes et la pire d'entre elles.
    /// </summary>
    public void Fin(long debut, int largeur, int hauteur)
    {
        var duree = System.Diagnostics.Stopwatch.GetElapsedTime(debut);
        // Captures under Seuil, or any capture when there is no logger, leave the counters
        // untouched.
        if (duree < Seuil || _logger == null) return;

        var maintenant = DateTime.UtcNow;
        // Within Pause of the last line, the capture is only counted, and its duration is kept if
        // it is the worst so far.
        if (maintenant - _dernierLog < Pause)
        {
            _lentesTues++;
            _pireTue = duree > _pireTue ? duree : _pireTue;
            return;
        }

        _logger.LogWarning(
            "Capture {Backend} lente : {Duree:F0} ms pour {Largeur}x{Hauteur} (image figée d'autant chez le contrôleur){Autres}.",
            _backend, duree.TotalMilliseconds, largeur, hauteur,
            _lentesTues > 0 ? $" ; {_lentesTues} autre(s) depuis la dernière ligne, la pire {_pireTue.TotalMilliseconds:F0} ms" : "");
        // Reset after writing, so the next line reports only slow captures suppressed since this
        // one.
        _dernierLog = maintenant;
        _lentesTues = 0;
        _pireTue = TimeSpan.Zero;
    }
}
