using RalneRo.Protocol;

namespace RalneRo.Host.Session.Streaming;

/// <summary>
/// Adaptation du débit vidéo aux pertes que rapportent les contrôleurs
/// (<see cref="RapportReceptionMessage"/>, flux mesure) : baisse franche dès que
/// des images se perdent, remontée lente quand le lien redevient propre. Le
/// facteur retenu est celui du contrôleur le plus mal servi.
/// </summary>
internal sealed class AdaptationDebit
{
    /// <summary>Part d'images perdues au-delà de laquelle le débit baisse.</summary>
    internal const double SeuilPerte = 0.02;

    /// <summary>Remontée par rapport sans perte.</summary>
    internal const double PasRemontee = 0.05;

    /// <summary>Délai sans remontée après une baisse.</summary>
    internal static readonly TimeSpan AttenteRemontee = TimeSpan.FromSeconds(2);

    internal const double FacteurMin = 0.15;

    private readonly object _verrou = new();
    private readonly Dictionary<string, (double Facteur, DateTime DerniereBaisse)> _controleurs = new(StringComparer.Ordinal);
    private double _publie = 1.0;

    /// <summary>Écart minimal avant de publier un nouveau facteur (un encodeur
    /// qui ne règle pas son débit à chaud se rouvre à chaque publication).</summary>
    public double PasPublication { get; set; } = 0.05;

    /// <summary>Repart du débit nominal (nouvelle connexion au relais).</summary>
    public void Reinitialiser()
    {
        lock (_verrou)
        {
            _controleurs.Clear();
            _publie = 1.0;
        }
    }

    /// <summary>Oublie un contrôleur parti.</summary>
    public void Oublier(string? viewerId)
    {
        if (viewerId is null) return;
        lock (_verrou)
            _controleurs.Remove(viewerId);
    }

    /// <summary>Intègre le rapport d'un contrôleur ; renvoie le facteur à publier
    /// (]0 ; 1]) quand il s'écarte assez du dernier publié, sinon <c>null</c>.</summary>
    public double? Rapporter(string viewerId, RapportReceptionMessage rapport, DateTime maintenant)
    {
        ArgumentNullException.ThrowIfNull(rapport);
        int total = rapport.ImagesRecues + rapport.ImagesPerdues;
        if (total == 0) return null;
        double perte = (double)rapport.ImagesPerdues / total;
        lock (_verrou)
        {
            var (facteur, baisse) = _controleurs.TryGetValue(viewerId, out var etat)
                ? etat
                : (1.0, DateTime.MinValue);
            if (perte >= SeuilPerte)
            {
                facteur = Math.Max(FacteurMin, facteur * (1 - Math.Min(0.5, perte)));
                baisse = maintenant;
            }
            else if (rapport.ImagesPerdues == 0 && maintenant - baisse >= AttenteRemontee)
            {
                facteur = Math.Min(1.0, facteur + PasRemontee);
            }
            _controleurs[viewerId] = (facteur, baisse);

            double global = _controleurs.Values.Min(c => c.Facteur);
            bool ecart = Math.Abs(global - _publie) >= PasPublication - 1e-9;
            bool retourNominal = global >= 1.0 && _publie < 1.0;
            bool plancher = global <= FacteurMin && _publie > FacteurMin;
            if (!ecart && !retourNominal && !plancher) return null;
            _publie = global;
            return global;
        }
    }
}
