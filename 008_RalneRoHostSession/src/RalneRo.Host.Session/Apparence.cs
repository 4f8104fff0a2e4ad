using Avalonia;
using Avalonia.Styling;
using RalneRo.Controller.Core.Reglages;

namespace RalneRo.Host.Session;

/// <summary>
/// Thème (apparence) global de l'app hôte — Clair / Sombre / Système.
/// Le choix est dans les Réglages (pilote distant) : on l'applique à l'app Avalonia et on le
/// persiste dans <c>reglages.json</c> pour qu'il s'applique aussi au prochain démarrage.
/// </summary>
public static class Apparence
{
    /// <summary>Thème enregistré sur ce poste (défaut « Clair »).</summary>
    public static string Lire()
    {
        // Any read or parse failure falls back to "clair" instead of throwing.
        try
        { return ThemeApparence.Normaliser(new ReglagesStore().Charger().Theme); }
        catch { return "clair"; }
    }

    /// <summary>Applique le thème à l'app Avalonia en cours (à appeler sur le thread d'UI).</summary>
    public static void Appliquer(string theme)
    {
        // Does nothing when no Avalonia application is running yet.
        if (Application.Current is { } app)
            app.RequestedThemeVariant = VersVariante(theme);
    }

    /// <summary>Applique et persiste dans les réglages (c'est ce qui reste après redémarrage).</summary>
    public static void Definir(string theme)
    {
        var t = ThemeApparence.Normaliser(theme);
        // Applied before saving, so a failed save still leaves the theme in effect for this
        // session.
        Appliquer(t);
        try
        {
            var store = new ReglagesStore();
            // Reloads the stored settings and copies them with only Theme replaced, so the other
            // saved settings are written back as they were.
            store.Sauvegarder(store.Charger() with { Theme = t });
        }
        catch { /* le choix reste appliqué pour la session */ }
    }

    /// <summary>Variante Avalonia ; « Système » suit l'apparence Windows, les autres surchargent.</summary>
    public static ThemeVariant VersVariante(string theme) => ThemeApparence.Normaliser(theme) switch
    {
        "sombre" => ThemeVariant.Dark,
        "systeme" => ThemeVariant.Default,
        _ => ThemeVariant.Light,
    };
}
