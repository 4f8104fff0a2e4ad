using RalneRo.Protocol.Comptes;

namespace RalneRo.Controller.Core.Reglages;

/// <summary>
/// Transpose les droits de licence sur les réglages complets ; le mode souris est conservé.
/// </summary>
public static class LimitesLicenceFlux
{
    public static ReglagesConnexion Limiter(this ReglagesConnexion reglages, DroitsLicence droits)
    {
        ArgumentNullException.ThrowIfNull(reglages);

        // Normalising first replaces null profiles with the defaults. SourisJeu must be copied
        // explicitly, or the new record would fall back to Absolue.
        var normalise = reglages.Normaliser();
        return new ReglagesConnexion(
            ReglagesFlux.Limiter(normalise.Standard, droits),
            ReglagesFlux.Limiter(normalise.Jeu, droits))
        {
            SourisJeu = normalise.SourisJeu
        };
    }
}
