namespace RalneRo.Controller.Core.Salon;

/// <summary>
/// Rythme de répétition des flèches de l'écran grille :
/// une pression, 400 ms de silence, puis une répétition toutes les 80 ms
/// </summary>
/// <remarks>
/// Le temps passe par l'appelant : l'écran passe celui de son minuteur,
/// les tests une suite déterministe
/// </remarks>
public sealed class RepetitionFleches
{
    public static readonly TimeSpan DelaiInitial = TimeSpan.FromMilliseconds(400);
    public static readonly TimeSpan Periode = TimeSpan.FromMilliseconds(80);

    /// <summary>
    /// Direction maintenue, null si aucune
    /// </summary>
    public DirectionNavigation? Tenue => _tenue;

    private DirectionNavigation? _tenue;
    private TimeSpan _prochaine;

    /// <summary>
    /// Relève l'état des flèches à l'instant donné
    /// </summary>
    /// <returns>La direction à déplacer cette pulsation, ou null</returns>
    public DirectionNavigation? Lire(DirectionNavigation? tenue, TimeSpan maintenant)
    {
        if (tenue is null)
        {
            // Releasing clears the state, so the next press fires at once, even in the same
            // direction
            _tenue = null;
            return null;
        }

        if (tenue != _tenue)
        {
            // Première prise et tout changement de direction : le délai reprend
            _tenue = tenue;
            _prochaine = maintenant + DelaiInitial;
            return tenue;
        }

        if (maintenant < _prochaine)
        {
            return null;
        }

        // Stepping from _prochaine rather than maintenant keeps the 80 ms cadence despite timer
        // jitter
        _prochaine += Periode;

        // Pulsation trop tardive : on repart d'ici plutôt que de rattraper
        // à la cadence
        if (_prochaine <= maintenant)
        {
            // Example: a tick 200 ms late gives one repeat, not a burst of catch-up repeats
            _prochaine = maintenant + Periode;
        }

        return tenue;
    }

    /// <summary>
    /// Abandonne la répétition en cours
    /// </summary>
    public void Reinitialiser() => _tenue = null;
}
