/*
 * Draws the salon's main menu as a panel that slides in from the left over a darkening gradient.
 * Ouvrir replaces the entries, puts the focus on the first one, builds one empty row per entry and
 * animates the panel in. Commande and pointer presses move the focus or pick an entry. _elements
 * and _focus are shared state: rows in _liste line up by index with _elements, and MAJFocus
 * restyles and refills every row from them. Picking an entry hides the menu and raises
 * ElementChoisi. Closing it with Fermer raises Ferme instead.
 */
using System;
using System.Collections.Generic;
using Avalonia;
using Avalonia.Animation;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using RalneRo.Controller.Core.Salon;

namespace RalneRo.Controller.Salon;

/// <summary>
/// Cle selects the icon through IconePour, and Danger switches the row to its warning colours.
/// </summary>
public sealed record ElementMenu(string Cle, string Libelle, bool Danger = false);

/// <summary>Menu principal du salon.</summary>
public sealed class MenuGuide : UserControl
{
    /// <summary>
    /// Scale factor from the form, multiplied into every size, spacing and margin below.
    /// </summary>
    private readonly double _echelle;
    private readonly StackPanel _liste;
    private readonly TextBlock _titre, _sousTitre;
    private readonly Border _panneau;
    private readonly HorlogeSalon _horloge;
    private readonly FormeSalon _forme;
    /// <summary>
    /// With no entries, Commande is harmless: Bas tests 0 &lt; -1 and does nothing, and Choisir
    /// returns early.
    /// </summary>
    private IReadOnlyList<ElementMenu> _elements = System.Array.Empty<ElementMenu>();
    /// <summary>
    /// Index of the highlighted entry, valid for both _elements and _liste.Children after Ouvrir.
    /// </summary>
    private int _focus;

    public MenuGuide(FormeSalon forme)
    {
        _forme = forme;
        _echelle = ThemeSalon.Echelle(forme);
        _liste = new StackPanel { Spacing = 4 * _echelle };
        _titre = ThemeSalon.Ligne("RalneRo Salon", 13 * _echelle, ThemeSalon.TexteDiscret, FontWeight.SemiBold);
        _sousTitre = ThemeSalon.Ligne("", 20 * _echelle, ThemeSalon.Texte, FontWeight.Bold);
        _horloge = new HorlogeSalon(34 * _echelle, avecSecondes: false, accent: null, centree: true);
        var horlogeDetail = new HorlogeSalon(14 * _echelle, avecSecondes: true, accent: null, centree: false);
        var boutons = ThemeSalon.BarreAide(_echelle, ("A", "Choisir"), ("B", "Fermer"));
        IsVisible = false;
        // The alpha drops from 217 at the left edge through 140 to 89 at the right, so the dimming
        // is heaviest behind the panel.
        Background = new LinearGradientBrush
        {
            StartPoint = new RelativePoint(0, 0, RelativeUnit.Relative),
            EndPoint = new RelativePoint(1, 0, RelativeUnit.Relative),
            GradientStops =
            {
                new GradientStop(Color.FromArgb(217, 3, 6, 14), 0),
                new GradientStop(Color.FromArgb(140, 3, 6, 14), 0.55),
                new GradientStop(Color.FromArgb(89, 3, 6, 14), 1)
            }
        };
        var contenu = new StackPanel { Spacing = 2 * _echelle, Margin = new Thickness(0, 0, 0, 22 * _echelle),
            Children = { _horloge, horlogeDetail } };
        _horloge.HorizontalAlignment = HorizontalAlignment.Left;
        var tete = new StackPanel { Spacing = 2 * _echelle, Margin = new Thickness(0, 0, 0, 14 * _echelle),
            Children = { _titre, _sousTitre } };
        // The clocks dock at the top first, with the titles under them and the hint bar at the
        // bottom. The ScrollViewer is added last and fills the space that remains.
        DockPanel.SetDock(contenu, Dock.Top);
        DockPanel.SetDock(tete, Dock.Top);
        DockPanel.SetDock(boutons, Dock.Bottom);
        var corps = new DockPanel { Children = { contenu, tete, boutons } };
        corps.Children.Add(new ScrollViewer
        {
            VerticalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Hidden,
            Content = _liste, Margin = new Thickness(-8 * _echelle, 0, 0, 14 * _echelle)
        });
        // These transitions give Ouvrir its slide (220 ms on RenderTransform) and its fade (180 ms
        // on Opacity).
        _panneau = new Border
        {
            HorizontalAlignment = HorizontalAlignment.Left,
            Background = ThemeSalon.Surface, BorderBrush = ThemeSalon.Bordure,
            BorderThickness = new Thickness(0, 0, 1, 0),
            BoxShadow = ThemeSalon.OmbrePanneau,
            RenderTransform = ThemeSalon.SansTransformation,
            Transitions = new Transitions
            {
                new TransformOperationsTransition { Property = Visual.RenderTransformProperty,
                    Duration = TimeSpan.FromMilliseconds(220), Easing = ThemeSalon.Courbe },
                new DoubleTransition { Property = Visual.OpacityProperty, Duration = TimeSpan.FromMilliseconds(180) }
            },
            Child = corps
        };
        Content = _panneau;
        // Applies the width and padding with no insets until a real safe zone arrives.
        DefinirZoneSure(default);
    }

    /// <summary>
    /// Width is min(400 × scale, 460) plus the left inset. With scale 1.5 and an inset of 30, 600
    /// is capped to 460 and the panel is 490 wide. The same inset goes into the left padding so the
    /// content clears it. Negative insets are clamped to zero.
    /// </summary>
    public void DefinirZoneSure(Thickness zoneSure)
    {
        var marge = ThemeSalon.Marge(_forme);
        var decalageGauche = Math.Max(0, zoneSure.Left);
        _panneau.Width = Math.Min(400 * _echelle, 460) + decalageGauche;
        _panneau.Padding = new Thickness(
            (marge.Left * 0.75) + (8 * _echelle) + decalageGauche,
            marge.Top + 6 + Math.Max(0, zoneSure.Top),
            28 * _echelle,
            marge.Bottom + 4 + Math.Max(0, zoneSure.Bottom));
    }

    public event Action<ElementMenu>? ElementChoisi;
    public event Action? Ferme;
    public bool Ouvert => IsVisible;
    internal IReadOnlyList<ElementMenu> Elements => _elements;
    internal HorlogeSalon Horloge => _horloge;

    public void Ouvrir(string sousTitre, IReadOnlyList<ElementMenu> elements)
    {
        _elements = elements;
        _focus = 0;
        _sousTitre.Text = sousTitre;
        // An empty subtitle is hidden so it leaves no blank line.
        _sousTitre.IsVisible = sousTitre.Length > 0;
        _liste.Children.Clear();
        for (var i = 0; i < elements.Count; i++)
        {
            var ligne = new Border
            {
                CornerRadius = new CornerRadius(12), Padding = new Thickness(14 * _echelle, 11 * _echelle),
                Background = Brushes.Transparent, RenderTransformOrigin = new RelativePoint(0, 0.5, RelativeUnit.Relative),
                RenderTransform = ThemeSalon.SansTransformation, Transitions = ThemeSalon.TransitionsFocus(),
                Child = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 14 * _echelle }
            };
            // A C# for loop shares one variable across iterations, so without this copy every
            // handler would see elements.Count.
            var index = i;
            // A press focuses that row and picks it, following the same path as Valider.
            ligne.PointerPressed += (_, _) => { _focus = index; Choisir(); };
            _liste.Children.Add(ligne);
        }
        // With the transitions removed, the start state (offset −32 × scale, opacity 0) applies at
        // once. Restoring them before setting the targets makes the panel slide and fade in rather
        // than jump.
        var transitions = _panneau.Transitions;
        _panneau.Transitions = null;
        _panneau.RenderTransform = ThemeSalon.Decale(-32 * _echelle);
        _panneau.Opacity = 0;
        IsVisible = true;
        _panneau.Transitions = transitions;
        _panneau.RenderTransform = ThemeSalon.Decale(0);
        _panneau.Opacity = 1;
        MAJFocus();
    }

    /// <summary>
    /// Does nothing when already hidden, so Ferme fires once per close. Choisir hides the menu
    /// without raising Ferme.
    /// </summary>
    public void Fermer()
    {
        if (!IsVisible) return;
        IsVisible = false;
        Ferme?.Invoke();
    }

    /// <summary>
    /// Always returns true, so every command is consumed while the menu is open. Gauche and Droite
    /// are consumed too, and each handled command can still play its sound. Focus stops at the
    /// first and last entries without wrapping.
    /// </summary>
    public bool Commande(CommandeSalon commande)
    {
        switch (commande)
        {
            case CommandeSalon.Haut:
                if (_focus > 0) { _focus--; MAJFocus(); }
                break;
            case CommandeSalon.Bas:
                if (_focus < _elements.Count - 1) { _focus++; MAJFocus(); }
                break;
            case CommandeSalon.Valider:
                Choisir();
                break;
            case CommandeSalon.Retour or CommandeSalon.Guide:
                Fermer();
                break;
        }
        return true;
    }

    /// <summary>
    /// Unknown or empty keys fall back to the default path.
    /// </summary>
    internal static string IconePour(string cle) => cle switch
    {
        "reprendre" => "M8 5.5L18.5 12L8 18.5Z",
        "bibliotheque" => "M4 4h6.5v6.5H4zM13.5 4H20v6.5h-6.5zM4 13.5h6.5V20H4zM13.5 13.5H20V20h-6.5z",
        "quitter-jeu" => "M6 6L18 18M18 6L6 18",
        "bureau" => "M3 4.5h18v11.5H3zM8.5 20h7M12 16v4",
        "changer-poste" => "M4 8h14M14.5 4.5L18 8l-3.5 3.5M20 16H6M9.5 12.5L6 16l3.5 3.5",
        "actualiser" => "M19.5 12a7.5 7.5 0 1 1-2.2-5.3M19.5 4v4.5H15",
        "quitter-salon" => "M10 4H5v16h5M15 8l4 4-4 4M19 12H9.5",
        _ => "M12 8a4 4 0 1 0 0 8a4 4 0 1 0 0-8z"
    };

    private void Choisir()
    {
        // Covers an empty list or a focus left out of range.
        if (_focus < 0 || _focus >= _elements.Count) return;
        var choix = _elements[_focus];
        // Hidden before the event fires, so handlers see Ouvert as false and can call Ouvrir
        // again.
        IsVisible = false;
        ElementChoisi?.Invoke(choix);
    }

    /// <summary>
    /// Each call restyles every row and rebuilds its icon and label, because the colours depend on
    /// both focus and Danger. A focused Danger row gets white text on a red fill. An unfocused one
    /// gets ThemeSalon.Danger text on a transparent fill.
    /// </summary>
    private void MAJFocus()
    {
        for (var i = 0; i < _liste.Children.Count; i++)
        {
            // Both casts rely on the row shape built in Ouvrir: a Border holding a StackPanel.
            var ligne = (Border)_liste.Children[i];
            var element = _elements[i];
            var actif = i == _focus;
            var texte = actif
                ? (element.Danger ? Brushes.White : ThemeSalon.TexteSurFocus)
                : element.Danger ? ThemeSalon.Danger : ThemeSalon.Texte;
            ligne.Background = actif
                ? (element.Danger ? new SolidColorBrush(Color.Parse("#DC2626")) : ThemeSalon.Focus) : Brushes.Transparent;
            ligne.BoxShadow = actif ? BoxShadows.Parse("0 8 22 0 #80000000") : default;
            ligne.RenderTransform = actif ? ThemeSalon.Grossi(1.02) : ThemeSalon.SansTransformation;
            var colonne = (StackPanel)ligne.Child!;
            colonne.Children.Clear();
            // Only "reprendre" and an empty key draw a filled icon.
            colonne.Children.Add(ThemeSalon.Icone(IconePour(element.Cle), 20 * _echelle, texte, plein: element.Cle == "reprendre" || element.Cle.Length == 0));
            colonne.Children.Add(ThemeSalon.Ligne(element.Libelle, 16.5 * _echelle, texte, FontWeight.SemiBold));
        }
        // Keeps the focused row visible, since the list scrolls with a hidden scrollbar.
        if (_focus >= 0 && _focus < _liste.Children.Count)
            _liste.Children[_focus].BringIntoView();
    }
}
