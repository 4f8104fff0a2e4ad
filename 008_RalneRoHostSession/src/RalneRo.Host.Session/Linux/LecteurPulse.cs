/*
 * Plays received session audio on a two-channel PulseAudio output stream by pulling frames from a
 * TamponAntiGigue jitter buffer and writing them to the stream. Demarrer must supply the buffer
 * before the base thread starts, because Tour dereferences it without a null check.
 */
using RalneRo.Controller.Core.Session;
using Microsoft.Extensions.Logging;

namespace RalneRo.Host.Session.Linux;

/// <summary>Restitution du son reçu vers un périphérique PulseAudio.</summary>
[System.Runtime.Versioning.SupportedOSPlatform("linux")]
internal sealed class LecteurPulse : FilPulse, RalneRo.Controller.Client.ILecteurAudio
{
    /// <summary>
    /// A single frame buffer is reused on every Tour: Tirer fills it, then Ecrire sends it, so
    /// these two calls must stay in this order.
    /// </summary>
    private readonly float[] _trame = new float[1920];
    private TamponAntiGigue? source;
    private string? _peripherique, _nomFlux;

    public LecteurPulse(ILogger logger, string? peripherique = null, string nomFlux = "Son de la session")
        : base(logger, "restitution du son (PulseAudio)")
    {
        this._peripherique = peripherique;
        this._nomFlux = nomFlux;
    }

    public void Demarrer(TamponAntiGigue source)
    {
        // A null buffer is rejected here, before it can reach the unchecked use in Tour.
        ArgumentNullException.ThrowIfNull(source);
        this.source = source;
        DemarrerFil();
    }

    protected override PulseAudio.Flux Ouvrir()
        // 60 ms, calage court : le tampon anti-gigue s'occupe déjà de compenser le réseau.
        => PulseAudio.Ouvrir(PulseAudio.Sens.Lecture, this._peripherique, this._nomFlux, canaux: 2, latenceMs: 60);

    protected override void Tour(PulseAudio.Flux flux)
    {
        this.source!.Tirer(this._trame);
        flux.Ecrire(this._trame);
    }
}
