using System.Diagnostics;
using RalneRo.Controller.Core.Session;
using RalneRo.Host.Session.Streaming;
using RalneRo.Protocol;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace RalneRo.Host.Session.Controle;

/// <summary>
/// Recopie sur l'hôte l'état des manettes locales et rejoue en local
/// les vibrations demandées par l'hôte.
/// </summary>
public sealed class RedirectionManette : IDisposable
{
    // Un relevé toutes les 8 ms.
    private const int PeriodeMs = 8;

    // Une manette absente est re-cherchée à ce rythme : assez peu pour ne pas
    // interroger la pile à chaque tour de boucle.
    private const long SondeVidesMs = 1000;

    private readonly ISourceManettes _source;
    private readonly Action<ManetteMessage> _envoyer;

    /// <summary>
    /// Journal des branchements et des vibrations. Optionnel : sans journal, rien n'est écrit.
    /// </summary>
    private readonly ILogger _journal;

    /// <summary>Fil de la boucle de redirection, tant qu'elle est active.</summary>
    private Thread? _fil;

    /// <summary>
    /// Témoin d'activité lisible depuis la boucle et depuis l'arrêt.
    /// </summary>
    private volatile bool _actif;

    /// <summary>
    /// Suivi des manettes, touché par le fil de redirection et par l'arrêt :
    /// l'accès est sérialisé.
    /// </summary>
    private readonly SuiviManettes _suivi = new();
    private readonly object _verrou = new();

    /// <summary>Manettes locales encore en vibration : à éteindre à l'arrêt.</summary>
    private readonly bool[] _vibrees = new bool[4];

    /// <summary>Nombre de vibrations vues : la première se journalise.</summary>
    private int _vibrationsJournalisees;

    public RedirectionManette(ISourceManettes source, Action<ManetteMessage> envoyer, ILogger? journal = null)
    {
        _source = source;
        _envoyer = envoyer;
        _journal = journal ?? NullLogger.Instance;
    }

    public bool Active => _actif;

    public void Activer(bool actif)
    {
        Thread? aJoindre = null;
        lock (_verrou)
        {
            if (actif == _actif) return;
            _actif = actif;
            if (actif)
            {
                _fil = new Thread(Boucle) { IsBackground = true, Name = "RalneRo.RedirectionManette" };
                _fil.Start();
                return;
            }
            aJoindre = _fil;
            _fil = null;
        }

        if (aJoindre is null) return;
        // Hors du verrou : le fil pourrait en avoir besoin à l'instant où on le coupe.
        aJoindre.Join(TimeSpan.FromSeconds(1));
        Terminer();
    }

    /// <summary>
    /// Rejoue sur la manette locale un retour de force arrivé de l'hôte.
    /// Sans effet si la redirection est coupée.
    /// </summary>
    public void SurVibration(VibrationManetteMessage vibration)
    {
        var premiere = Interlocked.Increment(ref _vibrationsJournalisees) == 1;
        if (!Active)
        {
            if (premiere)
                _journal.LogInformation("Manette : vibration reçue de l'hôte mais redirection coupée, ignorée.");
            return;
        }

        if (vibration.Index < 0 || vibration.Index >= _vibrees.Length)
        {
            _journal.LogInformation(
                "Manette : vibration de l'hôte pour un emplacement inconnu #{Index}, ignorée.",
                vibration.Index);
            return;
        }

        var (gauche, droit) = SuiviManettes.VersXInput(vibration);
        _vibrees[vibration.Index] = gauche != 0 || droit != 0;
        var applique = _source.Vibrer(vibration.Index, gauche, droit);
        if (premiere || !applique)
        {
            // Après un refus, le compteur repart à zéro : la vibration suivante
            // est journalisée à nouveau.
            if (!applique) Interlocked.Exchange(ref _vibrationsJournalisees, 0);
            _journal.LogInformation(
                "Manette : vibration de l'hôte {Etat} sur la manette locale #{Index} ({Gauche}/{Droit}).",
                applique ? "rejouée" : "REFUSÉE par XInput", vibration.Index, gauche, droit);
        }
    }

    private void Boucle()
    {
        var chrono = Stopwatch.StartNew();
        // Échéance de la prochaine sonde d'un emplacement vide.
        var prochaineSonde = new long[4];
        // Pour ne journaliser une manette redirigée qu'à son apparition.
        var connues = new bool[4];

        ResolutionMinuterie.Demander();
        try
        {
            while (_actif)
            {
                var sondeAt = chrono.ElapsedMilliseconds;
                for (var index = 0; index < 4 && _actif; index++)
                {
                    // Un emplacement vide n'est re-sondé qu'à son échéance.
                    if (!connues[index] && sondeAt < prochaineSonde[index]) continue;

                    var actuel = _source.Lire(index);
                    if (actuel is not null && !connues[index])
                        _journal.LogInformation(
                            "Manette : manette locale #{Index} redirigée ({Description}).",
                            index, _source.Decrire(index) ?? "description indisponible");
                    connues[index] = actuel is not null;
                    if (actuel is null) prochaineSonde[index] = sondeAt + SondeVidesMs;

                    ManetteMessage? message;
                    lock (_suivi) message = _actif ? _suivi.Suivre(index, actuel, sondeAt) : null;
                    if (message is not null) Envoyer(message);
                }
                Thread.Sleep(PeriodeMs);
            }
        }
        finally
        {
            // Rend la résolution d'horloge demandée au départ.
            ResolutionMinuterie.Rendre();
        }
    }

    /// <summary>Rend à l'hôte les manettes encore pressées et coupe les vibrations locales.</summary>
    private void Terminer()
    {
        IReadOnlyList<ManetteMessage> finales;
        lock (_suivi) finales = _suivi.Arreter();
        foreach (var relache in finales) Envoyer(relache);

        for (var index = 0; index < _vibrees.Length; index++)
        {
            if (_vibrees[index])
            {
                _vibrees[index] = false;
                _source.Vibrer(index, 0, 0);
            }
        }
    }

    private void Envoyer(ManetteMessage message)
    {
        try { _envoyer(message); } catch { /* le canal peut tomber au moment même où l'opérateur lâche la manette */ }
    }

    public void Dispose() => Activer(false);
}
