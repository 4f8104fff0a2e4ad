using System;
using System.Globalization;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;

namespace RalneRo.Controller.Salon;

/// <summary>
/// Horloge du salon (pendant du <c>.sal-clock</c> web) : l'heure, les secondes si on les demande,
/// la date en dessous (« &lt;jour&gt; &lt;date&gt; ») pour l'en-tête de l'accueil.
/// Elle ne bat que tant qu'elle est affichée.
/// </summary>
public sealed class HorlogeSalon : UserControl
{
    private readonly TextBlock _heure;
    private readonly TextBlock _date;
    private readonly bool _avecSecondes;
    private readonly bool _securite;
    private readonly DispatcherTimer _minuteur = new() { Interval = TimeSpan.FromSeconds(1) };

    /// <summary>
    /// Horloge d'en-tête, calée à droite. <paramref name="securite"/> : écran de salon (télé, PC) qui reste
    /// allumé des heures sur la même page ; l'heure se décale d'un pixel à chaque minute pour ne pas marquer la dalle.
    /// <paramref name="classe"/> : classe de style posée sur l'horloge, s'il y en a une.
    /// </summary>
    public HorlogeSalon(double taille, bool securite, string? classe = null, bool afficherDate = false)
        : this(taille, false, null, HorizontalAlignment.Right, securite, afficherDate)
    {
        if (classe is not null) Classes.Add(classe);
    }

    /// <summary>Horloge du menu : avec ou sans secondes, dans la couleur d'accent donnée, centrée ou calée à gauche.</summary>
    public HorlogeSalon(double taille, bool avecSecondes, IBrush? accent, bool centree)
        : this(taille, avecSecondes, accent, centree ? HorizontalAlignment.Center : HorizontalAlignment.Left, false, false)
    {
    }

    private HorlogeSalon(double taille, bool avecSecondes, IBrush? accent, HorizontalAlignment alignement, bool securite, bool afficherDate)
    {
        _avecSecondes = avecSecondes;
        _securite = securite;
        _heure = ThemeSalon.Ligne("", taille, accent ?? ThemeSalon.Texte, FontWeight.SemiBold);
        _heure.HorizontalAlignment = alignement;
        _date = ThemeSalon.Ligne("", taille * 0.55, ThemeSalon.TexteDoux, FontWeight.Medium);
        _date.HorizontalAlignment = alignement;
        _date.IsVisible = afficherDate;
        HorizontalAlignment = alignement;
        VerticalAlignment = VerticalAlignment.Center;
        IsHitTestVisible = false;
        Content = new StackPanel { Spacing = 2, Children = { _heure, _date } };

        _minuteur.Tick += (_, _) => MAJ();
        AttachedToVisualTree += (_, _) => { MAJ(); _minuteur.Start(); };
        DetachedFromVisualTree += (_, _) => _minuteur.Stop();
        MAJ();
    }

    private void MAJ()
    {
        var maintenant = DateTime.Now;
        _heure.Text = maintenant.ToString(_avecSecondes ? "HH:mm:ss" : "HH:mm", CultureInfo.InvariantCulture);
        if (_date.IsVisible) _date.Text = ThemeSalon.JourFrancais(maintenant);
        if (_securite) _heure.Margin = new Thickness(maintenant.Minute % 2, 0, 1 - (maintenant.Minute % 2), 0);
    }
}
