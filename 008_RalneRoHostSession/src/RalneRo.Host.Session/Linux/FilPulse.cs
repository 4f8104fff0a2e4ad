using System;
using System.IO;
using System.Threading;
using Microsoft.Extensions.Logging;

namespace RalneRo.Host.Session.Linux;

/// <summary>
/// Charpente commune des fils audio PulseAudio. Chaque flux a son thread dédié,
/// bloquant à la période. L'arrêt est demandé par un drapeau, et le thread est
/// attendu au plus 2 s. Si PulseAudio est absent ou le serveur injoignable, un
/// nouvel essai a lieu toutes les 2 s, car PulseAudio peut démarrer après
/// l'hôte. Si le flux tombe en cours de route, il est rouvert.
/// </summary>
[System.Runtime.Versioning.SupportedOSPlatform("linux")]
internal abstract class FilPulse : IDisposable
{
    private Thread? _fil;
    /// <summary>
    /// Volatile so the audio thread sees the stop request without taking the lock.
    /// </summary>
    private volatile bool _arret;
    private readonly object _verrou = new();

    protected FilPulse(ILogger logger, string nom)
    {
        Logger = logger;
        Nom = nom;
    }

    protected ILogger Logger { get; }

    protected string Nom { get; }

    /// <summary>Vrai une fois l'arrêt demandé.</summary>
    protected bool Arret => _arret;

    protected void DemarrerFil()
    {
        lock (_verrou)
        {
            if (_fil is not null)
            {
                return; // déjà en fonction
            }
            _arret = false;
            _fil = new Thread(Boucle) { IsBackground = true, Name = "RalneRo " + Nom, Priority = ThreadPriority.AboveNormal };
            _fil.Start();
        }
    }

    /// <summary>Idempotent, bloque ≤ 2 s (fin d'un bloc en cours).</summary>
    public void Arreter()
    {
        Thread? f;
        lock (_verrou)
        {
            f = _fil;
            _fil = null;
            _arret = true;
        }
        // The join happens outside the lock, so other calls are not blocked while the thread
        // finishes its current block. After 2 s the thread is no longer waited for.
        f?.Join(TimeSpan.FromSeconds(2));
    }

    public void Dispose()
    {
        Arreter();
    }

    protected abstract PulseAudio.Flux Ouvrir();
    protected abstract void Tour(PulseAudio.Flux flux);

    /// <summary>
    /// Appelé à chaque échec d'ouverture. Vrai pour abandonner la boucle au lieu
    /// de réessayer.
    /// </summary>
    protected virtual bool SurEchecOuverture(string motif) => false;

    private void Boucle()
    {
        bool panne = false; // panne déjà signalée : une seule mention

        // The flag is only checked between opening attempts and between rounds, so a stop waits
        // for the current blocking read or write to return.
        while (!_arret)
        {
            PulseAudio.Flux flux;
            try
            {
                flux = Ouvrir();
            }
            catch (InvalidOperationException e)
            {
                // While the server stays unreachable, the warning is logged once, not every 2 s.
                if (!panne)
                {
                    Logger.LogWarning("{Nom} indisponible : {Motif} (nouvel essai toutes les 2 s).", Nom, e.Message);
                    panne = true;
                }
                if (SurEchecOuverture(e.Message))
                {
                    break;
                }
                // This sleep does not wake on Arreter, so a stop during a retry can use up most of
                // the 2 s join.
                Thread.Sleep(2000);
                continue;
            }

            if (panne)
            {
                Logger.LogInformation("{Nom} rétabli.", Nom);
                panne = false;
            }

            using (flux)
            {
                try
                {
                    while (!_arret)
                    {
                        Tour(flux);
                    }
                }
                catch (IOException e)
                {
                    // Serveur parti (ou flux invalidé) : réouverture au prochain tour.
                    Logger.LogWarning("{Nom} interrompu : {Motif}.", Nom, e.Message);
                    // A short pause before reopening keeps a server that keeps dropping from
                    // causing a tight loop.
                    Thread.Sleep(500);
                }
            }
        }
    }
}
