/*
 * Decodes incoming Opus audio packets and feeds the stereo samples into a jitter buffer that an
 * optional platform audio output reads from. The decoder and the output are created on the first
 * accepted packet. Both are torn down when listening is switched off, on disposal, or after any
 * decoding failure. One lock guards the decoder, the output and the state flags, so packets,
 * toggling and disposal can arrive from different threads. A failure puts the chain permanently
 * out of service and raises Impossible once the lock is released.
 */
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using RalneRo.Controller.Core.Session;
using RalneRo.Media;
using RalneRo.Protocol;

namespace RalneRo.Controller.Client;

/// <summary>
/// Décode Opus puis dépose le PCM stéréo dans un <see cref="TamponAntiGigue"/>.
/// </summary>
public sealed class ReceptionAudio : IDisposable
{
    private readonly Func<IDecodeurOpus> _fabriqueDecodeur;
    private readonly Func<ILecteurAudio?> _fabriqueLecteur;
    private readonly ILogger _logger;
    private readonly Action<uint, float[]> _deposer;
    private readonly object _verrou = new();
    private IDecodeurOpus? _decodeur;
    private ILecteurAudio? _lecteur;
    private bool _actif = true;
    private bool _horsService;
    private bool _dispose;

    /// <summary>Crée la chaîne d'écoute.</summary>
    public ReceptionAudio(
        Func<ILecteurAudio?>? fabriqueLecteur = null,
        Func<IDecodeurOpus>? fabriqueDecodeur = null,
        ILogger? logger = null)
    {
        _logger = logger ?? NullLogger.Instance;
        _fabriqueLecteur = fabriqueLecteur ?? (() => CreerLecteurParDefaut(_logger));
        _fabriqueDecodeur = fabriqueDecodeur ?? (() => new DecodeurOpus());
        // Stored once so each call to Decoder reuses the same delegate instead of converting the
        // method group again.
        _deposer = Deposer;
    }

    /// <summary>Levée avec le motif quand l'audio devient indisponible (chemin normal, pas une erreur).</summary>
    public event Action<string>? Impossible;

    private void Deposer(uint sequence, float[] echantillons)
    {
        PaquetsDecodes++;
        Tampon.Deposer(sequence, echantillons);
    }

    /// <summary>Tampon de lecture relié à la sortie audio.</summary>
    public TamponAntiGigue Tampon { get; } = new(
        FormatAudio.FloatsParTrame,
        PlateformeControleur.TamponAudio.Debut,
        PlateformeControleur.TamponAudio.Min,
        PlateformeControleur.TamponAudio.Max,
        FormatAudio.Canaux);

    /// <summary>Vrai si un flux doit encore être décodé.</summary>
    public bool Actif { get { lock (_verrou) return _actif; } }

    /// <summary>Nombre de paquets Opus réellement décodés.</summary>
    public long PaquetsDecodes { get; private set; }

    /// <summary>La réception reprend sur un tampon vide.</summary>
    public void Reinitialiser() => Tampon.Vider();

    /// <summary>Décode un paquet audio.</summary>
    public void SurPaquet(AudioMessage message)
    {
        ArgumentNullException.ThrowIfNull(message);
        string? impossible = null;
        lock (_verrou)
        {
            // Packets are dropped silently after disposal, while muted, once out of service, or
            // when the codec is not Opus48kStereo20ms.
            if (_dispose || !_actif || _horsService || message.Codec != AudioCodec.Opus48kStereo20ms)
            {
                return;
            }
            try
            {
                // A null output is allowed: packets are then still decoded into the buffer, but
                // nothing plays them.
                if (_decodeur is null)
                {
                    _decodeur = _fabriqueDecodeur();
                    _lecteur = _fabriqueLecteur();
                    _lecteur?.Demarrer(Tampon);
                }

                _decodeur.Decoder(message.Sequence, message.Paquet, _deposer);
            }
            catch (Exception exception)
            {
                // This flag is never cleared, so one failure stops audio for this instance's
                // lifetime; Activer(true) does not restore it.
                _horsService = true;
                FermerSansVerrou();
                impossible = exception.Message;
                _logger.LogWarning("Son indisponible sur ce poste : {Motif}", exception.Message);
            }
        }
        // The event is raised outside the lock so handlers never run while _verrou is held.
        if (impossible is not null)
        {
            Impossible?.Invoke(impossible);
        }
    }

    /// <summary>Active ou coupe l'écoute locale.</summary>
    public void Activer(bool actif)
    {
        lock (_verrou)
        {
            _actif = actif;
            if (!actif)
            {
                FermerSansVerrou();
            }
        }
    }

    /// <summary>
    /// The caller must hold _verrou. Nulling both fields makes the next accepted packet recreate
    /// the decoder and the output from an empty buffer.
    /// </summary>
    private void FermerSansVerrou()
    {
        _lecteur?.Arreter();
        _lecteur?.Dispose();
        _lecteur = null;
        _decodeur?.Dispose();
        _decodeur = null;
        Tampon.Vider();
    }

    private static ILecteurAudio? CreerLecteurParDefaut(ILogger logger) =>
        PlateformeControleur.FabriqueLecteurAudio(logger);

    /// <summary>Referme la chaîne audio.</summary>
    public void Dispose()
    {
        lock (_verrou)
        {
            _dispose = true;
            FermerSansVerrou();
        }
    }
}
