/*
 * Temporarily switches a captured monitor to a display mode matched to a remote viewer's screen,
 * then puts the original mode back. Viewers register their screen with DefinirEcran. Assortir then
 * finds the monitor's device, reads its current mode, lets ChoixModeAffichage pick a target,
 * applies it and records the change in _courant. ControleurParti, OublierTout, Rendre,
 * Definir(false) and Dispose restore through RendreSousVerrou, which falls back to the registry
 * mode when the original is refused. Each applied or restored change fires the optional modeChange
 * callback. Every field but _actif is read and written only under _verrou.
 */
using Microsoft.Extensions.Logging;
using RalneRo.Protocol;

namespace RalneRo.Host.Session.Lanceur;

/// <summary>
/// Origine is the mode read before the change and Applique the mode that was set, so a restore
/// reapplies Origine on Peripherique.
/// </summary>
public sealed record ModeAssorti(string Viewer, string Peripherique,
    ModeAffichage Origine, ModeAffichage Applique);

public sealed class ResolutionAssortie : IDisposable
{
    private readonly Func<IAffichageEcran?> _fabrique;
    private readonly ILogger _logger;
    private readonly Action? _modeChange;
    private IAffichageEcran? _affichage;
    /// <summary>
    /// Set before the factory runs, so the factory is called at most once even if it returns null
    /// or throws. After that, mode changes stay unsupported for this instance's lifetime.
    /// </summary>
    private bool _affichageFabrique;

    private readonly Lock _verrou = new();
    private readonly Dictionary<string, EcranControleur> _ecrans =
        new(StringComparer.Ordinal);

    /// <summary>
    /// Only one change can be outstanding: while this is non-null, Assortir refuses every viewer
    /// until a restore clears it.
    /// </summary>
    private ModeAssorti? _courant;
    /// <summary>
    /// Volatile because Definir reads and writes it outside the lock, while Actif and Assortir read
    /// it from other threads.
    /// </summary>
    private volatile bool _actif;

    public ResolutionAssortie(Func<IAffichageEcran?> fabrique, ILogger logger,
        bool actif, Action? modeChange = null)
    {
        ArgumentNullException.ThrowIfNull(fabrique);
        _fabrique = fabrique;
        _logger = logger ?? Microsoft.Extensions.Logging.Abstractions.NullLogger.Instance;
        _actif = actif;
        _modeChange = modeChange;
    }

    public bool Actif => _actif;
    public ModeAssorti? Courant { get { lock (_verrou) return _courant; } }

    public EcranControleur? Ecran(string viewer)
    {
        lock (_verrou)
            return _ecrans.TryGetValue(viewer, out var ecran) ? ecran : null;
    }

    public void DefinirEcran(string viewer, EcranControleur? ecran)
    {
        ArgumentNullException.ThrowIfNull(viewer);
        lock (_verrou)
        {
            // A null screen unregisters the viewer instead of storing a null entry.
            if (ecran is { } connu) _ecrans[viewer] = connu;
            else _ecrans.Remove(viewer);
        }
    }

    /// <summary>
    /// Turning the option off restores any applied mode at once. Turning it on changes nothing
    /// until the next Assortir.
    /// </summary>
    public void Definir(bool actif)
    {
        if (_actif == actif) return;
        _actif = actif;
        _logger.LogInformation("Mode Salon : résolution assortie {Etat}.",
            actif ? "activée" : "désactivée");
        if (!actif) Rendre("option coupée");
    }

    public bool Assortir(string viewer, MonitorInfo moniteur)
    {
        ArgumentNullException.ThrowIfNull(viewer);
        lock (_verrou)
        {
            // Fails when the option is off, when a mode is already applied for any viewer, or when
            // this viewer has no registered screen.
            if (!_actif || _courant != null || !_ecrans.TryGetValue(viewer, out var ecran))
                return false;
            // A zero or negative size means no monitor is being captured.
            if (moniteur.Width <= 0 || moniteur.Height <= 0)
            {
                _logger.LogInformation(
                    "Résolution assortie : aucun écran capturé, rien de changé pour {Viewer}.",
                    viewer);
                return false;
            }
            // Failures from the factory or the display calls are logged and reported as false.
            // Only OutOfMemoryException propagates.
            try { return AssortirSousVerrou(viewer, moniteur, ecran); }
            catch (Exception ex) when (ex is not OutOfMemoryException)
            {
                _logger.LogWarning(
                    "Résolution assortie : changement impossible pour {Viewer} ({Type} : {Message}).",
                    viewer, ex.GetType().Name, ex.Message);
                return false;
            }
        }
    }

    private bool AssortirSousVerrou(string viewer, MonitorInfo moniteur, EcranControleur ecran)
    {
        if (!_affichageFabrique)
        {
            _affichageFabrique = true;
            _affichage = _fabrique();
        }
        var affichage = _affichage;
        if (affichage is null)
        {
            _logger.LogInformation(
                "Résolution assortie : changement de mode non pris en charge sur ce poste.");
            return false;
        }
        // Each lookup that fails stops before anything is applied, so the display is left
        // untouched.
        if (affichage.Peripherique(moniteur) is not { } peripherique)
        {
            _logger.LogWarning(
                "Résolution assortie : périphérique de l'écran {L}×{H} @({X},{Y}) introuvable, rien de changé.",
                moniteur.Width, moniteur.Height, moniteur.X, moniteur.Y);
            return false;
        }
        if (affichage.ModeActuel(peripherique) is not { } actuel)
        {
            _logger.LogWarning(
                "Résolution assortie : mode actuel de {Peripherique} illisible, rien de changé.",
                peripherique);
            return false;
        }
        var modes = affichage.Modes(peripherique);
        // A null choice means no mode suits this screen better than the current one.
        if (ChoixModeAffichage.Choisir(modes, actuel, ecran) is not { } choisi)
        {
            _logger.LogInformation(
                "Résolution assortie : {Peripherique} reste en {Actuel} pour {Viewer} (écran {Ecran}, {Nombre} modes connus).",
                peripherique, actuel, viewer, ecran, modes.Count);
            return false;
        }
        if (!affichage.Appliquer(peripherique, choisi, out var erreur))
        {
            _logger.LogWarning(
                "Résolution assortie : {Peripherique} {Actuel} → {Choisi} REFUSÉ ({Erreur}).",
                peripherique, actuel, choisi, erreur);
            return false;
        }
        // Recorded only after Appliquer succeeds, so a restore only ever undoes a change that
        // actually happened.
        _courant = new ModeAssorti(viewer, peripherique, actuel, choisi);
        _logger.LogInformation(
            "Résolution assortie : {Peripherique} {Actuel} → {Choisi} pour {Viewer} (écran {Ecran}), sans écrire le registre.",
            peripherique, actuel, choisi, viewer, ecran);
        // The callback runs while _verrou is still held.
        Signaler();
        return true;
    }

    public void ControleurParti(string viewer)
    {
        ArgumentNullException.ThrowIfNull(viewer);
        lock (_verrou)
        {
            _ecrans.Remove(viewer);
            // Only the departure of the viewer that owns the applied mode triggers a restore.
            // Other viewers just lose their registered screen.
            if (_courant?.Viewer == viewer) RendreSousVerrou("départ de " + viewer);
        }
    }

    public void OublierTout(string raison)
    {
        lock (_verrou)
        {
            _ecrans.Clear();
            RendreSousVerrou(raison);
        }
    }

    public void Rendre(string raison)
    {
        lock (_verrou) RendreSousVerrou(raison);
    }

    private void RendreSousVerrou(string raison)
    {
        // Nothing to undo if no mode was applied or the display object was never created.
        if (_courant is not { } courant || _affichage is not { } affichage) return;
        // Cleared before the restore attempt, so a failed restore is not retried later and
        // Assortir can run again.
        _courant = null;
        try
        {
            if (affichage.Appliquer(courant.Peripherique, courant.Origine, out var erreur))
            {
                _logger.LogInformation(
                    "Résolution assortie : {Peripherique} rendu à {Origine} ({Raison}).",
                    courant.Peripherique, courant.Origine, raison);
            }
            else if (affichage.RetablirRegistre(courant.Peripherique, out var erreurRegistre))
            {
                // L'écran garde un mode hors catalogue : on revient à ce que
                // Windows sait lui-même remettre.
                _logger.LogWarning(
                    "Résolution assortie : {Origine} refusé ({Erreur}), {Peripherique} rendu au mode du registre ({Raison}).",
                    courant.Origine, erreur, courant.Peripherique, raison);
            }
            else
            {
                _logger.LogWarning(
                    "Résolution assortie : {Peripherique} NON rendu à {Origine} ({Erreur} ; registre : {ErreurRegistre}) ({Raison}).",
                    courant.Peripherique, courant.Origine, erreur, erreurRegistre, raison);
            }
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            _logger.LogWarning(
                "Résolution assortie : retour de {Peripherique} à {Origine} impossible ({Type} : {Message}) ({Raison}).",
                courant.Peripherique, courant.Origine, ex.GetType().Name, ex.Message, raison);
        }
        // Reached even when the restore was refused or threw, because the change is forgotten
        // either way.
        Signaler();
    }

    private void Signaler()
    {
        // Callback errors are logged at debug level so they never escape Assortir or the restore
        // paths.
        try { _modeChange?.Invoke(); }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            _logger.LogDebug("Résolution assortie : recalage de la capture en échec ({Motif}).", ex.Message);
        }
    }

    /// <summary>
    /// Disposing restores any applied mode. Registered screens are not cleared.
    /// </summary>
    public void Dispose() => Rendre("arrêt de l'agent");
}
