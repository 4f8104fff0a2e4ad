using System;
using RalneRo.Protocol;

namespace RalneRo.Controller.Client.Mesure;

/// <summary>
/// Mesure continue de la latence de la route par ping/pong : RTT brut, RTT lissé, et
/// route déclarée inconnue après plusieurs pings sans réponse.
/// </summary>
public sealed class MesureRoute
{
    /// <summary>Coefficient de lissage exponentiel.</summary>
    public const double Alpha = 0.25;

    /// <summary>Pings consécutifs sans réponse tolérés ; au-delà, latence inconnue.</summary>
    public const int PingsSansReponseMax = 3;

    /// <summary>Aberration au-delà — on n'additionne pas un RTT absurde.</summary>
    public const long RttMaxMicros = 60_000_000;

    /// <summary>
    /// Numbering starts at 1 and skips 0 when it wraps. A 0 in _dernierNumeroEmis means no ping has
    /// been sent yet, and a pong numbered 0 is rejected.
    /// </summary>
    private uint _prochainNumero = 1;
    private uint _dernierNumeroEmis;
    private int _sansReponse;

    /// <summary>Latence lissée — absente tant qu'aucun pong valide n'est rentré.</summary>
    public double? RttLisseMs { get; private set; }

    /// <summary>Dernier RTT brut, sans lissage.</summary>
    public double? DernierRttMs { get; private set; }

    /// <summary>Prochain ping ; <paramref name="devenuInconnu"/> quand la latence vient de devenir inconnue.</summary>
    public PingMessage ProchainPing(long maintenantMicros, out bool devenuInconnu)
    {
        devenuInconnu = false;
        if (_dernierNumeroEmis != 0)
        {
            // Counts the pings sent since the last valid pong; the first ping after a reset is not
            // counted. Only a known latency is cleared, so devenuInconnu fires once per loss.
            if (++_sansReponse >= PingsSansReponseMax && RttLisseMs is not null)
            {
                RttLisseMs = null;
                devenuInconnu = true;
            }
        }

        var numero = _prochainNumero;
        _prochainNumero = _prochainNumero == uint.MaxValue ? 1 : _prochainNumero + 1;
        _dernierNumeroEmis = numero;
        return new PingMessage(numero, maintenantMicros);
    }

    /// <summary>Réponse ; vrai si elle a mis à jour l'affichage.</summary>
    public bool SurPong(PongMessage pong, long maintenantMicros)
    {
        ArgumentNullException.ThrowIfNull(pong);
        var attente = maintenantMicros - pong.HorodatageMicros;
        if (_dernierNumeroEmis == 0 || pong.Numero == 0 || attente < 0 ||
            attente > RttMaxMicros || EcartNumero(pong.Numero) > 12)
        {
            // Pong invalide, aberrant ou trop ancien : ignoré.
            return false;
        }
        var brut = attente / 1000.0;
        DernierRttMs = brut;
        // Exponential smoothing: a previous value of 40 ms and a raw value of 60 ms give 40 + 0.25
        // × 20 = 45 ms. The first valid pong sets the value directly.
        RttLisseMs = RttLisseMs is { } precedent ? precedent + Alpha * (brut - precedent) : brut;
        _sansReponse = 0;
        return true;
    }

    /// <summary>Repart de zéro — lissage et compteurs.</summary>
    public void Reinitialiser()
    {
        _prochainNumero = 1;
        _dernierNumeroEmis = 0;
        _sansReponse = 0;
        RttLisseMs = DernierRttMs = null;
    }

    /// <summary>
    /// The difference is unsigned. A pong numbered above the last ping wraps to a huge value and is
    /// rejected. Across the wrap, a last ping of 2 and a pong of uint.MaxValue give 3.
    /// </summary>
    private uint EcartNumero(uint numero) => _dernierNumeroEmis - numero;
}
