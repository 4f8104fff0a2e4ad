/*
 * Shows a centred card over a veil with a title, an optional detail line, up to two touchable
 * hints and an optional spinning arc. Afficher stores the A and B callbacks in _surA and _surB and
 * rebuilds the hint chips. Commande is reached both from the remote and from a tap on a chip; it
 * picks the stored callback, hides the card and then runs it. DefinirAttente ties the single arc
 * rotation to _animation, and Masquer stops that rotation whenever it hides the card.
 */
using Avalonia;
using Avalonia.Animation;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Styling;
using RalneRo.Controller.Core.Salon;

namespace RalneRo.Controller.Salon;

/// <summary>
/// Message centré du salon — confirmations et attentes —, sur un voile ; chaque indication se touche
/// et fait la même chose que le bouton correspondant de la télécommande.
/// </summary>
public sealed class MessageSalon : UserControl
{
    private readonly TextBlock _titre;
    private readonly TextBlock _detail;
    private readonly StackPanel _aide;
    private readonly Arc _attente;
    private readonly Animation _rotation;
    private readonly double _echelle;
    /// <summary>
    /// Cancels the running arc rotation; null when no rotation has been started or after it was
    /// stopped.
    /// </summary>
    private CancellationTokenSource? _animation;
    /// <summary>
    /// Callbacks bound to the A (Valider) and B (Retour) hints by the last Afficher call; null when
    /// that hint was not offered.
    /// </summary>
    private Action? _surA, _surB;

    public MessageSalon(FormeSalon forme)
    {
        _echelle = ThemeSalon.Echelle(forme);
        _titre = ThemeSalon.Etiquette("", 23 * _echelle, ThemeSalon.Texte, FontWeight.Bold);
        _detail = ThemeSalon.Etiquette("", 15 * _echelle, ThemeSalon.TexteDoux);
        _titre.TextAlignment = TextAlignment.Center;
        _detail.TextAlignment = TextAlignment.Center;
        _titre.HorizontalAlignment = HorizontalAlignment.Center;
        _detail.HorizontalAlignment = HorizontalAlignment.Center;
        _aide = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 26 * _echelle, HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 10 * _echelle, 0, 0) };

        // Spinner: a 270° open arc whose RotateTransform is driven by _rotation, hidden until a
        // message asks for waiting.
        _attente = new Arc
        {
            Width = 44 * _echelle, Height = 44 * _echelle, StartAngle = 0, SweepAngle = 270,
            Stroke = ThemeSalon.AccentClair, StrokeThickness = 4 * _echelle, StrokeLineCap = PenLineCap.Round,
            HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 0, 0, 8 * _echelle),
            RenderTransform = new RotateTransform(),
            IsVisible = false,
        };
        // One full turn every 900 ms, repeated until its cancellation token is cancelled in
        // DefinirAttente.
        _rotation = new Animation
        {
            Duration = TimeSpan.FromMilliseconds(900),
            IterationCount = IterationCount.Infinite,
            Children =
            {
                new KeyFrame { Cue = new Cue(0), Setters = { new Setter(RotateTransform.AngleProperty, 0d) } },
                new KeyFrame { Cue = new Cue(1), Setters = { new Setter(RotateTransform.AngleProperty, 360d) } },
            },
        };

        IsVisible = false;
        Background = ThemeSalon.Voile;
        Content = new Border
        {
            MaxWidth = 640 * _echelle, MinWidth = 360 * _echelle, Margin = new Thickness(24),
            HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center,
            Background = ThemeSalon.Surface, BorderBrush = ThemeSalon.Bordure, BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(22), BoxShadow = ThemeSalon.OmbrePanneau,
            Padding = new Thickness(36 * _echelle, 30 * _echelle),
            Child = new StackPanel
            {
                Spacing = 10 * _echelle,
                Children = { _attente, _titre, _detail, _aide },
            },
        };
    }

    /// <summary>Vrai tant que quelque chose est affiché.</summary>
    public bool Affiche => IsVisible;
    internal string Titre => _titre.Text ?? "";
    internal string Detail => _detail.Text ?? "";
    internal bool EnAttente => _attente.IsVisible;

    /// <summary>Affiche un message : un titre, un détail discret, les aides prévues, et un attendeur.</summary>
    public void Afficher(string titre, string detail = "",
        (string Aide, Action Quand)? a = null, (string Aide, Action Quand)? b = null, bool attente = false)
    {
        _titre.Text = titre;
        _detail.Text = detail;
        // An empty detail is hidden so it does not add a blank line plus the panel spacing.
        _detail.IsVisible = detail.Length > 0;
        // Both callbacks are replaced on each call, so a hint left out now can no longer fire the
        // action of an earlier message.
        _surA = a?.Quand;
        _surB = b?.Quand;
        // Chips from the previous message carry their own press handlers, so they are dropped
        // before the new ones are built.
        _aide.Children.Clear();
        if (a is { } au) _aide.Children.Add(Touchable(ThemeSalon.Aide("A", au.Aide, _echelle), CommandeSalon.Valider));
        if (b is { } bu) _aide.Children.Add(Touchable(ThemeSalon.Aide("B", bu.Aide, _echelle), CommandeSalon.Retour));
        _aide.IsVisible = _aide.Children.Count > 0;
        IsVisible = true;
        DefinirAttente(attente);
    }

    /// <summary>Rend une indication cliquable : clic = même chose qu'A/B sur la télécommande.</summary>
    private Control Touchable(Control aide, CommandeSalon commande)
    {
        aide.Cursor = new Cursor(StandardCursorType.Hand);
        // Panels with no background are not hit-tested in their empty areas; a transparent brush
        // makes the whole chip react to a press, while an existing background is kept.
        if (aide is Panel p) p.Background ??= Brushes.Transparent;
        // Marking the press handled keeps it from reaching the veil beneath; the tap then takes
        // exactly the remote path through Commande.
        aide.PointerPressed += (_, e) => { e.Handled = true; Commande(commande); };
        return aide; // La pastille garde son cadre : c'est elle, le bouton
    }

    public void Masquer()
    {
        IsVisible = false;
        DefinirAttente(false);
    }

    /// <summary>Un Confirmer clique l'action proposée — par la télécommande comme par l'écran.</summary>
    public bool Commande(CommandeSalon commande)
    {
        // Only Valider and Retour map to a callback; every other command falls through to null.
        var action = commande switch
        {
            CommandeSalon.Valider => _surA,
            CommandeSalon.Retour => _surB,
            _ => null,
        };
        // The command is reported as consumed even when no action matches, so the message keeps
        // the input and stays visible.
        if (action is null) return true;
        // Hiding before running the action lets the action call Afficher for a follow-up message
        // without that message being hidden right after.
        Masquer();
        action();
        return true;
    }

    private void DefinirAttente(bool attente)
    {
        _attente.IsVisible = attente;
        if (!attente)
        {
            _animation?.Cancel();
            _animation = null;
            return;
        }
        // A rotation already running is left alone, so repeated calls with waiting on never stack
        // a second animation on the arc.
        if (_animation is not null) return;
        _animation = new CancellationTokenSource();
        _rotation.RunAsync(_attente, _animation.Token);
    }
}
