namespace RalneRo.Controller.Client.Micro;

/// <summary>
/// Capture du micro du contrôleur, envoyée à l'hôte.
/// </summary>
public interface ICaptureMicro : IDisposable
{
    /// <summary>Démarre ; <paramref name="surEchantillons"/> reçoit chaque bloc
    /// d'échantillons capturé, <paramref name="surEchec"/> le motif d'un échec.</summary>
    void Demarrer(Action<ReadOnlySpan<float>> surEchantillons, Action<string> surEchec);
    /// <summary>
    /// Counterpart of Demarrer; the capture is also released through IDisposable.
    /// </summary>
    void Arreter();
}
