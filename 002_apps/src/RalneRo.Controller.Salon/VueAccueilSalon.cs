/*
 * Builds the salon home screen: a header with brand mark and clock, an optional warning banner, a
 * scrollable uniform grid of cards (one per address-book entry) and a help bar that is hidden in
 * touch form. Remplir sorts the entries and rebuilds the cards so that _postes and _cartes stay
 * index-aligned. MAJFocus restyles every card from the shared _focus index and _focusMontre flag.
 * Commande moves that index through the grid and raises PosteChoisi or MenuDemande, and pointer
 * presses on a card do the same through per-card handlers. The column count follows the width
 * through AjusterColonnes, which runs on resize and whenever DefinirZoneSure changes the margins.
 */
namespace RalneRo.Controller.Salon;

using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using RalneRo.Controller.Core.Salon;

/// <summary>
/// liste des postes du carnet — écran d'accueil du salon (Figma : Salon.html, écran "Accueil").
/// La carte focalisée s'agrandit et porte un anneau clair ; les cartes non focalisées s'estompent.
/// Tout focalisable à la manette et au clavier (comme le menu plein écran) : en tactile, la focalisation se montre au premier *appui*.
/// </summary>
public sealed class VueAccueilSalon : UserControl
{
    /// <summary>
    /// Decides touch behaviour throughout: in Tactile form a press opens a card directly, and the
    /// focus ring stays hidden until the first command.
    /// </summary>
    private readonly FormeSalon _forme;
    /// <summary>
    /// Multiplier from ThemeSalon.Echelle that is applied to every size, margin and font below.
    /// </summary>
    private readonly double _echelle;
    private readonly UniformGrid _panneau = new() { Columns = 3, VerticalAlignment = VerticalAlignment.Top };
    /// <summary>
    /// Holds the outer Border of each card at the same index as its entry in _postes; MAJFocus,
    /// Commande and the press handlers rely on this alignment.
    /// </summary>
    private readonly List<Border> _cartes = new();
    private readonly TextBlock _vide;
    private readonly Border _message;
    private readonly TextBlock _texteMessage;
    private readonly HorlogeSalon _horloge;
    private readonly DockPanel _racine;
    /// <summary>
    /// Sorted copy built by Remplir; it starts empty, so PosteFocalise returns null before the
    /// first fill.
    /// </summary>
    private IReadOnlyList<PosteSalon> _postes = Array.Empty<PosteSalon>();
    /// <summary>
    /// -1 means no card is focused; otherwise it is an index into both _postes and _cartes.
    /// </summary>
    private int _focus = -1;
    /// <summary>
    /// While false, the focused card is not highlighted, and the first directional or Valider
    /// command only reveals it.
    /// </summary>
    private bool _focusMontre;

    public VueAccueilSalon(FormeSalon forme)
    {
        _forme = forme;
        _focusMontre = forme != FormeSalon.Tactile; // manette/desktop : cadre actif d'emblée ; tactile : sans focus
        _echelle = ThemeSalon.Echelle(forme);
        var tactile = forme == FormeSalon.Tactile;

        _vide = ThemeSalon.Etiquette("Aucun poste dans votre carnet. Ajoutez-en un depuis la fenêtre principale de RalneRo.", 17 * _echelle, ThemeSalon.TexteDoux);
        _vide.Margin = new Thickness(0, 40 * _echelle, 0, 0);
        _vide.VerticalAlignment = VerticalAlignment.Top;

        _texteMessage = ThemeSalon.Etiquette("", 14 * _echelle, ThemeSalon.Alerte, FontWeight.Medium);
        _message = new Border
        {
            IsVisible = false,
            HorizontalAlignment = HorizontalAlignment.Left,
            Margin = new Thickness(0, 14 * _echelle, 0, 0),
            Padding = new Thickness(14 * _echelle, 9 * _echelle),
            CornerRadius = new CornerRadius(12),
            Background = new SolidColorBrush(Color.FromArgb(38, 0xFB, 0xBF, 0x24)),
            BorderBrush = new SolidColorBrush(Color.FromArgb(89, 0xFB, 0xBF, 0x24)),
            BorderThickness = new Thickness(1),
            Child = _texteMessage,
        };

        _horloge = new HorlogeSalon(22 * _echelle, securite: !tactile, classe: null, afficherDate: true);

        var marquee = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 12 * _echelle };
        marquee.Children.Add(new Border
        {
            Width = 38 * _echelle, Height = 38 * _echelle, CornerRadius = new CornerRadius(11 * _echelle),
            Background = new LinearGradientBrush
            {
                StartPoint = new RelativePoint(0, 0, RelativeUnit.Relative), EndPoint = new RelativePoint(1, 1, RelativeUnit.Relative),
                GradientStops = { new GradientStop(Color.Parse("#60A5FA"), 0), new GradientStop(Color.Parse("#4F46E5"), 1) },
            },
            BoxShadow = BoxShadows.Parse("0 6 18 0 #664F46E5"),
            Child = new Border
            {
                HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center,
                Child = ThemeSalon.Icone("M7.5 8h9a4.5 4.5 0 0 1 4.4 5.4l-.8 3.6a2 2 0 0 1-3.4.9L14.5 16h-5l-2.2 1.9a2 2 0 0 1-3.4-.9l-.8-3.6A4.5 4.5 0 0 1 7.5 8zM8 11v3M6.5 12.5h3M15.5 11.5h.01M17.5 13.5h.01", 22 * _echelle, Brushes.White),
            },
        });
        marquee.Children.Add(ThemeSalon.Ligne("RalneRo", 24 * _echelle, ThemeSalon.Texte, FontWeight.Bold));
        marquee.Children.Add(ThemeSalon.Ligne("Salon", 24 * _echelle, ThemeSalon.AccentClair, FontWeight.Light));

        // The brand mark takes the remaining width and the clock sizes to its content in the right
        // column.
        var barreHaut = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };
        barreHaut.Children.Add(marquee);
        Grid.SetColumn(_horloge, 1);
        barreHaut.Children.Add(_horloge);

        var entete = new StackPanel
        {
            Margin = new Thickness(0, 0, 0, 18 * _echelle),
            Children =
            {
                barreHaut,
                new StackPanel
                {
                    Margin = new Thickness(0, 34 * _echelle, 0, 0),
                    Spacing = 4 * _echelle,
                    Children =
                    {
                        ThemeSalon.Etiquette("Sur quel poste jouer ?", 30 * _echelle, ThemeSalon.Texte, FontWeight.Bold),
                        ThemeSalon.Etiquette("Les postes de votre carnet, favoris d'abord.", 15 * _echelle, ThemeSalon.TexteDoux),
                    },
                },
                _message,
            },
        };

        // In Tactile form this help bar with the A and B hints is hidden.
        var piedSalon = new Border
        {
            Padding = new Thickness(0, 14 * _echelle, 0, 0),
            Child = new StackPanel { HorizontalAlignment = HorizontalAlignment.Right, Children =
            {
                ThemeSalon.BarreAide(_echelle, ("A", "Ouvrir"), ("B", "Menu")),
            } },
            IsVisible = !tactile,
        };

        // Header and footer are docked top and bottom; liste, the last child of the DockPanel,
        // fills the space left between them.
        DockPanel.SetDock(entete, Dock.Top);
        DockPanel.SetDock(piedSalon, Dock.Bottom);

        _panneau.Margin = new Thickness(0, 4, 0, 16);
        // The negative side margin of 12 × _echelle offsets the 12 × _echelle margin each card
        // carries, so the card edges line up with the header. Horizontal scrolling is disabled so
        // the grid is held to the viewport width.
        var liste = new ScrollViewer
        {
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled, VerticalScrollBarVisibility = ScrollBarVisibility.Hidden,
            Margin = new Thickness(-12 * _echelle, 0),
            Content = new Panel { Children = { _panneau, _vide } },
        };

        // The Lueur layer sits under the DockPanel and is not hit-testable, so it never takes
        // pointer presses meant for the cards.
        var contenu = new Panel { Background = ThemeSalon.Fond, Children = { new Border { Background = ThemeSalon.Lueur, IsHitTestVisible = false }, new DockPanel
        {
            Margin = ThemeSalon.Marge(forme),
            Children = { entete, piedSalon, liste },
        } } };
        // Keeps the DockPanel so that DefinirZoneSure can replace its Margin and AjusterColonnes
        // can read it.
        _racine = (DockPanel)contenu.Children[1];
        Content = contenu;

        // Every resize recomputes the column count from the new width.
        SizeChanged += (_, e) => AjusterColonnes(e.NewSize.Width);
    }

    /// <summary>
    /// retaille les colonnes selon la largeur disponible — même logique qu'à la construction,
    /// mais aussi relancée quand la zone sûre change (sinon les colonnes restent calibrées sur
    /// l'ancienne largeur : trop d'espace alloué, le panneau sort de la zone visible).
    /// </summary>
    public void DefinirZoneSure(Thickness zoneSure)
    {
        // The margins change without the control's width changing, so the columns must be
        // recomputed from the current Bounds.
        _racine.Margin = ThemeSalon.Marge(_forme, zoneSure);
        AjusterColonnes(Bounds.Width);
    }

    /// <summary>
    /// Usable width is the control width minus the root's side margins, plus the 2 × 12 × _echelle
    /// given back by the list's negative margin. That width is divided by 330 × _echelle and
    /// truncated, never below 1. With _echelle 1 and margins of 48 per side, a width of 1100 gives
    /// (1100 − 96 + 24) / 330 ≈ 3.1, so 3 columns; a width of 600 gives 528 / 330 ≈ 1.6, so 1
    /// column.
    /// </summary>
    private void AjusterColonnes(double largeur)
    {
        // Bounds is zero before the first layout; returning keeps the current column count instead
        // of forcing it to 1.
        if (largeur <= 0)
        {
            return;
        }

        // le panneau a déjà des marges latérales (12 * _echelle) autour des cartes
        const double margeLaterale = 12;
        // ~330 logiques par colonne
        _panneau.Columns = Math.Max(1, (int)((largeur - _racine.Margin.Left - _racine.Margin.Right + 2 * margeLaterale * _echelle) / (330 * _echelle)));
    }

    /// <summary>poste focalisé validé, carte focalisée cliquée de nouveau ou double-clic : le salon se connecte à son attachant.</summary>
    public event Action<PosteSalon> PosteChoisi;

    /// <summary>menu plein écran de l'hôte : Menu ou Retour.</summary>
    public event Action MenuDemande;

    /// <summary>
    /// Null when no card is focused or when _focus lies outside the current list.
    /// </summary>
    public PosteSalon PosteFocalise => _focus >= 0 && _focus < _postes.Count ? _postes[_focus] : null;

    internal HorlogeSalon Horloge => _horloge;

    /// <summary>
    /// A null text clears the label, and a null or empty text hides the whole banner.
    /// </summary>
    public void DefinirMessage(string texte)
    {
        _texteMessage.Text = texte ?? "";
        _message.IsVisible = !string.IsNullOrEmpty(texte);
    }

    /// <summary>
    /// reconstruit la grille. Le focus reste sur le poste qu'il désignait s'il est encore présent
    /// (la liste se réordonne : les favoris montent), sinon il revient en tête.
    /// </summary>
    public void Remplir(IReadOnlyList<PosteSalon> postes)
    {
        // The focused entry is remembered by MachineId before _postes is replaced, because after
        // re-sorting the old index may point to a different entry.
        var focalise = PosteFocalise?.MachineId;
        // Favourites come first, then the most recently used, with never-used entries (null)
        // treated as the oldest, then entries are ordered by name. ToList gives the view its own
        // list, separate from the caller's.
        _postes = postes
            .OrderByDescending(p => p.Favori)
            .ThenByDescending(p => p.DerniereUtilisation ?? DateTime.MinValue)
            .ThenBy(p => p.Nom)
            .ToList();
        // The old cards and their handlers are dropped together, so no handler from a previous
        // fill stays attached to the grid.
        _panneau.Children.Clear();
        _cartes.Clear();
        for (var index = 0; index < _postes.Count; index++)
        {
            var poste = _postes[index];
            var carte = Carte(poste);
            // A per-iteration copy of the index, so that each closure captures its own card's
            // position.
            var position = index;
            // geste naturel à la souris : un clic focalise la carte, et un deuxième clic sur la carte (ou un double-clic) l'*ouvre* ;
            // en tactile, le toucher ouvre directement
            carte.PointerPressed += (_, e) =>
            {
                // This must be read before _focus is overwritten; it is what lets a second press
                // on an already-focused card open it.
                var dejaFocalisee = _focus == position;
                _focus = position;
                // A mouse press makes the ring visible, while a touch press keeps it hidden.
                _focusMontre = _forme != FormeSalon.Tactile;
                MAJFocus();
                // Opens on a press of the already-focused card, on a double-click (ClickCount ≥
                // 2), or on any press in Tactile form; otherwise the press only moves the focus.
                if (dejaFocalisee || e.ClickCount >= 2 || _forme == FormeSalon.Tactile)
                {
                    PosteChoisi?.Invoke(_postes[position]);
                }
            };
            _cartes.Add(carte);
            _panneau.Children.Add(carte);
        }

        // le focus revient sur le poste qu'il désignait, même si la liste se réordonne
        // (les favoris remontent) ; il va en tête seulement au premier affichage ou si le poste a disparu
        var positionRetrouvee = focalise == null ? -1 : _postes.ToList().FindIndex(p => p.MachineId == focalise);
        // An empty list gives -1, a found entry keeps its new index, and anything else falls back
        // to 0. For example, if the focused entry was at index 2 and is now a favourite sorted to
        // index 0, the focus follows it to 0.
        _focus = _postes.Count == 0 ? -1 : positionRetrouvee >= 0 ? positionRetrouvee : 0;

        // The placeholder text shows only when there are no entries, which leaves the grid empty.
        _vide.IsVisible = _postes.Count == 0;
        MAJFocus();
    }

    /// <summary>
    /// Returns true whenever the command was consumed, even at a grid edge where nothing moves. It
    /// returns false only for commands not handled here, including Valider when no card is focused.
    /// </summary>
    public bool Commande(CommandeSalon commande)
    {
        // Guards the modulo and division below against a column count of 0.
        var colonnes = Math.Max(1, _panneau.Columns);
        // While the ring is hidden, a directional or Valider command only reveals it; the command
        // is consumed without moving or opening.
        if (!_focusMontre && commande is CommandeSalon.Haut or CommandeSalon.Bas or CommandeSalon.Gauche or CommandeSalon.Droite or CommandeSalon.Valider)
        {
            _focusMontre = true;
            MAJFocus();
            return true;
        }

        switch (commande)
        {
            // _focus % colonnes is the current column, so Gauche stops at the first column instead
            // of wrapping to the previous row.
            case CommandeSalon.Gauche when _focus % colonnes > 0:
                _focus--;
                break;
            // Droite stops at the last column and also at the last card of an incomplete final
            // row.
            case CommandeSalon.Droite when _focus % colonnes < colonnes - 1 && _focus + 1 < _postes.Count:
                _focus++;
                break;
            // Moving up or down by a whole row means shifting the index by the column count.
            case CommandeSalon.Haut when _focus - colonnes >= 0:
                _focus -= colonnes;
                break;
            case CommandeSalon.Bas when _focus + colonnes < _postes.Count:
                _focus += colonnes;
                break;
            // For example, with 3 columns, 5 cards and focus on 2: 2 + 3 = 5 is not below 5, but
            // row 0 is below the last row (5 − 1) / 3 = 1, so the focus goes to card 4.
            case CommandeSalon.Bas when _focus / colonnes < (_postes.Count - 1) / colonnes:
                _focus = _postes.Count - 1; // dernière rangée incomplète : on va sur la dernière carte, sinon la grille restait bloquée
                break;
            // Directional commands only reach this case when their guard above failed.
            case CommandeSalon.Haut or CommandeSalon.Bas or CommandeSalon.Gauche or CommandeSalon.Droite:
                return true; // bord de la grille : rien ne bouge
            case CommandeSalon.Valider when PosteFocalise is { } poste:
                PosteChoisi?.Invoke(poste);
                return true;
            case CommandeSalon.Guide or CommandeSalon.Retour:
                MenuDemande?.Invoke();
                return true;
            default:
                return false;
        }

        // Only the four movement cases break out of the switch, so only real moves restyle the
        // cards and scroll.
        MAJFocus();
        return true;
    }

    /// <summary>
    /// Builds one card: a band coloured from the MachineId with a screen icon, an optional
    /// favourite chip, then the name, the formatted id and the time since last use. It returns the
    /// outer Border, which MAJFocus restyles.
    /// </summary>
    private Border Carte(PosteSalon poste)
    {
        // Sets the Top dock and returns the control, so it can be used inline inside a collection
        // initializer.
        static Control Haut(Control controle)
        {
            DockPanel.SetDock(controle, Dock.Top);
            return controle;
        }

        var corps = new Grid
        {
            Height = 104 * _echelle,
            Background = ThemeSalon.Degrade(poste.MachineId),
            Children =
            {
                new Border
                {
                    Opacity = 0.9, HorizontalAlignment = HorizontalAlignment.Left, VerticalAlignment = VerticalAlignment.Bottom,
                    Margin = new Thickness(18 * _echelle, 0, 0, 14 * _echelle),
                    Child = ThemeSalon.Icone("M3 4.5h18v11.5H3zM8.5 20h7M12 16v4", 34 * _echelle, Brushes.White),
                },
            },
        };

        // Only favourites get the chip, which is pinned to the top-right of the coloured band.
        if (poste.Favori)
        {
            var favori = ThemeSalon.Puce("Favori", new SolidColorBrush(Color.FromArgb(89, 0, 0, 0)), Brushes.White, _echelle, "M12 3.5l2.5 5.3 5.8.7-4.3 4 1.1 5.7L12 16.4l-5.1 2.8 1.1-5.7-4.3-4 5.8-.7z");
            favori.HorizontalAlignment = HorizontalAlignment.Right;
            favori.VerticalAlignment = VerticalAlignment.Top;
            favori.Margin = new Thickness(10 * _echelle);
            corps.Children.Add(favori);
        }

        // Measured against the current UTC time; a null result shows an empty line without the "·"
        // separator.
        var depuis = ThemeSalon.Depuis(poste.DerniereUtilisation, DateTime.UtcNow);
        var libelle = new StackPanel
        {
            Margin = new Thickness(18 * _echelle, 12 * _echelle, 18 * _echelle, 14 * _echelle),
            Spacing = 3 * _echelle,
            Children =
            {
                ThemeSalon.Ligne(poste.Nom, 18 * _echelle, ThemeSalon.Texte, FontWeight.SemiBold),
                new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    Spacing = 8 * _echelle,
                    Children =
                    {
                        new TextBlock
                        {
                            Text = poste.IdFormate, FontSize = 13 * _echelle, Foreground = ThemeSalon.TexteDoux,
                            FontFamily = new FontFamily("Consolas, Menlo, monospace"), VerticalAlignment = VerticalAlignment.Center,
                        },
                        ThemeSalon.Ligne(depuis == null ? "" : "· " + depuis, 13 * _echelle, ThemeSalon.TexteDiscret),
                    },
                },
            },
        };

        // This inner Border clips the band and the labels to its rounded corners.
        var carte = new Border
        {
            CornerRadius = new CornerRadius(14),
            ClipToBounds = true,
            Child = new DockPanel { Children = { Haut(corps), libelle } },
        };

        // The outer Border is the one that receives the focus styling; its Transitions animate
        // those changes.
        return new Border
        {
            Margin = new Thickness(12 * _echelle),
            CornerRadius = new CornerRadius(16),
            Background = ThemeSalon.Carte,
            // la bordure garde sa place quand la carte n'est pas focalisée : sinon l'agrandissement "poussait" le reste
            BorderThickness = new Thickness(3),
            BorderBrush = Brushes.Transparent,
            BoxShadow = ThemeSalon.OmbreCarte,
            RenderTransformOrigin = RelativePoint.Center,
            RenderTransform = ThemeSalon.SansTransformation,
            Transitions = ThemeSalon.TransitionsFocus(),
            Child = carte,
        };
    }

    /// <summary>
    /// Every card is restyled, not only the old and new ones, so the styling is also correct right
    /// after Remplir rebuilds the cards.
    /// </summary>
    private void MAJFocus()
    {
        // When the ring is hidden or _focus is out of range, no card is highlighted and every card
        // stays at full opacity.
        var montre = _focusMontre && _focus >= 0 && _focus < _cartes.Count;
        for (var i = 0; i < _cartes.Count; i++)
        {
            var estFocus = montre && i == _focus;
            // Cards are dimmed only while some card is visibly focused.
            _cartes[i].Opacity = montre && !estFocus ? 0.5 : 1;
            _cartes[i].BorderBrush = estFocus ? ThemeSalon.Focus : Brushes.Transparent;
            _cartes[i].BoxShadow = estFocus ? ThemeSalon.OmbreFocus : ThemeSalon.OmbreCarte;
            _cartes[i].RenderTransform = estFocus ? ThemeSalon.Grossi(1.06) : ThemeSalon.SansTransformation;
            _cartes[i].ZIndex = estFocus ? 1 : 0; // la carte focalisée, agrandie, passe au-dessus de ses voisines
        }

        // The focused card is scrolled into view even while the ring is hidden, so revealing it
        // later shows a visible card.
        if (_focus >= 0 && _focus < _cartes.Count)
        {
            _cartes[_focus].BringIntoView();
        }
    }
}
