namespace RalneRo.Host.Session.Capture;

/// <summary>Numéros de version des captures (<see cref="CapturedScreen.Version"/>).</summary>
/// <remarks>
/// Le compteur est partagé par <b>tous les capturateurs du process</b>.
/// </remarks>
internal static class VersionsCapture
{
    /// <summary>
    /// Interlocked.Increment keeps numbers unique across threads, and the first version returned is
    /// 1.
    /// </summary>
    private static long _derniere;

    /// <summary>Prochain numéro de version — <b>strictement croissant</b> sur l'ensemble du process, à appeler à chaque image nouvelle.</summary>
    public static long Suivante() => Interlocked.Increment(ref _derniere);
}
