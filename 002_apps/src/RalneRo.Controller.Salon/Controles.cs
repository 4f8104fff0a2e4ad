/*
 * Builds one lounge game tile as a rounded Border whose size, corner radius, ring thickness and
 * text scale all come from the form factor. Inside a clipped grid it stacks a fallback visual (a
 * gradient from the game id, a pictogram, the title and the upper-cased source label), the cover
 * image, a top highlight and, for running games, a badge. PoserJaquette later swaps between
 * fallback and cover. Focalise and Estompee restyle border, shadow, scale, z-order and opacity,
 * with the transitions installed in the constructor.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using RalneRo.Protocol;

namespace RalneRo.Controller.Salon;

/// <summary>
/// Tuile d'un jeu du salon. Sa forme fixe la taille de la jaquette, l'échelle du texte
/// et l'anneau de focus.
/// Elle encaisse aussi la jaquette plus tard, lorsqu'elle finit par arriver.
/// </summary>
public sealed class TuileJeu : Border
{
    /// <summary>
    /// PoserJaquette keeps this image and _repli in opposite visibility, so at any moment exactly
    /// one of them is shown.
    /// </summary>
    private readonly Image _image;
    private readonly Border _repli;
    private readonly Border _reflet;
    private bool _focalise;
    private bool _estompee;

    public TuileJeu(JeuSalon jeu, FormeSalon forme)
    {
        // UniformToFill crops the cover to the tile's box, so a bitmap of any aspect ratio leaves
        // the tile's size unchanged.
        _image = new Image { Stretch = Stretch.UniformToFill, IsVisible = false };
        Jeu = jeu;

        var dim = ThemeSalon.TailleJaquette(forme);
        var echelle = ThemeSalon.Echelle(forme);

        Width = dim.Width;
        Height = dim.Height;
        CornerRadius = new CornerRadius(forme == FormeSalon.Tactile ? 9 : 12);

        BorderThickness = new Thickness(ThemeSalon.AnneauJaquette(forme));
        BorderBrush = Brushes.Transparent;
        Background = ThemeSalon.Carte;
        BoxShadow = ThemeSalon.OmbreCarte;
        RenderTransformOrigin = RelativePoint.Center;
        RenderTransform = ThemeSalon.SansTransformation;
        Transitions = ThemeSalon.TransitionsFocus();

        // Visuel de repli, dégradé + pictogramme, vu avant que la jaquette n'arrive.
        var repli = new Border
        {
            Background = ThemeSalon.Degrade(jeu.Id),
            Padding = new Thickness(11 * echelle)
        };

        // Row 0 takes all leftover height for the faded pictogram, and row 1 shrinks to fit the
        // title block, which therefore sits at the bottom.
        var carte = new Grid { RowDefinitions = new RowDefinitions("*,Auto") };
        carte.Children.Add(new Border
        {
            Opacity = 0.35,
            HorizontalAlignment = HorizontalAlignment.Right,
            VerticalAlignment = VerticalAlignment.Top,
            Child = ThemeSalon.Icone(IconeRepli(jeu), dim.Width * 0.36, Brushes.White)
        });
        carte.Children.Add(Rangee(new StackPanel
        {
            Spacing = 3,
            Children =
            {
                Titre(jeu.Titre, 15.5 * echelle),
                ThemeSalon.Ligne(
                    ThemeSalon.Libelle(jeu.Source).ToUpperInvariant(),
                    10 * echelle,
                    new SolidColorBrush(Color.FromArgb(179, 255, 255, 255)),
                    FontWeight.SemiBold)
            }
        }, 1));
        repli.Child = carte;
        _repli = repli;

        // La jaquette et les reflets vivent à part, entre autres à cause du badge, qui
        // reste flottant par-dessus le dégradé de repli comme au-dessus de la jaquette.
        var reflet = new Border { IsHitTestVisible = false };
        // The highlight fades from white at alpha 38 of 255 (about 15%) at the top edge to fully
        // transparent at 45% of the height.
        reflet.Background = new LinearGradientBrush
        {
            StartPoint = new RelativePoint(0, 0, RelativeUnit.Relative),
            EndPoint = new RelativePoint(0, 0.45, RelativeUnit.Relative),
            GradientStops =
                {
                    new GradientStop(Color.FromArgb(38, 255, 255, 255), 0),
                    new GradientStop(Color.FromArgb(0, 255, 255, 255), 1)
                }
        };
        _reflet = reflet;

        // Child order sets stacking: fallback at the bottom, then the cover, then the highlight
        // drawn over both.
        var couche = new Grid
        {
            Children = { _repli, _image, _reflet }
        };

        // Bitwise test on the flags: the badge is added only when the EnCours bit is set. Added
        // last, it floats above every other layer.
        if ((jeu.Drapeaux & DrapeauxJeu.EnCours) != 0)
        {
            var badge = ThemeSalon.Puce("En cours", ThemeSalon.Succes, Brushes.White, echelle, "M8 5.5L18.5 12L8 18.5Z");
            badge.Margin = new Thickness(7 * echelle);
            badge.HorizontalAlignment = HorizontalAlignment.Left;
            badge.VerticalAlignment = VerticalAlignment.Top;
            badge.BoxShadow = BoxShadows.Parse("0 2 8 0 #99000000");
            couche.Children.Add(badge);
        }

        // The inner radius is the outer top-left radius minus 2, e.g. 12 becomes 10 and 9 becomes
        // 7, so clipped content follows the rounded ring.
        var coupe = new Border
        {
            CornerRadius = new CornerRadius(CornerRadius.TopLeft - 2),
            ClipToBounds = true,
            Child = couche
        };

        Child = coupe;
        ToolTip.SetTip(this, jeu.Titre);
    }

    public JeuSalon Jeu { get; }

    /// <summary>
    /// Pose la jaquette : le visuel de repli s'efface derrière, la tuile ne change pas de taille.
    /// </summary>
    public void PoserJaquette(Bitmap? image)
    {
        _image.Source = image;
        // Passing null hides the cover and brings the fallback back.
        _image.IsVisible = image is not null;
        _repli.IsVisible = image is null;
    }

    /// <summary>
    /// Indique si une jaquette est posée ; sinon c'est le visuel de repli qui s'affiche.
    /// </summary>
    public bool AJaquette => _image.Source is not null;

    public bool Focalise
    {
        get => _focalise;
        set
        {
            // The setter returns early only when the value is unchanged and a transform already
            // exists. With a null RenderTransform, the whole style is reapplied.
            if (_focalise == value && RenderTransform is not null)
            {
                return;
            }

            _focalise = value;
            BorderBrush = value ? ThemeSalon.Focus : Brushes.Transparent;
            BoxShadow = value ? ThemeSalon.OmbreFocus : ThemeSalon.OmbreCarte;
            RenderTransform = value ? ThemeSalon.Grossi(ThemeSalon.GrossissementJaquette) : ThemeSalon.SansTransformation;
            // ZIndex 1 lifts the focused, enlarged tile above its neighbours so they do not cover
            // its scale-up and shadow.
            ZIndex = value ? 1 : 0;
        }
    }

    public bool Estompee
    {
        get => _estompee;
        set
        {
            // No equality check here, so every assignment rewrites Opacity.
            _estompee = value;
            Opacity = value ? ThemeSalon.OpaciteEstompee : 1;
        }
    }

    /// <summary>
    /// The desk special id is checked before the source, so it wins even if its source is manual.
    /// Any other non-manual source gets the last path.
    /// </summary>
    private static string IconeRepli(JeuSalon jeu)
        => jeu.Id == "special:bureau"
            ? "M3 4.5h18v11.5H3zM8.5 20h7M12 16v4"
            : jeu.Source == SourceJeu.Manuelle
                ? "M4 4h6.5v6.5H4zM13.5 4H20v6.5h-6.5zM4 13.5h6.5V20H4zM13.5 13.5H20V20h-6.5z"
                : "M7.5 8h9a4.5 4.5 0 0 1 4.4 5.4l-.8 3.6a2 2 0 0 1-3.4.9L14.5 16h-5l-2.2 1.9a2 2 0 0 1-3.4-.9l-.8-3.6A4.5 4.5 0 0 1 7.5 8zM8 11v3M6.5 12.5h3M15.5 11.5h.01M17.5 13.5h.01";

    private static TextBlock Titre(string texte, double taille)
    {
        var bloc = ThemeSalon.Etiquette(texte, taille, Brushes.White, FontWeight.Bold);
        // Titles stop at three lines and end with an ellipsis. Line height is 1.15 × size, e.g.
        // 15.5 gives 17.825.
        bloc.MaxLines = 3;
        bloc.TextTrimming = TextTrimming.CharacterEllipsis;
        bloc.LineHeight = taille * 1.15;
        return bloc;
    }

    /// <summary>
    /// Sets the grid row and returns the same control, so it can be placed inline inside
    /// Children.Add.
    /// </summary>
    private static Control Rangee(Control c, int rangee)
    {
        Grid.SetRow(c, rangee);
        return c;
    }
}
