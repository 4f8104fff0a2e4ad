/*
 * A static theme for the Avalonia UI. It holds shared brushes, shadows, timing constants and size
 * tables chosen by FormeSalon, plus factory methods that build labels, chips, key badges, help
 * bars and vector icons from those values. The brushes are single shared instances, so every
 * control that uses one points to the same object. Helpers turn UTC timestamps into relative
 * freshness labels or French day and month names. Tiles without artwork get a diagonal gradient
 * whose hue comes from an FNV-1a hash of the id, converted from HSL to RGB.
 */
using System;
using System.Globalization;
using System.Linq;
using Avalonia;
using Avalonia.Animation;
using Avalonia.Animation.Easings;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Transformation;
using RalneRo.Protocol;

namespace RalneRo.Controller.Salon;

/// <summary>
/// Le thème du salon : couleurs, ombres, mouvements, dimensions de la grille et
/// fabriques d'éléments d'interface.
/// </summary>
public static class ThemeSalon
{
    // — Surfaces sombres (couleurs d'ambiance, jamais de sémantique d'état) —
    public static readonly IBrush Fond = Pinceau(0x07_0B_14);
    /// <summary>
    /// Alpha 245 of 255 makes floating panels almost opaque, unlike the fully opaque Pinceau
    /// colours.
    /// </summary>
    public static readonly IBrush Surface = new SolidColorBrush(Color.FromArgb(245, 15, 22, 37), 1); // panneaux flottants
    public static readonly IBrush Carte = Pinceau(0x16_20_33);
    public static readonly IBrush CarteClaire = Pinceau(0x1F_2B_42);
    /// <summary>
    /// Alpha 51 is about 20 % opacity, so the border lightens whatever lies beneath it instead of
    /// drawing a solid line.
    /// </summary>
    public static readonly IBrush Bordure = new SolidColorBrush(Color.FromArgb(51, 163, 176, 197), 1);

    // — Texte & accents —
    public static readonly IBrush Texte = Pinceau(0xF3_F6_FB);
    public static readonly IBrush TexteDoux = Pinceau(0xA9_B5_C9);
    public static readonly IBrush TexteDiscret = Pinceau(0x6E_7B_94);
    public static readonly IBrush TexteSurFocus = Pinceau(0x0A_0F_1A); // sur la jaquette focalisée
    public static readonly IBrush Accent = Pinceau(0x3B_82_F6);
    public static readonly IBrush AccentClair = Pinceau(0x8A_B8_FF); // sur surfaces sombres
    public static readonly IBrush Succes = Pinceau(0x22_C5_5E);
    public static readonly IBrush Alerte = Pinceau(0xFB_BF_24);
    public static readonly IBrush Danger = Pinceau(0xF8_71_71); // icône cœur, jeu mort : jamais texte étroit

    /// <summary>Anneau focus : la texture gamepad blanche.</summary>
    public static readonly IBrush Focus = Brushes.White;

    /// <summary>Voile du dialogue (légèrement allégé pour laisser l'image visible).</summary>
    public static readonly IBrush Voile = new SolidColorBrush(Color.FromArgb(196, 3, 6, 14), 1);

    // — Lueur du décor (ambilighting passif) —
    public static readonly IBrush Lueur = new RadialGradientBrush
    {
        Center = new RelativePoint(0.5, 0.0, RelativeUnit.Relative),
        GradientOrigin = new RelativePoint(0.5, 0.0, RelativeUnit.Relative),
        RadiusX = new RelativeScalar(0.95, RelativeUnit.Relative),
        RadiusY = new RelativeScalar(0.8, RelativeUnit.Relative),
        GradientStops =
        {
            new GradientStop(Color.FromArgb(112, 0x2B, 0x5C, 0xD6), 0.0),
            new GradientStop(Color.FromArgb(34, 0x6D, 0x28, 0xD9), 0.5),
            new GradientStop(Color.FromArgb(0, 7, 11, 20), 1.0),
        },
    };

    // — Ombres (BoxShadow en Avalonia : (0 12 36 0 rgba(…)) → "0 12 36 0 #80000000") —
    public static readonly BoxShadows OmbreCarte = BoxShadows.Parse("0 6 16 0 #80000000");
    /// <summary>
    /// Two shadows are stacked. The first is a dark drop shadow offset 16 down. The second is a
    /// centred white glow with blur 26 and spread 3 that frames the focused cover; colours are
    /// #AARRGGBB with alpha first.
    /// </summary>
    public static readonly BoxShadows OmbreFocus = BoxShadows.Parse("0 16 36 0 #B3000000, 0 0 26 3 #A6FFFFFF");
    public static readonly BoxShadows OmbrePanneau = BoxShadows.Parse("0 24 64 0 #D9000000");

    // — Mouvement —
    public const double OpaciteEstompee = 0.5; // les tuiles autour du focus s’estompent (flat-focus-style)
    /// <summary>
    /// The easing and DureeFocus feed every eased transition in TransitionsFocus, so changing them
    /// retimes the whole focus animation at once.
    /// </summary>
    public static readonly Easing Courbe = new CubicEaseOut();
    public static readonly TimeSpan DureeFocus = TimeSpan.FromMilliseconds(170);
    public static readonly TimeSpan DureeFondu = TimeSpan.FromMilliseconds(450);
    /// <summary>
    /// This value is also the interface scale for the default (PC) form in Echelle.
    /// </summary>
    public const double GrossissementJaquette = 1.12; // transform: scale(1.12) web → 112 %

    // — Puces —
    public static readonly IBrush FondPuce = new SolidColorBrush(Color.FromArgb(77, 255, 255, 255));

    /// <summary>
    /// Indexed with (int)DayOfWeek, where Sunday is 0, so the list must begin with "dimanche".
    /// </summary>
    private static readonly string[] Jours = { "dimanche", "lundi", "mardi", "mercredi", "jeudi", "vendredi", "samedi" };
    /// <summary>
    /// Indexed with Month - 1 in DateFrancaise, so the order must stay January to December.
    /// </summary>
    private static readonly string[] Mois =
    {
        "janvier", "février", "mars", "avril", "mai", "juin",
        "juillet", "août", "septembre", "octobre", "novembre", "décembre",
    };

    // — Traces d'iconographie (viewBox 24) —
    public static class Icones
    {
        /// <summary>
        /// Every trace uses 24-unit coordinates to match the 24×24 Canvas that Icone places inside
        /// its Viewbox.
        /// </summary>
        public const string Jouer = "M8 5.5L18.5 12L8 18.5Z"; // ▶
        public const string Grille = "M4 4h6.5v6.5H4zM13.5 4H20v6.5h-6.5zM4 13.5h6.5V20H4zM13.5 13.5H20V20h-6.5z";
        public const string Fermer = "M6 6L18 18M18 6L6 18"; // ×
        public const string Ecran = "M3 4.5h18v11.5H3zM8.5 20h7M12 16v4"; // changer d'écran
        public const string Echanger = "M4 8h14M14.5 4.5L18 8l-3.5 3.5M20 16H6M9.5 12.5L6 16l3.5 3.5"; // changer d'appli
        public const string Actualiser = "M19.5 12a7.5 7.5 0 1 1-2.2-5.3M19.5 4v4.5H15"; // relancer l'appli
        public const string Sortir = "M10 4H5v16h5M15 8l4 4-4 4M19 12H9.5"; // quitter RalneRo
        public const string Etoile = "M12 3.5l2.5 5.3 5.8.7-4.3 4 1.1 5.7L12 16.4l-5.1 2.8 1.1-5.7-4.3-4 5.8-.7z"; // favori
        public const string Manette = "M7.5 8h9a4.5 4.5 0 0 1 4.4 5.4l-.8 3.6a2 2 0 0 1-3.4.9L14.5 16h-5l-2.2 1.9a2 2 0 0 1-3.4-.9l-.8-3.6A4.5 4.5 0 0 1 7.5 8zM8 11v3M6.5 12.5h3M15.5 11.5h.01M17.5 13.5h.01";
        public const string Point = "M12 8a4 4 0 1 0 0 8a4 4 0 1 0 0-8z"; // pastille d’une source
    }

    /// <summary>
    /// This expression-bodied property parses a new transform on each read, not a cached one.
    /// </summary>
    public static ITransform SansTransformation => TransformOperations.Parse("scale(1)");
    /// <summary>
    /// The invariant culture keeps the decimal point. Under a French culture 1.12 would print as
    /// "1,12", and the transform parser would not read it as one number.
    /// </summary>
    public static ITransform Grossi(double facteur) =>
        TransformOperations.Parse(string.Create(CultureInfo.InvariantCulture, $"scale({facteur})"));
    /// <summary>
    /// The same invariant formatting applies here, with the offset given in px along X only.
    /// </summary>
    public static ITransform Decale(double x) =>
        TransformOperations.Parse(string.Create(CultureInfo.InvariantCulture, $"translateX({x}px)"));

    /// <summary>
    /// Each call builds a new collection, so each tile gets its own transitions. They cover
    /// transform, border and background brushes, shadow and opacity, all over DureeFocus.
    /// </summary>
    public static Transitions TransitionsFocus() => new()
    {
        new TransformOperationsTransition { Property = Visual.RenderTransformProperty, Duration = DureeFocus, Easing = Courbe },
        new BrushTransition { Property = Border.BorderBrushProperty, Duration = DureeFocus },
        new BrushTransition { Property = Border.BackgroundProperty, Duration = DureeFocus },
        new BoxShadowsTransition { Property = Border.BoxShadowProperty, Duration = DureeFocus, Easing = Courbe },
        // fondus des tuiles estompées (flat-focus-style) : elles s’éclaircissent au rythme du focus
        new DoubleTransition { Property = Visual.OpacityProperty, Duration = DureeFocus, Easing = Courbe },
    };

    /// <summary>
    /// Thickness(h, v) applies the first value left and right and the second top and bottom. The
    /// default arm covers PC and any other form.
    /// </summary>
    public static Thickness Marge(FormeSalon forme) => forme switch
    {
        FormeSalon.Tele => new Thickness(48, 26),     // overscan TV
        FormeSalon.Tactile => new Thickness(20, 12),   // marges serrées pour le tactile
        _ => new Thickness(64, 36),                    // PC
    };

    /// <summary>
    /// Safe-area insets are added on top of the form's margin, and negative insets are clamped to
    /// 0. Example: Tactile with zoneSure.Top 24 and Left -5 gives top 12 + 24 = 36 and left 20 + 0
    /// = 20.
    /// </summary>
    public static Thickness Marge(FormeSalon forme, Thickness zoneSure)
    {
        var marge = Marge(forme);
        return new Thickness(
            marge.Left + Math.Max(0, zoneSure.Left),
            marge.Top + Math.Max(0, zoneSure.Top),
            marge.Right + Math.Max(0, zoneSure.Right),
            marge.Bottom + Math.Max(0, zoneSure.Bottom));
    }

    /// <summary>
    /// Format d’une jaquette (ratio 2:3) : 112×168 (tactile), 124×186 (écran standard)
    /// et 176×264 (télé, lecture à distance).
    /// </summary>
    public static Size TailleJaquette(FormeSalon forme) => forme switch
    {
        FormeSalon.Tele => new Size(176, 264),
        FormeSalon.Tactile => new Size(112, 168),
        _ => new Size(124, 186),
    };

    /// <summary>Espace entre jaquettes.</summary>
    public static double EspaceJaquette(FormeSalon forme) => forme switch
    {
        FormeSalon.Tele => 13,
        FormeSalon.Tactile => 7,
        _ => 9,
    };

    /// <summary>Épaisseur de l’anneau focus (4 px, 3 en tactile)</summary>
    public static double AnneauJaquette(FormeSalon forme) => forme == FormeSalon.Tactile ? 3 : 4;

    /// <summary>Échelle de l'interface selon la forme.</summary>
    public static double Echelle(FormeSalon forme) => forme switch
    {
        FormeSalon.Tele => 1.0,
        FormeSalon.Tactile => 0.85,
        _ => GrossissementJaquette,
    };

    /// <summary>Libellé affiché d'une source de jeux.</summary>
    public static string Libelle(SourceJeu source) => source switch
    {
        SourceJeu.Speciale => "Raccourcis",
        SourceJeu.Steam => "Steam",
        SourceJeu.Epic => "Epic Games",
        SourceJeu.Gog => "GOG",
        SourceJeu.Xbox => "Xbox",
        SourceJeu.Ea => "EA",
        SourceJeu.Ubisoft => "Ubisoft",
        SourceJeu.BattleNet => "Battle.net",
        SourceJeu.Manuelle => "Ajoutés",
        _ => "Autres",
    };

    // — Fabriques d'éléments « noms parlants » par-dessus les tokens —

    /// <summary>TextBlock texte (titres, nom du jeu, ☆/♥/pictos).</summary>
    public static TextBlock Etiquette(string texte, double taille, IBrush? couleur = null, FontWeight poids = FontWeight.Normal) => new()
    {
        Text = texte,
        FontSize = taille,
        FontWeight = poids,
        Foreground = couleur ?? Texte,
        TextWrapping = TextWrapping.Wrap,
        VerticalAlignment = VerticalAlignment.Center,
    };

    /// <summary>Variante mono-ligne tronquée (puces, hub d'instructions).</summary>
    public static TextBlock Ligne(string texte, double taille, IBrush? couleur = null, FontWeight poids = FontWeight.Normal) => new()
    {
        Text = texte,
        FontSize = taille,
        FontWeight = poids,
        Foreground = couleur ?? Texte,
        TextWrapping = TextWrapping.NoWrap,
        TextTrimming = TextTrimming.CharacterEllipsis,
        VerticalAlignment = VerticalAlignment.Center,
    };

    /// <summary>
    /// Puce du live (pendant de <c>.sal-live-badge</c> / <c>.sal-players-badge</c>) :
    /// fond + texte coloré, icône facultative.
    /// </summary>
    public static Border Puce(string texte, IBrush fond, IBrush couleurTexte, double echelle, string? icone = null)
    {
        // Spacing and every size below are multiplied by echelle so the chip follows the interface
        // scale.
        var contenu = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 5 * echelle };
        // The icon is drawn filled (plein) in the text colour and placed before the text.
        if (icone is not null) contenu.Children.Add(Icone(icone, 11 * echelle, couleurTexte, plein: true));
        contenu.Children.Add(new TextBlock
        {
            Text = texte,
            FontSize = 11.5 * echelle,
            FontWeight = FontWeight.SemiBold,
            Foreground = couleurTexte,
            VerticalAlignment = VerticalAlignment.Center,
        });
        // The corner radius of 20 is not scaled, so the pill shape rests on the chip staying under
        // about 40 px tall.
        return new Border
        {
            Background = fond,
            CornerRadius = new CornerRadius(20),
            Padding = new Thickness(9 * echelle, 3 * echelle),
            VerticalAlignment = VerticalAlignment.Center,
            Child = contenu,
        };
    }

    /// <summary>
    /// Une aide de la barre (pendant du <c>.guide-hint</c> web : pastille + libellé).
    /// </summary>
    public static Control Aide(string touche, string libelle, double echelle = 1)
    {
        var pile = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 * echelle };
        pile.Children.Add(Pastille(touche, echelle));
        // An empty label adds no TextBlock, so the pill stands alone without trailing spacing.
        if (libelle.Length > 0)
            pile.Children.Add(new TextBlock
            {
                Text = libelle,
                FontSize = 13.5 * echelle,
                FontWeight = FontWeight.Medium,
                Foreground = TexteDoux,
                VerticalAlignment = VerticalAlignment.Center,
            });
        return pile;
    }

    /// <summary>Pastille de touche : ronde pour une lettre, capsule pour un libellé plus long, lettre teintée par touche.</summary>
    public static Border Pastille(string touche, double echelle = 1)
    {
        // A new brush is created on each call. A, B, X and Y get their own tint, and any other
        // key, such as "LB", falls back to the light default.
        var couleur = touche switch
        {
            "A" => Pinceau(0x4A_DE_80),
            "B" => Pinceau(0xF8_71_71),
            "X" => Pinceau(0x60_A5_FA),
            "Y" => Pinceau(0xFA_CC_15),
            _ => Pinceau(0xE2_E8_F0),
        };
        // Any key longer than one character becomes a capsule. "A" gets radius 13 on a 26-high, at
        // least 26-wide badge, which makes a circle. "LB" gets radius 7 and 7 of horizontal
        // padding so it can widen.
        var capsule = touche.Length > 1;
        return new Border
        {
            Background = new SolidColorBrush(Color.FromArgb(230, 26, 36, 56), 1),
            BorderBrush = new SolidColorBrush(Color.FromArgb(102, 255, 255, 255), 1),
            BorderThickness = new Thickness(1.2),
            CornerRadius = new CornerRadius(capsule ? 7 * echelle : 13 * echelle),
            MinWidth = 26 * echelle,
            Height = 26 * echelle,
            Padding = new Thickness(capsule ? 7 * echelle : 0, 0),
            VerticalAlignment = VerticalAlignment.Center,
            Child = new TextBlock
            {
                Text = touche,
                FontSize = (capsule ? 11 : 13) * echelle,
                FontWeight = FontWeight.Bold,
                Foreground = couleur,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
            },
        };
    }

    /// <summary>Barre du bas flottante : « [A] Jouer · [B] Fermer · … » (.guide-hints web).</summary>
    public static StackPanel BarreAide(double echelle, params (string Touche, string Libelle)[] aides)
    {
        // Hints are laid out left to right in the order passed, 22 × echelle apart; with no
        // arguments the panel is empty.
        var barre = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 22 * echelle, VerticalAlignment = VerticalAlignment.Center };
        foreach (var (touche, libelle) in aides) barre.Children.Add(Aide(touche, libelle, echelle));
        return barre;
    }

    /// <summary>
    /// Glyphe d’interface : une trace (viewBox 24) dans un Viewbox, dans la couleur donnée.
    /// </summary>
    public static Control Icone(string trace, double taille, IBrush couleur, bool plein = false) => new Viewbox
    {
        Width = taille,
        Height = taille,
        VerticalAlignment = VerticalAlignment.Center,
        IsHitTestVisible = false,
        Child = new Canvas
        {
            Width = 24,
            Height = 24,
            Children =
            {
                new Avalonia.Controls.Shapes.Path
                {
                    // Geometry.Parse reads SVG-style path syntax. The 24×24 canvas is then scaled
                    // to taille by the Viewbox, so the stroke width of 2 shrinks or grows with it.
                    Data = Geometry.Parse(trace),
                    Stroke = couleur,
                    StrokeThickness = 2,
                    StrokeLineCap = PenLineCap.Round,
                    StrokeJoin = PenLineJoin.Round,
                    // pictos pleins : on repasse en fill avec le trait de même couleur
                    Fill = plein ? couleur : null,
                },
            },
        },
    };

    /// <summary>Fraîcheur discrète avec rebasculement de date (limite calendaire, UTC→local).</summary>
    public static string? Depuis(DateTime? quandUtc, DateTime maintenantUtc)
    {
        // A missing value or default(DateTime) returns null, which lets callers show no freshness
        // at all.
        if (quandUtc is not { } quand || quand == default) return null;
        // ToLocalTime treats Unspecified kinds as UTC and leaves Local ones unchanged, so both
        // times end up on the same local calendar.
        var local = quand.ToLocalTime();
        var maintenant = maintenantUtc.ToLocalTime();
        // Only calendar days are compared, not elapsed hours. 23:50 yesterday and 00:10 today give
        // 1, which is "hier". A date in the future gives a negative count and falls into
        // "aujourd'hui".
        var jours = (int)(maintenant.Date - local.Date).TotalDays;
        if (jours < 14)
        {
            return jours switch
            {
                <= 0 => "aujourd'hui",
                1 => "hier",
                _ => $"il y a {jours} jours",
            };
        }
        // From 14 to 59 days, the count becomes whole weeks by integer division: 20 days gives "il
        // y a 2 semaines". From 60 days on, the local date is shown, with the year only when it
        // differs from the current one.
        return jours < 60 ? $"il y a {(jours / 7).ToString(CultureInfo.InvariantCulture)} semaines" : $"le {DateFrancaise(local, local.Year != maintenant.Year)}";
    }

    /// <summary>
    /// The day has no leading zero and the month is lower case: day 5 of month 3 gives "5 mars".
    /// </summary>
    public static string DateFrancaise(DateTime date, bool avecAnnee = false) =>
        date.Day.ToString(CultureInfo.InvariantCulture) + " " + Mois[date.Month - 1]
        + (avecAnnee ? " " + date.Year.ToString(CultureInfo.InvariantCulture) : "");

    /// <summary>Format web du salon : « &lt;jour&gt; &lt;date&gt; » (en-tête).</summary>
    public static string JourFrancais(DateTime date) => Jours[(int)date.DayOfWeek] + " " + DateFrancaise(date);

    // — Dégradés déterministes par id (tuiles sans pochette) —

    /// <summary>Dégradé diagonal pour une tuile, teinté de façon stable depuis l'id (pas depuis le titre).</summary>
    public static IBrush Degrade(string id) => Degrade(id, clair: 0.46, sombre: 0.24);

    /// <summary>Variante sombre du dégradé de tuile.</summary>
    public static IBrush DegradeSombre(string id) => Degrade(id, clair: 0.30, sombre: 0.10);

    /// <summary>
    /// The gradient runs from top-left to bottom-right. The second stop shifts the hue by 28°
    /// (wrapped by % 360), raises the saturation and uses the darker lightness.
    /// </summary>
    private static LinearGradientBrush Degrade(string id, double clair, double sombre)
    {
        var teinte = Teinte(id);
        return new LinearGradientBrush
        {
            StartPoint = new RelativePoint(0, 0, RelativeUnit.Relative),
            EndPoint = new RelativePoint(1, 1, RelativeUnit.Relative),
            GradientStops =
            {
                new GradientStop(DepuisTsl(teinte, 0.62, clair), 0.0),
                new GradientStop(DepuisTsl((teinte + 28) % 360, 0.70, sombre), 1.0),
            },
        };
    }

    /// <summary>Hachage FNV-1a 32 bits puis modulo 360.</summary>
    private static double Teinte(string id)
    {
        // FNV-1a offset basis and prime over UTF-16 code units. The uint multiplication wraps on
        // overflow in the default unchecked context.
        var hash = 0x811c9dc5u;
        foreach (var c in id)
            hash = (hash ^ c) * 0x01000193u;
        // The result is always 0–359 and the same for the same id in every run, unlike
        // string.GetHashCode, which .NET randomizes per process.
        return hash % 360;
    }

    /// <summary>
    /// Standard HSL to RGB, with the hue in degrees [0, 360) and saturation and lightness in 0–1.
    /// </summary>
    internal static Color DepuisTsl(double teinte, double saturation, double luminosite)
    {
        // c is the chroma, x the second-largest component and m the lightness offset. Example: hue
        // 200, s 0.62, l 0.46 gives c ≈ 0.570, x ≈ 0.380 and m ≈ 0.175.
        var c = (1 - Math.Abs(2 * luminosite - 1)) * saturation;
        var x = c * (1 - Math.Abs(teinte / 60.0 % 2 - 1));
        var m = luminosite - c / 2;
        // Integer sextant of the hue; 5 falls to the default arm. For hue 200 this is 3, which
        // gives (0, x, c).
        var (r, g, b) = (int)(teinte / 60.0) switch
        {
            0 => (c, x, 0.0),
            1 => (x, c, 0.0),
            2 => (0.0, c, x),
            3 => (0.0, x, c),
            4 => (x, 0.0, c),
            _ => (c, 0.0, x),
        };
        // Continuing the example gives (45, 142, 190). Math.Round uses banker's rounding by
        // default, so exact .5 values go to the even integer.
        return Color.FromRgb((byte)Math.Round((r + m) * 255), (byte)Math.Round((g + m) * 255), (byte)Math.Round((b + m) * 255));
    }

    /// <summary>
    /// Splits 0xRRGGBB; each byte cast keeps only the low 8 bits, so 0x3B82F6 gives 0x3B, 0x82 and
    /// 0xF6, with opacity 1.
    /// </summary>
    private static SolidColorBrush Pinceau(uint rgb) =>
        new(Color.FromRgb((byte)(rgb >> 16), (byte)(rgb >> 8), (byte)rgb), 1);
}
