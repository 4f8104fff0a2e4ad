namespace RalneRo.Transport.Internes;

/// <summary>Estimateur du temps d'aller-retour et du délai de retransmission façon TCP.</summary>
/// <remarks>
/// Mesures exploitées uniquement sur un segment émis une seule fois.
/// </remarks>
internal sealed class EstimateurRtt
{
    /// <summary>Constante temporelle initiale avant la première mesure, en microsecondes.</summary>
    public const long RtoInitial = 250_000;

    /// <summary>Plancher de la constante temporelle, en microsecondes.</summary>
    public const long RtoMin = 40_000;

    /// <summary>Plafond de la constante temporelle, en microsecondes.</summary>
    public const long RtoMax = 2_000_000;

    private long _rttvar;

    /// <summary>Aller-retour moyen lissé en microsecondes, absent avant la première mesure.</summary>
    public long? Srtt { get; private set; }

    /// <summary>Constante temporelle courante en microsecondes.</summary>
    public long Rto { get; private set; } = RtoInitial;

    /// <summary>Intègre une mesure d'aller-retour en microsecondes.</summary>
    public void Echantillon(long rttMicro)
    {
        if (rttMicro < 0)
        {
            return; // mesure invalide
        }

        // The first sample seeds the variance at half the RTT, so 100 000 µs gives a variance of
        // 50 000 µs and an RTO of 300 000 µs.
        if (Srtt is not long srtt)
        {
            Srtt = rttMicro;
            _rttvar = rttMicro / 2;
        }
        else
        {
            // The variance is updated before the mean, so it measures the gap from the previous
            // smoothed value and not from the new one.
            _rttvar = (3 * _rttvar + Math.Abs(srtt - rttMicro)) / 4;
            Srtt = (7 * srtt + rttMicro) / 8;
        }

        // The 10 000 µs floor on the variance term keeps a near-zero variance from making the RTO
        // equal to Srtt.
        Rto = Math.Clamp(Srtt.Value + Math.Max(4 * _rttvar, 10_000), RtoMin, RtoMax);
    }
}
