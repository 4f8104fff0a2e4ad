using System;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using RalneRo.Media;
using RalneRo.Protocol;

namespace RalneRo.Controller.Client.Micro;

/// <summary>
/// Pont micro : capture mono → trames stéréo de 20 ms → Opus → messages micro envoyés
/// au pair.
/// </summary>
public sealed class EnvoiMicro : IDisposable
{
    /// <summary>Débit cible de l'encodeur Opus, en bits par seconde.</summary>
    public const int DebitBits = 64_000;

    private readonly Func<ICaptureMicro?> _fabriqueCapture;
    private readonly Func<IEncodeurOpus?> _fabriqueEncodeur;
    private readonly Action<MicroMessage> _envoyer;
    private readonly ILogger _logger;
    private readonly object _verrou = new();
    /// <summary>
    /// The stereo buffer must hold two floats per mono sample, because each sample is written to
    /// both channels.
    /// </summary>
    private readonly float[] _trameMono = new float[FormatAudio.EchantillonsParTrame];
    private readonly float[] _trameStereo = new float[FormatAudio.FloatsParTrame];
    private int _remplissage;
    private ICaptureMicro? _capture;
    private IEncodeurOpus? _encodeur;
    /// <summary>
    /// Not reset when the bridge is cut, so numbering continues across activations.
    /// </summary>
    private uint _sequence;
    private bool _actif;
    private bool _dispose;

    /// <summary>Motif d'échec ou d'arrêt du micro.</summary>
    public event Action<string>? Impossible;

    /// <param name="fabriqueCapture">
    /// Fournit la capture du micro ; injectée en test (capture silencieuse) pour exercer
    /// tout de même l'encodeur Opus.
    /// </param>
    /// <param name="fabriqueEncodeur">Absente : encodeur Opus au débit cible. Injectée en test.</param>
    public EnvoiMicro(Func<ICaptureMicro?> fabriqueCapture,
                      Action<MicroMessage> envoyer,
                      Func<IEncodeurOpus?>? fabriqueEncodeur = null,
                      ILogger? logger = null)
    {
        _fabriqueCapture = fabriqueCapture ?? throw new ArgumentNullException(nameof(fabriqueCapture));
        _envoyer = envoyer ?? throw new ArgumentNullException(nameof(envoyer));
        _fabriqueEncodeur = fabriqueEncodeur ?? (() => new EncodeurOpus(DebitBits));
        _logger = logger ?? NullLogger.Instance;
    }

    /// <summary>Actif.</summary>
    public bool Actif
    {
        get { lock (_verrou) return _actif; }
    }

    /// <summary>Nombre de trames Opus émises.</summary>
    // Lu hors verrou alors que `SurEchantillons` écrit sous `_verrou` ; les
    // observateurs n'ont pas besoin d'une vue exacte à l'instant.
    public long TramesEmises { get; private set; }

    /// <summary>Active ou coupe le pont ; une coupure ferme capture et encodeur.</summary>
    public void Activer(bool actif)
    {
        ICaptureMicro? capture;
        string? echec = null;
        ICaptureMicro? aFermer = null;
        lock (_verrou)
        {
            // Repeating the current state, or any call after Dispose, does nothing. Two
            // activations therefore never open two captures.
            if (_dispose || _actif == actif) return;
            if (!actif)
            {
                aFermer = FermerSansVerrou();
            }
            else
            {
                try
                {
                    // The encoder is created before the capture. If the capture factory fails, the
                    // catch still has an encoder to dispose.
                    _encodeur = _fabriqueEncodeur();
                    _capture = _fabriqueCapture() ?? throw new InvalidOperationException("aucun micro sur ce poste");
                    _remplissage = 0;
                    // State is complete before Demarrer. Samples delivered from inside it on this
                    // thread re-enter the lock and find the encoder ready; other threads wait for
                    // the lock.
                    _actif = true;
                    capture = _capture;
                    capture.Demarrer(SurEchantillons, motif => SurEchec(capture, motif));
                }
                catch (Exception exc)
                {
                    // Rien ne reste à moitié actif : encodeur relâché ici.
                    aFermer = FermerSansVerrou();
                    echec = exc.Message;
                }
            }
        }
        // Arrêt hors verrou : l'arrêt de la capture peut bloquer.
        Arreter(aFermer);
        if (echec is not null)
        {
            _logger.LogWarning("Micro impossible : {Motif}", echec);
            Impossible?.Invoke(echec);
        }
    }

    /// <summary>Entrée audio — thread de capture. Rythme les trames de 20 ms.</summary>
    internal void SurEchantillons(ReadOnlySpan<float> mono)
    {
        string? arretSurErreur = null;
        ICaptureMicro? aFermer = null;
        lock (_verrou)
        {
            // Samples are appended across calls, and a partial frame stays in _trameMono until the
            // next call. Rechecking _actif on each pass drops the remaining samples after an
            // encoding failure.
            while (_actif && !mono.IsEmpty)
            {
                var morceau = Math.Min(mono.Length, _trameMono.Length - _remplissage);
                mono.Slice(0, morceau).CopyTo(_trameMono.AsSpan(_remplissage));
                _remplissage += morceau;
                mono = mono.Slice(morceau);
                if (_remplissage < _trameMono.Length) continue;
                _remplissage = 0;
                for (var i = 0; i < _trameMono.Length; i++)
                {
                    _trameStereo[2 * i] = _trameMono[i];
                    _trameStereo[2 * i + 1] = _trameMono[i];
                }
                try
                {
                    // One frame may yield zero or several packets. The sequence advances only for
                    // packets actually sent, so skipped packets leave no gap.
                    foreach (var opus in _encodeur!.Encoder(_trameStereo))
                    {
                        // Trame vide ou au-delà de 4000 octets : jamais transmise.
                        if (opus.Length < 1 || opus.Length > ProtocolLimits.MaxAudioPayloadBytes) continue;
                        _envoyer(MicroMessage.Create(AudioCodec.Opus48kStereo20ms, _sequence++, opus));
                        TramesEmises++;
                    }
                }
                catch (InvalidOperationException exc)
                {
                    // Encodage en échec : motif explicite, pont coupé.
                    arretSurErreur = "encodage Opus en échec (" + exc.Message + ")";
                    aFermer = FermerSansVerrou();
                    break;
                }
            }
        }
        Arreter(aFermer);
        if (arretSurErreur is not null) Impossible?.Invoke(arretSurErreur);
    }

    private void SurEchec(ICaptureMicro capture, string motif)
    {
        lock (_verrou)
        {
            // Une capture déjà remplacée ou coupée reste muette.
            if (!ReferenceEquals(capture, _capture)) return;
            // The returned capture is the one passed in; it is stopped below, outside the lock.
            FermerSansVerrou();
        }
        Arreter(capture);
        _logger.LogWarning("Micro impossible : {Motif}", motif);
        Impossible?.Invoke(motif);
    }

    private ICaptureMicro? FermerSansVerrou()
    {
        // The caller must hold _verrou, then stop the returned capture outside it. The encoder is
        // disposed here, under the lock, because SurEchantillons only uses it under that lock.
        _actif = false;
        var capture = _capture;
        _capture = null;
        _encodeur?.Dispose();
        _encodeur = null;
        _remplissage = 0;
        return capture;
    }

    private static void Arreter(ICaptureMicro? capture)
    {
        // The capture is stopped before it is disposed. A null capture is a no-op, so a second
        // Dispose does nothing.
        capture?.Arreter();
        capture?.Dispose();
    }

    /// <summary>Libération — capture et encodeur relâchés.</summary>
    public void Dispose()
    {
        ICaptureMicro? capture;
        lock (_verrou)
        {
            _dispose = true;
            capture = FermerSansVerrou();
        }
        // Arrêt hors verrou — même raison que dans Activer.
        Arreter(capture);
    }
}
