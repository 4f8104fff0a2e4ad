using System;
using System.Globalization;

namespace RalneRo.Controller.Client.Mesure;

/// <summary>
/// Ligne de la route affichée à l'opérateur : route, latence, plafond réseau et alerte
/// de vidéo non chiffrée.
/// </summary>
public static class AffichageRoute
{
    /// <param name="route">Nom de la route affichée.</param>
    /// <param name="rttMs">RTT lissé ; absent — ligne sans latence.</param>
    /// <param name="adaptationPct">Plafond réseau 0..100 ; affiché sous 100.</param>
    /// <param name="videoEnClair">Vidéo non chiffrée — alerte ajoutée à la ligne.</param>
    public static string Libelle(string route, double? rttMs, int? adaptationPct = null, bool videoEnClair = false)
    {
        // Math.Round rounds halves to even, so 12.5 ms shows "12 ms" and 13.5 ms shows "14 ms".
        // The invariant culture keeps locale separators out of the line.
        var resultat = rttMs is { } ms
            ? route + " · " + Math.Round(ms).ToString("0", CultureInfo.InvariantCulture) + " ms"
            : route;
        // An absent cap, or one at or above 100 %, is left out of the line.
        if (adaptationPct is { } pct && pct < 100)
            resultat += " · réseau " + pct.ToString(CultureInfo.InvariantCulture) + " %";
        return videoEnClair ? resultat + " · vidéo non chiffrée" : resultat;
    }

    /// <summary>Niveau de latence : bon sous 30 ms, moyen sous 80 ms.</summary>
    public static NiveauLatence Niveau(double? rttMs) => rttMs switch
    {
        null => NiveauLatence.Inconnu,
        < 30 => NiveauLatence.Bon,
        < 80 => NiveauLatence.Moyen,
        _ => NiveauLatence.Mauvais,
    };
}
