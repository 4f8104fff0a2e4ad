/*
 * Captures mono audio from a PulseAudio recording stream and hands each frame it reads to a caller
 * callback, with a second callback for failures to open the stream. Demarrer stores both callbacks
 * before calling DemarrerFil, so the hooks the base class calls (Ouvrir, SurEchecOuverture, Tour)
 * already see them set.
 */
using RalneRo.Controller.Client.Micro;
using Microsoft.Extensions.Logging;

namespace RalneRo.Host.Session.Linux;

/// <summary>Micro lu sur la source PulseAudio par défaut.</summary>
[System.Runtime.Versioning.SupportedOSPlatform("linux")]
internal sealed class CaptureMicroPulse : FilPulse, RalneRo.Controller.Client.Micro.ICaptureMicro
{
    /// <summary>
    /// One buffer is reused for every read, so the span given to the callback holds valid data only
    /// until the next Tour overwrites it; a consumer must copy anything it keeps.
    /// </summary>
    private readonly float[] _trame = new float[960];
    private Action<ReadOnlySpan<float>>? _surEchantillons;
    private Action<string>? _surEchec;

    public CaptureMicroPulse(ILogger logger)
        : base(logger, "micro (PulseAudio)") { }

    public void Demarrer(Action<ReadOnlySpan<float>> surEchantillons, Action<string> surEchec)
    {
        this._surEchantillons = surEchantillons;
        this._surEchec = surEchec;
        DemarrerFil();
    }

    protected override PulseAudio.Flux Ouvrir()
        => PulseAudio.Ouvrir(PulseAudio.Sens.Enregistrement, null, "Micro", canaux: 1, latenceMs: 20);

    protected override bool SurEchecOuverture(string motif)
    {
        this._surEchec?.Invoke(motif);
        return true;
    }

    protected override void Tour(PulseAudio.Flux flux)
    {
        flux.Lire(this._trame);
        this._surEchantillons?.Invoke(this._trame);
    }
}
