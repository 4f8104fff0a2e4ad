namespace RalneRo.Media;

/// <summary>
/// Décodeur Opus : un paquet en entrée, ses trames PCM entrelacées (48 kHz stéréo, 960
/// échantillons par canal pour 20 ms) remises à <c>deposer</c> avec la séquence du paquet.
/// </summary>
public interface IDecodeurOpus : IDisposable
{
    void Decoder(uint sequence, ReadOnlySpan<byte> paquet, Action<uint, float[]> deposer);
}
