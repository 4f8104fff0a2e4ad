/*
 * Full-screen password keypad built from a grid of keys made once by Construire, a cursor
 * (_rangee, _colonne) moved by remote commands, and a typed string _texte shown only as bullets.
 * Remote presses go through Commande, and a tap on a key moves the cursor there and types it. Once
 * Ouvrir has given the control focus, a physical keyboard appends text and handles Backspace and
 * Enter. Taper, Effacer and Valider change _texte and refresh the bullets, then MAJTouches
 * repaints every key from _majuscules and the cursor. Valider hides the pad and raises Valide with
 * the text, while Retour hides it and raises Annule.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using RalneRo.Controller.Core.Salon;

namespace RalneRo.Controller.Salon;

/// <summary>
/// Pavé de saisie plein écran au style du salon, piloté à la télécommande, au toucher ou au clavier,
/// pour saisir un mot de passe.
/// </summary>
public sealed class PaveSaisie : UserControl
{
    private readonly double _echelle;
    private readonly TextBlock _titre;
    private readonly TextBlock _saisie;
    private readonly Grid _touches;
    /// <summary>
    /// Each key with its logical row and column, which MAJTouches uses to relabel and highlight; on
    /// the bottom row logical columns differ from grid columns.
    /// </summary>
    private readonly List<(Border Case, int Rangee, int Colonne)> _cases = [];
    private string _texte = "";
    private bool _majuscules;
    /// <summary>
    /// Cursor position; row Rangees.Length is the special-key row, with columns 0 to Speciales - 1.
    /// </summary>
    private int _rangee, _colonne;

    /// <summary>Lignes du clavier, disposition AZERTY.</summary>
    private static readonly string[] Rangees = ["1234567890", "azertyuiop", "qsdfghjklm", "wxcvbn-_.@"];
    /// <summary>
    /// Width of the bottom row, used for cursor bounds and to locate OK at its last column.
    /// </summary>
    private const int Speciales = 4; // maj, espace, effacer, valider

    public PaveSaisie(FormeSalon forme)
    {
        // On the touch form the keys are drawn at 90 % of the theme scale.
        _echelle = ThemeSalon.Echelle(forme) * (forme == FormeSalon.Tactile ? 0.9 : 1);
        _titre = ThemeSalon.Etiquette("Mot de passe", 20 * _echelle, ThemeSalon.Texte, FontWeight.Bold);
        _saisie = new TextBlock { FontSize = 24 * _echelle, Foreground = ThemeSalon.Texte, MinHeight = 32 * _echelle, LetterSpacing = 5, VerticalAlignment = VerticalAlignment.Center };
        _touches = new Grid();

        IsVisible = false;
        Background = ThemeSalon.Voile;
        // The pad must be focusable so Focus() in Ouvrir can route TextInput and KeyDown to it.
        Focusable = true;
        // Pas de cadre de focus système autour du pavé.
        FocusAdorner = null;
        Content = new Border
        {
            HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center,
            Background = ThemeSalon.Surface, BorderBrush = ThemeSalon.Bordure, BorderThickness = new Thickness(1),
            BoxShadow = ThemeSalon.OmbrePanneau, CornerRadius = new CornerRadius(22),
            Padding = new Thickness(26 * _echelle, 22 * _echelle),
            Child = new StackPanel
            {
                Spacing = 14 * _echelle,
                Children =
                {
                    _titre,
                    // Champ visible : on voit ce que les touches écrivent (feedback immédiat)
                    new Border
                    {
                        Background = ThemeSalon.Fond, BorderBrush = ThemeSalon.AccentClair,
                        BorderThickness = new Thickness(0, 0, 0, 2),
                        CornerRadius = new CornerRadius(10, 10, 4, 4),
                        Padding = new Thickness(16 * _echelle, 10 * _echelle),
                        Child = _saisie,
                    },
                    _touches,
                    ThemeSalon.BarreAide(_echelle, ("A", "Taper"), ("X", "Effacer"), ("Y", "Majuscules"), ("B", "Annuler")),
                },
            },
        };
        Construire();

        // Frappe au clavier réel : tout texte sans caractère de contrôle s'ajoute tel quel
        TextInput += (_, e) =>
        {
            // Rejects empty input and anything holding control characters such as tab or newline;
            // accepted text is appended as typed, without applying _majuscules.
            if (string.IsNullOrEmpty(e.Text) || e.Text.Any(char.IsControl)) return;
            _texte += e.Text;
            MAJSaisie();
            e.Handled = true;
        };
        // Only Backspace and Enter are handled; other keys stay unhandled and keep bubbling.
        KeyDown += (_, e) =>
        {
            switch (e.Key)
            {
                case Key.Back: Effacer(); e.Handled = true; break;
                case Key.Enter: Valider(); e.Handled = true; break;
            }
        };
    }

    public bool Affiche => IsVisible;

    /// <summary>Ouvre le pavé vierge, <paramref name="titre"/> au-dessus de la saisie.</summary>
    public void Ouvrir(string titre)
    {
        _titre.Text = titre;
        _texte = "";
        _majuscules = false;
        // Row 1 is the first letter row, and column 0 is its first key.
        _rangee = 1; _colonne = 0; // minuscules, focus sur la première lettre
        MAJSaisie();
        MAJTouches();
        IsVisible = true;
        Focus(); // vrai clavier pendant la saisie
    }

    /// <summary>
    /// Navigation aux quatre flèches, frappe, effacement, majuscules et annulation depuis la télécommande.
    /// </summary>
    public bool Commande(CommandeSalon commande)
    {
        switch (commande)
        {
            case CommandeSalon.Haut:
                // The clamp keeps the cursor inside the new row; since every character row has ten
                // keys, going up from the four-key bottom row never shrinks the column.
                if (_rangee > 0) { _rangee--; _colonne = Math.Min(_colonne, Largeur(_rangee) - 1); }
                break;
            case CommandeSalon.Bas:
                // Moving down scales the column to the new row's width and clamps it to the last
                // key. Rows of equal width keep it, and from row 3 to the bottom row column 9
                // gives 9 × 4 / 10 = 3 (OK) while column 5 gives 2 (erase). The cursor cannot go
                // below the special row.
                if (_rangee < Rangees.Length) { _rangee++; _colonne = Math.Min(_colonne * Largeur(_rangee) / Math.Max(1, Largeur(_rangee - 1)), Largeur(_rangee) - 1); }
                break;
            case CommandeSalon.Gauche: if (_colonne > 0) _colonne--; break;
            case CommandeSalon.Droite: if (_colonne < Largeur(_rangee) - 1) _colonne++; break;
            // Types the key under the cursor, which on the special row can also toggle case, add a
            // space, erase or submit.
            case CommandeSalon.Valider: Taper(_rangee, _colonne); break;
            case CommandeSalon.Action: Effacer(); break;
            case CommandeSalon.Option: _majuscules = !_majuscules; break;
            // Hides the pad and returns at once, skipping the key repaint.
            case CommandeSalon.Retour: IsVisible = false; Annule?.Invoke(); return true;
        }
        MAJTouches();
        return true;
    }

    /// <summary>
    /// Character rows report their string length, and the special row reports Speciales.
    /// </summary>
    private static int Largeur(int rangee) => rangee < Rangees.Length ? Rangees[rangee].Length : Speciales;

    /// <summary>Le mot de passe saisi, émis à la validation.</summary>
    public event Action<string>? Valide;
    public event Action? Annule;

    private void Construire()
    {
        // One Auto row per character row plus the special row, and ten Auto columns, one per key
        // of a full row.
        _touches.RowDefinitions = new RowDefinitions(string.Join(",", Enumerable.Repeat("Auto", Rangees.Length + 1)));
        _touches.ColumnDefinitions = new ColumnDefinitions(string.Join(",", Enumerable.Repeat("Auto", 10)));
        // Each character key sits at the grid column equal to its index and spans one column.
        for (var r = 0; r < Rangees.Length; r++)
            for (var c = 0; c < Rangees[r].Length; c++)
                AjouterCase(r, c, c, 1);
        // Ligne du bas : maj, espace, effacer, OK
        AjouterCase(Rangees.Length, 0, 0, 2);
        // Together with the call above and the two below, the four special keys are logical
        // columns 0 to 3 but occupy grid columns 0–1, 2–5, 6–7 and 8–9, filling the same ten
        // columns as the rows above.
        AjouterCase(Rangees.Length, 1, 2, 4);
        AjouterCase(Rangees.Length, 2, 6, 2);
        AjouterCase(Rangees.Length, 3, 8, 2);
    }

    private void AjouterCase(int rangee, int colonne, int colonneGrille, int etendue)
    {
        var cote = 48 * _echelle;
        var texte = new TextBlock { FontSize = 17 * _echelle, FontWeight = FontWeight.SemiBold, Foreground = ThemeSalon.Texte, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
        // A key spanning n columns is n × cote wide plus 6 for each inner gap, the two 3-pixel
        // margins it covers. With cote 48, a two-column key is 102 wide and lines up with two
        // single keys.
        var touche = new Border
        {
            Width = cote * etendue + 6 * (etendue - 1), Height = cote, Margin = new Thickness(3),
            CornerRadius = new CornerRadius(10), Background = ThemeSalon.CarteClaire,
            RenderTransformOrigin = RelativePoint.Center, RenderTransform = ThemeSalon.SansTransformation,
            Transitions = ThemeSalon.TransitionsFocus(),
            Child = texte,
        };
        // A tap first moves the cursor to the tapped key, so the highlight follows the finger.
        touche.PointerPressed += (_, _) => { _rangee = rangee; _colonne = colonne; Taper(rangee, colonne); MAJTouches(); };
        Grid.SetRow(touche, rangee);
        Grid.SetColumn(touche, colonneGrille);
        Grid.SetColumnSpan(touche, etendue);
        _touches.Children.Add(touche);
        _cases.Add((touche, rangee, colonne));
    }

    private void Taper(int rangee, int colonne)
    {
        if (rangee < Rangees.Length)
        {
            // The column is within the row because Commande clamps the cursor and taps pass their
            // own key's indices.
            var caractere = Rangees[rangee][colonne];
            _texte += _majuscules ? char.ToUpperInvariant(caractere) : caractere;
        }
        else switch (colonne)
        {
            // Case toggle only; the relabelling of the keys is done by the caller's MAJTouches.
            case 0: _majuscules = !_majuscules; break;
            case 1: _texte += " "; break;
            case 2: Effacer(); return; // Effacer met déjà la saisie à jour
            // Column 3 (OK) submits, and the return skips the bullet refresh since Valider leaves
            // the text unchanged.
            default: Valider(); return;
        }
        MAJSaisie();
    }

    private void Effacer()
    {
        // Erasing an empty entry does nothing; otherwise the last UTF-16 unit is removed.
        if (_texte.Length == 0) return;
        _texte = _texte[..^1];
        MAJSaisie();
    }

    private void Valider()
    {
        // An empty password is not submitted and the pad stays open.
        if (_texte.Length == 0) return;
        IsVisible = false;
        // The pad is hidden before Valide fires, so a handler can reopen it with Ouvrir.
        Valide?.Invoke(_texte);
    }

    /// <summary>
    /// Shows one bullet per character, so the typed characters themselves are never displayed.
    /// </summary>
    private void MAJSaisie() => _saisie.Text = new string('•', _texte.Length);

    /// <summary>Met à jour les libellés et marque la touche au focus.</summary>
    private void MAJTouches()
    {
        foreach (var (touche, rangee, colonne) in _cases)
        {
            var texte = (TextBlock)touche.Child!;
            texte.Text = rangee < Rangees.Length
                ? (_majuscules ? char.ToUpperInvariant(Rangees[rangee][colonne]) : Rangees[rangee][colonne]).ToString()
                : colonne switch { 0 => _majuscules ? "⇧ ABC" : "⇧ abc", 1 => "Espace", 2 => "⌫", _ => "OK" };
            var focus = rangee == _rangee && colonne == _colonne;
            var speciale = rangee == Rangees.Length && colonne == Speciales - 1; // OK en accent
            // The focus colour takes precedence over the OK accent when the cursor is on OK.
            touche.Background = focus ? ThemeSalon.Focus : speciale ? ThemeSalon.Accent : ThemeSalon.CarteClaire;
            texte.Foreground = focus ? ThemeSalon.TexteSurFocus : ThemeSalon.Texte;
            touche.BoxShadow = focus ? ThemeSalon.OmbreFocus : default;
            // The focused key is enlarged by 10 % and raised above its neighbours so they do not
            // cover the enlargement.
            touche.RenderTransform = focus ? ThemeSalon.Grossi(1.10) : ThemeSalon.SansTransformation;
            touche.ZIndex = focus ? 1 : 0;
        }
    }
}
