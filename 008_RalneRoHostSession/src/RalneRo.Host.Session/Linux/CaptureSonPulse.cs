using System;
using System.Runtime.Versioning;
using RalneRo.Host.Session.Audio;
using Microsoft.Extensions.Logging;

namespace RalneRo.Host.Session.Linux;

/// <summary>
/// Capture le son de l'OS sous Linux par PulseAudio (paquet libpulse), via le
/// moniteur de la sortie par défaut. Les blocs font 20 ms, en stéréo, en float
/// 32 bits à 48 kHz (960 trames). Ils sont remis tels quels au consommateur.
/// </summary>
[SupportedOSPlatform("linux")]
internal sealed class CaptureSonPulse : FilPulse, ICaptureAudio
{
    private Action<ReadOnlySpan<float>>? _surEchantillons;
    /// <summary>
    /// 960 frames × 2 channels is 20 ms of stereo at 48 kHz. This matches the 2 channels and 20 ms
    /// passed to Ouvrir, so each read fills exactly one fragment.
    /// </summary>
    private readonly float[] _trame = new float[960 * 2];

    public CaptureSonPulse(ILogger logger) : base(logger, "capture du son (PulseAudio)")
    {
    }

    public void Demarrer(Action<ReadOnlySpan<float>> surEchantillons)
    {
        ArgumentNullException.ThrowIfNull(surEchantillons);
        _surEchantillons = surEchantillons;
        DemarrerFil();
    }

    protected override PulseAudio.Flux Ouvrir()
        => PulseAudio.Ouvrir(PulseAudio.Sens.Enregistrement, PulseAudio.MoniteurParDefaut, "Son partagé",
            2, 20);

    protected override void Tour(PulseAudio.Flux flux)
    {
        flux.Lire(_trame);
        // The same buffer is reused every round, so the consumer must copy anything it keeps after
        // returning.
        _surEchantillons?.Invoke(_trame);
    }
}
