using RalneRo.Protocol.Control;

namespace RalneRo.Host.Session.Lanceur;

/// <summary>
/// Mode d’affichage d’un adaptateur : définition, cadence, profondeur de
/// couleur et entrelacement.
/// </summary>
public readonly record struct ModeAffichage(
    int Largeur,
    int Hauteur,
    int Frequence,
    int Bits = 32,
    bool Entrelace = false)
{
    public override string ToString() => $"{Largeur}×{Hauteur} @{Frequence} Hz";
}

/// <summary>
/// Écran du contrôleur : sa définition et, si elle est connue, sa cadence.
/// </summary>
public readonly record struct EcranControleur(int Largeur, int Hauteur, int? Frequence)
{
    /// <summary>
    /// L’écran que décrivent les décodeurs, ou <see langword="null"/> à défaut
    /// de définition valable.
    /// </summary>
    public static EcranControleur? Depuis(DecodeursMessage decodeurs)
    {
        ArgumentNullException.ThrowIfNull(decodeurs);
        return decodeurs.DefinitionEcranValide is { } definition
            ? new EcranControleur(definition.Item1, definition.Item2, decodeurs.CadenceEcranValide)
            : null;
    }

    public override string ToString() =>
        Frequence is { } frequence ? $"{Largeur}×{Hauteur} @{frequence} Hz" : $"{Largeur}×{Hauteur}";
}

/// <summary>
/// Choix du mode d’affichage du lancement : la plus grande surface qui tient
/// dans l’écran du contrôleur, le ratio le plus proche du sien à surface égale,
/// puis la cadence la plus haute qui ne dépasse pas la sienne.
/// </summary>
public static class ChoixModeAffichage
{
    /// <summary>Plancher de définition des modes candidats.</summary>
    public const int LargeurMin = 640;
    public const int HauteurMin = 480;

    /// <summary>
    /// Mode retenu, ou <see langword="null"/> quand le bureau courant tient déjà
    /// dans l’écran du contrôleur, qu’aucun mode ne convient ou que le mode
    /// retenu est l’actuel. La profondeur de couleur doit être celle de l’actuel.
    /// </summary>
    public static ModeAffichage? Choisir(
        IEnumerable<ModeAffichage> modes,
        ModeAffichage actuel,
        EcranControleur ecran)
    {
        if (modes is null)
        {
            throw new ArgumentNullException(nameof(modes));
        }
        // Rien à changer sans écran, ni quand le bureau y tient déjà.
        if (ecran.Largeur <= 0 || ecran.Hauteur <= 0 || actuel.Largeur <= ecran.Largeur && actuel.Hauteur <= ecran.Hauteur)
        {
            return null;
        }
        List<ModeAffichage> candidats =
        [
            .. modes
                .Where(m =>
                    !m.Entrelace
                    && m.Bits == actuel.Bits
                    && m.Largeur >= LargeurMin
                    && m.Hauteur >= HauteurMin
                    && m.Largeur <= ecran.Largeur
                    && m.Hauteur <= ecran.Hauteur)
                .Distinct()
        ];
        if (candidats.Count == 0)
        {
            return null;
        }
        // Surface d’abord, puis l’écart de ratio à l’écran du contrôleur (valeur
        // absolue du log), puis la largeur.
        double rapportEcran = (double)ecran.Largeur / ecran.Hauteur;
        // Area first, computed in long so a large width times height cannot overflow int
        // (1920×1080 = 2,073,600 beats 1680×1050 = 1,764,000). The absolute log makes a ratio
        // twice too wide and one twice too tall count the same.
        var taille = candidats.OrderByDescending(m => (long)m.Largeur * m.Hauteur)
            .ThenBy(m => Math.Abs(Math.Log((double)m.Largeur / m.Hauteur / rapportEcran)))
            .ThenByDescending(m => m.Largeur)
            .First();
        // Every mode of the winning size; bit depth is already fixed and interlaced modes are
        // excluded, so they differ only by frequency.
        var deMeilleureTaille = candidats.Where(m => m.Largeur == taille.Largeur && m.Hauteur == taille.Hauteur).ToList();
        // Les modes qui publient une cadence (au-delà de 1 Hz) passent avant les autres.
        var aCadencePubliee = deMeilleureTaille.Where(m => m.Frequence > 1).ToList();
        if (aCadencePubliee.Count > 0)
        {
            deMeilleureTaille = aCadencePubliee;
        }
        // La plus haute cadence qui ne dépasse pas la cible de plus de 1 Hz,
        // sinon la plus basse disponible.
        int cibleFrequence = ecran.Frequence ?? actuel.Frequence;
        // FirstOrDefault on a struct yields default, whose Largeur is 0. Example with target 60:
        // 59, 60 and 75 give 60; target 59 still accepts 60.
        var memeCadence =
            deMeilleureTaille.Where(m => m.Frequence <= cibleFrequence + 1)
                .OrderByDescending(m => m.Frequence)
                .FirstOrDefault();
        // Candidates are at least 640 wide, so Largeur 0 can only mean no mode at or below the
        // target.
        ModeAffichage retenu = memeCadence.Largeur > 0 ? memeCadence : deMeilleureTaille.OrderBy(m => m.Frequence).First();
        // Record struct equality compares all five fields, including Bits and Entrelace.
        return retenu == actuel ? null : retenu;
    }
}
