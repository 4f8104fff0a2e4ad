namespace RalneRo.Media;

/// <summary>
/// Encodeur Opus : une trame entrelacée de 960 échantillons par canal (20 ms à 48 kHz)
/// en entrée, des paquets Opus en sortie (aucun paquet : trame absorbée par la mise en tampon).
/// </summary>
public interface IEncodeurOpus : IDisposable
{
    /// <summary>
    /// Takes FloatsParTrame floats. An empty list means the frame was buffered, not that encoding
    /// failed.
    /// </summary>
    IReadOnlyList<byte[]> Encoder(ReadOnlySpan<float> trameEntrelacee);
}
