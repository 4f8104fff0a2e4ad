using RalneRo.Media;
using RalneRo.Protocol;

namespace RalneRo.Host.Session.Streaming;

/// <summary>
/// Pompe du son partagé : blocs stéréo entrelacés de la capture → trames de
/// 20 ms → Opus → <see cref="AudioMessage"/> numérotés, remis à l'émetteur.
/// </summary>
internal sealed class PompeAudio : IDisposable
{
    /// <summary>Paquet Opus au-delà duquel la trame n'est pas transmise.</summary>
    private const int PaquetMax = 4000;

    private readonly Action<AudioMessage> _emettre;
    private readonly IEncodeurOpus _encodeur;
    private readonly float[] _trame = new float[FormatAudio.FloatsParTrame];
    private readonly object _verrou = new();
    private int _remplissage;
    private uint _sequence;
    private bool _dispose;

    public PompeAudio(Action<AudioMessage> emettre, int debitBits)
    {
        _emettre = emettre ?? throw new ArgumentNullException(nameof(emettre));
        _encodeur = new EncodeurOpus(debitBits);
        Codec = $"{FormatAudio.Frequence / 1000} kHz stéréo {FormatAudio.DureeTrameMs} ms, {debitBits / 1000} kbit/s";
    }

    /// <summary>Description du flux encodé.</summary>
    public string Codec { get; }

    /// <summary>Bloc stéréo entrelacé de la capture — fil de capture.</summary>
    public void Ajouter(ReadOnlySpan<float> echantillons)
    {
        lock (_verrou)
        {
            while (!_dispose && !echantillons.IsEmpty)
            {
                int morceau = Math.Min(echantillons.Length, _trame.Length - _remplissage);
                echantillons[..morceau].CopyTo(_trame.AsSpan(_remplissage));
                _remplissage += morceau;
                echantillons = echantillons[morceau..];
                if (_remplissage < _trame.Length) continue;
                _remplissage = 0;
                foreach (var opus in _encodeur.Encoder(_trame))
                {
                    if (opus.Length < 1 || opus.Length > PaquetMax) continue;
                    _emettre(new AudioMessage(AudioCodec.Opus48kStereo20ms, _sequence++, opus));
                }
            }
        }
    }

    public void Dispose()
    {
        lock (_verrou)
        {
            if (_dispose) return;
            _dispose = true;
            _encodeur.Dispose();
        }
    }
}
