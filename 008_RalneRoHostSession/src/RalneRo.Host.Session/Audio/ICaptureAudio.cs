namespace RalneRo.Host.Session.Audio;

/// <summary>Port de capture son.</summary>
public interface ICaptureAudio : IDisposable
{
    /// <summary>Démarre et transmet par rappel.</summary>
    /// <param name="surEchantillons">Bloc stéréo entrelacé.</param>
    void Demarrer(Action<ReadOnlySpan<float>> surEchantillons);

    /// <summary>Arrête la capture.</summary>
    void Arreter();
}
