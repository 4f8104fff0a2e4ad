namespace RalneRo.Protocol.Control;

/// <summary>
/// Charge locale d'un relais, exprimée sur une même fenêtre pour le débit reçu et
/// envoyé.
/// </summary>
public sealed record ChargeRelais(
    double DebitEntrantMbps,
    double DebitSortantMbps,
    double CpuPourcent,
    int MemoireMo,
    int AllocationsUdp,
    int CapaciteMbps,
    string Region,
    int SeuilAcceptation,
    bool Accepte,
    int FenetreSecondes = CalculCharge.FenetreSecondes);

/// <summary>Calcul de la charge d'un relais et règle d'acceptation.</summary>
public static class CalculCharge
{
    public const int FenetreSecondes = 10;
    public const int SeuilParDefaut = 80;

    /// <summary>Pourcentage retenu : maximum du plus chargé des deux sens et du CPU.</summary>
    public static int Pourcentage(ChargeRelais charge)
    {
        ArgumentNullException.ThrowIfNull(charge);
        // Zero or negative capacity ignores throughput, so the load comes from CPU alone. Example:
        // 30 in, 60 out, capacity 120 gives 50%.
        var capaciteDebit = charge.CapaciteMbps > 0
            ? 100.0 * Math.Max(Positif(charge.DebitEntrantMbps), Positif(charge.DebitSortantMbps)) / charge.CapaciteMbps : 0;
        var pourcentage = Math.Max(capaciteDebit, Positif(charge.CpuPourcent));
        // Rounds half away from zero, so 79.5 becomes 80.
        return (int)Math.Round(Math.Clamp(pourcentage, 0, 100),
            MidpointRounding.AwayFromZero);
    }

    public static bool Accepte(int pourcentage, int seuil)
    {
        // A threshold outside 1..100 falls back to 80. Acceptance is strict, so a load of 80% is
        // refused at a threshold of 80.
        var effectif = seuil is >= 1 and <= 100 ? seuil : SeuilParDefaut;
        return pourcentage < effectif;
    }

    private static double Positif(double valeur)
        => double.IsFinite(valeur) && valeur > 0 ? valeur : 0;
}
