using Avalonia;
using Avalonia.Animation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using RalneRo.Controller.Core.Salon;
using RalneRo.Protocol;

namespace RalneRo.Controller.Salon;

/// <summary>La bibliothèque de jeux du poste : une grille de jaquettes sur un fond sombre, pilotée comme le reste du salon à la
/// manette. L'affichage n'en sait pas davantage que ne dit la <see cref="NavigationGrille"/> : ce sont ses déplacements et son filtre qui font
/// foi, une tuile n'étant qu'un reflet mis à jour après chaque commande.</summary>
public sealed class VueBibliotheque : UserControl
{
    public event Action<JeuSalon>? JeuChoisi;
    public event Action? RetourDemande;
    public event Action? ActualisationDemandee;

    public JeuSalon? JeuFocalise => _grille.JeuFocalise;
    internal IReadOnlyList<JeuSalon> Elements => _grille.Elements;
    internal IReadOnlyList<TuileJeu> Tuiles => _tuiles;
    internal bool FocusMontre => _focusMontre;
    internal int Colonnes => _grille.Colonnes;
    internal HorlogeSalon Horloge => _horloge;
    internal string TitreJeuFocalise => _titreJeu.Text ?? "";
    internal bool FondJaquetteVisible { get; private set; }
    internal bool FondOpaque => _fondAffiche is not null;

    private readonly FormeSalon _forme;
    private bool _focusMontre;

    /// <summary>Facteur d'échelle de la forme : toutes les dimensions de la mise en page en sont dérivées.</summary>
    private readonly double _echelle;

    private readonly NavigationGrille _grille = new NavigationGrille(NavigationGrille.ColonnesParDefaut, TriBibliotheque.Recents);
    private readonly Dictionary<uint, Bitmap> _jaquettes = new();

    /// <summary>Les versions réduites des jaquettes, qu'étire le fond.</summary>
    private readonly Dictionary<uint, Bitmap> _fondsReduits = new();
    private readonly List<TuileJeu> _tuiles = new();
    private readonly UniformGrid _panneau;
    private readonly ScrollViewer _defilement;
    private readonly TextBlock _titre;
    private readonly StackPanel _onglets;
    private readonly TextBlock _ordre;
    private readonly TextBlock _compte;
    private readonly TextBlock _etat;
    private readonly StackPanel _zoneEtat;
    private readonly TextBlock _vide;
    private readonly TextBlock _titreJeu;
    private readonly StackPanel _metaJeu;
    private readonly Control _zoneJeu;
    private readonly DockPanel _racine;

    /// <summary>Les deux calques du fond, empilés : on ne transitionne que leur opacité, pour laquelle Avalonia sait interpoler.</summary>
    private readonly Border[] _calques;
    private int _calqueDessus;
    private readonly HorlogeSalon _horloge;
    private double LargeurTuile { get; }

    /// <summary>A quoi le fond correspond en ce moment, s'il est posé.</summary>
    private object? _fondAffiche;

    public VueBibliotheque(FormeSalon forme)
    {
        _forme = forme;
        _focusMontre = forme != FormeSalon.Tactile;
        _echelle = ThemeSalon.Echelle(forme);
        var taille = ThemeSalon.TailleJaquette(forme);
        var espace = ThemeSalon.EspaceJaquette(forme);
        var tactile = forme == FormeSalon.Tactile;

        _panneau = new UniformGrid { Columns = _grille.Colonnes, VerticalAlignment = VerticalAlignment.Top };

        _titre = ThemeSalon.Ligne("Salon", 19 * _echelle, ThemeSalon.Texte, FontWeight.Bold);
        _horloge = new HorlogeSalon(20 * _echelle, !tactile);

        var entete = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };
        entete.Children.Add(new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 10 * _echelle,
            Children =
            {
                new Border
                {
                    Width = 30 * _echelle,
                    Height = 30 * _echelle,
                    CornerRadius = new(9 * _echelle),
                    Background = ThemeSalon.Accent,
                    Child = new Border
                    {
                        HorizontalAlignment = HorizontalAlignment.Center,
                        VerticalAlignment = VerticalAlignment.Center,
                        Child = ThemeSalon.Icone("M3 4.5h18v11.5H3zM8.5 20h7M12 16v4", 17 * _echelle, Avalonia.Media.Brushes.White, false),
                    },
                },
                _titre,
                ThemeSalon.Ligne("Bibliothèque", 15 * _echelle, ThemeSalon.TexteDiscret, FontWeight.Medium),
            },
        });
        Grid.SetColumn(_horloge, 1);
        entete.Children.Add(_horloge);

        _ordre = ThemeSalon.Ligne("", 13.5 * _echelle, ThemeSalon.TexteDoux, FontWeight.Medium);
        _etat = ThemeSalon.Ligne("", 13.5 * _echelle, ThemeSalon.Succes, FontWeight.SemiBold);
        _zoneEtat = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 6 * _echelle,
            IsVisible = false,
            Children = { ThemeSalon.Icone("M12 8a4 4 0 1 0 0 8a4 4 0 1 0 0-8z", 12 * _echelle, ThemeSalon.Succes, true), _etat, Separateur() },
        };
        _compte = ThemeSalon.Ligne("", 13.5 * _echelle, ThemeSalon.TexteDiscret, FontWeight.Normal);

        var barre = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 8 * _echelle,
            VerticalAlignment = VerticalAlignment.Center,
            Children =
            {
                _zoneEtat,
                _compte,
                Separateur(),
                tactile ? new Control() : ThemeSalon.Pastille("Y", _echelle * 0.9),
                _ordre,
            },
        };

        _onglets = new StackPanel { Orientation = Orientation.Horizontal };
        _onglets.VerticalAlignment = VerticalAlignment.Center;
        var rangee = new Grid
        {
            ColumnDefinitions = new("*,Auto"),
            Margin = new(0, 14 * _echelle, 0, 4 * _echelle),
            Children =
            {
                new ScrollViewer
                {
                    HorizontalScrollBarVisibility = ScrollBarVisibility.Hidden,
                    VerticalScrollBarVisibility = ScrollBarVisibility.Disabled,
                    Content = _onglets,
                },
            },
        };
        Grid.SetColumn(barre, 1);
        rangee.Children.Add(barre);
        var haut = new StackPanel { Children = { entete, rangee } };

        _titreJeu = ThemeSalon.Ligne("", 22 * _echelle, ThemeSalon.Texte, FontWeight.Bold);
        _metaJeu = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
        var pied = new StackPanel
        {
            Spacing = 5 * _echelle,
            VerticalAlignment = VerticalAlignment.Center,
            IsVisible = !tactile,
            Children = { _titreJeu, _metaJeu },
        };
        _zoneJeu = pied;
        _metaJeu.Spacing = 8 * _echelle;
        var indications = ThemeSalon.BarreAide(_echelle, ("A", "Jouer"), ("X", "Actualiser"), ("B", "Menu"));
        indications.IsVisible = !tactile;
        indications.Margin = new(16 * _echelle, 0, 0, 0);

        var basDePage = new Grid { ColumnDefinitions = new("*,Auto"), Margin = new(0, 10 * _echelle, 0, 0), MinHeight = tactile ? 0 : 52 * _echelle };
        basDePage.Children.Add(_zoneJeu);
        Grid.SetColumn(indications, 1);
        basDePage.Children.Add(indications);

        _vide = ThemeSalon.Etiquette("Chargement de la bibliothèque…", 17 * _echelle, ThemeSalon.TexteDoux, FontWeight.Normal);
        _vide.HorizontalAlignment = HorizontalAlignment.Center;
        _vide.TextAlignment = Avalonia.Media.TextAlignment.Center;
        _vide.Margin = new(0, 60 * _echelle, 0, 0);
        _vide.VerticalAlignment = VerticalAlignment.Top;

        _panneau.Margin = new(0, 8, 0, 16);

        _defilement = new ScrollViewer
        {
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
            // En tactile la piste est visible : c'est le seul moyen de voir qu'il y a encore des jeux plus bas.
            VerticalScrollBarVisibility = tactile ? ScrollBarVisibility.Auto : ScrollBarVisibility.Hidden,
            Content = new Panel { Children = { _panneau, _vide } },
            Margin = new(-espace, 0),
        };

        var racine = new DockPanel { Margin = ThemeSalon.Marge(forme) };
        DockPanel.SetDock(haut, Dock.Top);
        DockPanel.SetDock(basDePage, Dock.Bottom);
        racine.Children.Add(haut);
        racine.Children.Add(basDePage);
        racine.Children.Add(_defilement);
        _racine = racine;

        // Deux calques de fond ; le fondu est porté par leur opacité, qu'Avalonia sait animer.
        _calques = new Border[2];
        for (var i = 0; i < 2; i++)
        {
            _calques[i] = new Border
            {
                Opacity = 0,
                IsHitTestVisible = false,
                Transitions = new() { new DoubleTransition { Property = OpacityProperty, Duration = ThemeSalon.DureeFondu, Easing = ThemeSalon.Courbe } },
            };
            RenderOptions.SetBitmapInterpolationMode(_calques[i], Avalonia.Media.Imaging.BitmapInterpolationMode.HighQuality);
        }
        Content = new Panel
        {
            ClipToBounds = true,
            Background = ThemeSalon.Fond,
            Children =
            {
                new Border { Background = ThemeSalon.Lueur, IsHitTestVisible = false },
                new Panel { IsHitTestVisible = false, Children = { _calques[0], _calques[1] } },
                Voile(),
                racine,
            },
        };

        LargeurTuile = taille.Width + 2 * espace;
        _defilement.SizeChanged += SurTailleDefilement;
        MAJOrdre();
        MAJOnglets();
    }

    /// <summary>Pose la zone sûre de la télévision : le contenu rentre dans les marges de la forme augmentées de cette zone.</summary>
    public void DefinirZoneSure(Thickness zoneSure)
    {
        _racine.Margin = ThemeSalon.Marge(_forme, zoneSure);
    }

    /// <summary>Fait de ce jeu le focus. <see langword="false"/> s'il n'est pas là.</summary>
    public bool FocaliserId(string id)
    {
        var trouve = _grille.FocaliserId(id);
        MAJFocus();
        return trouve;
    }

    public void DefinirPoste(string nom) => _titre.Text = nom;

    /// <summary>Le jeu en cours côté hôte, si le poste le sait : son bandeau s'affiche alors avec un voyant vert.</summary>
    public void DefinirEtat(string? texte)
    {
        _etat.Text = (texte ?? "").TrimStart('●', ' ');
        _zoneEtat.IsVisible = !string.IsNullOrEmpty(texte);
    }

    public void Remplir(IReadOnlyList<JeuSalon> jeux)
    {
        _grille.Remplacer(jeux);
        Reconstruire();
        _vide.Text = "Aucun jeu trouvé sur ce poste.";
    }

    public void DefinirMessageVide(string texte) => _vide.Text = texte;

    public void PoserJaquette(uint empreinte, byte[] jpeg)
    {
        if (empreinte == 0 || jpeg.Length == 0) return;                  // pas de jaquette : rien à poser
        Bitmap image;
        try { image = new Bitmap(new MemoryStream(jpeg)); }
        catch (Exception e) when (e is ArgumentException or InvalidOperationException or IOException or NotSupportedException) { return; }
        if (_jaquettes.Remove(empreinte, out var remplacee)) remplacee.Dispose();
        if (_fondsReduits.Remove(empreinte, out var reduite))            // l'image originale ayant été retirée, son fond doit l'être aussi
        {
            if (_fondAffiche == reduite) _fondAffiche = null;
            reduite.Dispose();
        }
        _jaquettes[empreinte] = image;
        foreach (var tuile in _tuiles.Where(t => t.Jeu.EmpreinteJaquette == empreinte)) tuile.PoserJaquette(image);
        MAJFond();                                                       // et le fond, si c'est la jaquette du jeu focalisé
    }

    public bool Commande(CommandeSalon commande)
    {
        switch (commande)
        {
            case CommandeSalon.Valider when !_focusMontre:
                MontrerFocus();
                return true;
            case CommandeSalon.Valider when _grille.JeuFocalise is { } jeu:
                JeuChoisi?.Invoke(jeu);
                return true;
            case CommandeSalon.Haut or CommandeSalon.Bas or CommandeSalon.Gauche or CommandeSalon.Droite when !_focusMontre:
                MontrerFocus();                                          // premier déplacement : on montre le focus, sans bouger du jeu focalisé
                return true;
            case CommandeSalon.Haut or CommandeSalon.Bas or CommandeSalon.Gauche or CommandeSalon.Droite:
                var direction = commande switch
                {
                    CommandeSalon.Haut => DirectionNavigation.Haut,
                    CommandeSalon.Bas => DirectionNavigation.Bas,
                    CommandeSalon.Gauche => DirectionNavigation.Gauche,
                    _ => DirectionNavigation.Droite,
                };
                if (_grille.Deplacer(direction)) MAJFocus();
                return true;
            case CommandeSalon.Retour:
                RetourDemande?.Invoke();
                return true;
            case CommandeSalon.PagePrecedente or CommandeSalon.PageSuivante:
                _grille.FiltreSuivant(commande == CommandeSalon.PageSuivante ? 1 : -1);
                Reconstruire();
                return true;
            case CommandeSalon.Option:
                _grille.Tri = _grille.Tri switch
                {
                    TriBibliotheque.Recents => TriBibliotheque.Alphabetique,
                    TriBibliotheque.Alphabetique => TriBibliotheque.ParSource,
                    _ => TriBibliotheque.Recents,
                };
                MAJOrdre();
                Reconstruire();
                return true;
            case CommandeSalon.Action:
                ActualisationDemandee?.Invoke();
                return true;
        }
        return false;
    }

    private void MontrerFocus()
    {
        _focusMontre = true;
        MAJFocus();
    }

    /// <summary>Autant de colonnes que la largeur en fait tenir, au moins une.</summary>
    private void AjusterColonnes(double largeur)
    {
        var n = Math.Max(1, (int)(largeur / LargeurTuile));
        if (n == _grille.Colonnes) return;
        _grille.Colonnes = n;
        _panneau.Columns = n;
        MAJFocus();
    }

    /// <summary>Refait toutes les tuiles d'après la grille, puis le compte des jeux, les onglets et le focus.</summary>
    private void Reconstruire()
    {
        _panneau.Children.Clear();
        _tuiles.Clear();
        var espace = ThemeSalon.EspaceJaquette(_forme);
        for (var i = 0; i < _grille.Elements.Count; i++)
        {
            var jeu = _grille.Elements[i];
            var tuile = new TuileJeu(jeu, _forme) { Margin = new(espace) };
            if (_jaquettes.TryGetValue(jeu.EmpreinteJaquette, out var image)) tuile.PoserJaquette(image);
            var index = i;
            tuile.PointerPressed += (_, e) =>
            {
                var dejaFocalise = _grille.Focus == index;
                _focusMontre = _forme != FormeSalon.Tactile;
                _grille.Focaliser(index);
                MAJFocus();
                if (dejaFocalise || e.ClickCount >= 2 || _forme == FormeSalon.Tactile) JeuChoisi?.Invoke(jeu);
            };
            _tuiles.Add(tuile);
            _panneau.Children.Add(tuile);
        }
        _vide.IsVisible = _tuiles.Count == 0;
        var reels = _grille.Elements.Count(j => j.Source != default);
        _compte.Text = reels == 0 ? "" : reels > 1 ? $"{reels} jeux" : "1 jeu";
        MAJOnglets();
        MAJFocus();
    }

    private void MAJOnglets()
    {
        _onglets.Children.Clear();
        var tactile = _forme == FormeSalon.Tactile;
        if (!tactile)
        {
            var gauche = ThemeSalon.Pastille("LB", _echelle * 0.9);
            gauche.Margin = new(0, 0, 10 * _echelle, 0);
            _onglets.Children.Add(gauche);
        }
        _onglets.Children.Add(Onglet("Tous", null));
        foreach (var source in _grille.SourcesPresentes) _onglets.Children.Add(Onglet(ThemeSalon.Libelle(source), source));
        if (!tactile)
        {
            var droite = ThemeSalon.Pastille("RB", _echelle * 0.9);
            droite.Margin = new(10 * _echelle, 0, 0, 0);
            _onglets.Children.Add(droite);
        }
    }

    private Border Onglet(string libelle, SourceJeu? source)
    {
        var actif = _grille.Filtre == source;
        var pastille = new Border
        {
            CornerRadius = new(20),
            Padding = new(14 * _echelle, 5 * _echelle),
            Margin = new(2 * _echelle, 0),
            Background = actif ? ThemeSalon.Focus : Avalonia.Media.Brushes.Transparent,
            Child = ThemeSalon.Ligne(libelle, 14 * _echelle, actif ? ThemeSalon.TexteSurFocus : ThemeSalon.TexteDoux, actif ? FontWeight.Bold : FontWeight.SemiBold),
        };
        pastille.PointerPressed += (_, _) =>
        {
            _grille.Filtre = source;
            Reconstruire();
        };
        return pastille;
    }

    private void MAJOrdre() => _ordre.Text = _grille.Tri switch
    {
        TriBibliotheque.Recents => "Récents d'abord",
        TriBibliotheque.Alphabetique => "De A à Z",
        _ => "Par bibliothèque",
    };

    /// <summary>Reporte le focus sur les tuiles, amène la tuile focalisée en vue, puis met à jour le jeu focalisé et le fond.</summary>
    private void MAJFocus()
    {
        var montre = _focusMontre && _grille.Focus >= 0 && _grille.Focus < _tuiles.Count;
        for (var i = 0; i < _tuiles.Count; i++)
        {
            _tuiles[i].Focalise = montre && i == _grille.Focus;
            _tuiles[i].Estompee = montre && i != _grille.Focus;
        }
        if (_grille.Focus >= 0 && _grille.Focus < _tuiles.Count) _tuiles[_grille.Focus].BringIntoView();
        MAJJeuFocalise();
        MAJFond();
    }

    /// <summary>Nom et métadonnées du jeu focalisé, affichés sous la grille.</summary>
    private void MAJJeuFocalise()
    {
        _metaJeu.Children.Clear();
        var jeu = _grille.JeuFocalise;
        if (jeu is null) { _titreJeu.Text = ""; return; }
        _titreJeu.Text = jeu.Titre;
        if ((jeu.Drapeaux & DrapeauxJeu.EnCours) != 0)
            _metaJeu.Children.Add(ThemeSalon.Puce("En cours", ThemeSalon.Succes, Avalonia.Media.Brushes.White, _echelle, "M8 5.5L18.5 12L8 18.5Z"));
        _metaJeu.Children.Add(ThemeSalon.Puce(jeu.Source == SourceJeu.Speciale ? "Raccourci" : ThemeSalon.Libelle(jeu.Source), ThemeSalon.FondPuce, ThemeSalon.Texte, _echelle));
        var vu = jeu.DernierePartieUnix > 0 ? ThemeSalon.Depuis(DateTimeOffset.FromUnixTimeSeconds(jeu.DernierePartieUnix).UtcDateTime, DateTime.UtcNow) : null;
        if (vu is not null) _metaJeu.Children.Add(ThemeSalon.Ligne("Dernière partie " + vu, 13 * _echelle, ThemeSalon.TexteDoux, FontWeight.Normal));
        else if ((jeu.Drapeaux & DrapeauxJeu.LanceurTiers) != 0) _metaJeu.Children.Add(ThemeSalon.Ligne("S'ouvre dans son lanceur", 13 * _echelle, ThemeSalon.TexteDoux, FontWeight.Normal));
    }

    /// <summary>La jaquette réduite du jeu focalisé, étirée en fond ; à défaut, et si le focus est montré, un dégradé sombre tiré de
    /// l'identifiant du jeu. Le nouveau fond apparaît en fondu par-dessus l'ancien ; sans fond, les deux calques s'effacent.</summary>
    private void MAJFond()
    {
        var jeu = _grille.JeuFocalise;
        object? cle = null;
        Avalonia.Media.IBrush? pinceau = null;
        FondJaquetteVisible = false;
        if (jeu is not null && FondReduit(jeu.EmpreinteJaquette) is { } reduite)
        {
            cle = reduite;
            pinceau = new Avalonia.Media.ImageBrush(reduite) { Stretch = Avalonia.Media.Stretch.UniformToFill };
            FondJaquetteVisible = true;
        }
        else if (jeu is not null && _focusMontre)
        {
            cle = jeu.Id;
            pinceau = ThemeSalon.DegradeSombre(jeu.Id);
        }
        if (Equals(cle, _fondAffiche)) return;
        _fondAffiche = cle;
        var sortant = _calques[_calqueDessus];
        if (pinceau is null)                                             // plus de fond : on laisse disparaître le dernier
        {
            sortant.Opacity = 0;
            _calques[1 - _calqueDessus].Opacity = 0;
            return;
        }
        _calqueDessus = 1 - _calqueDessus;
        var entrant = _calques[_calqueDessus];
        // Le calque entrant repart de l'opacité nulle sans fondu : on lui retire ses transitions le temps de poser le nouveau fond,
        // puis on les lui rend pour qu'il apparaisse en fondu par-dessus le sortant.
        var transitions = entrant.Transitions;
        entrant.Transitions = null;
        entrant.Opacity = 0;
        entrant.Background = pinceau;
        entrant.ZIndex = 1;
        sortant.ZIndex = 0;
        entrant.Transitions = transitions;
        entrant.Opacity = 1;
    }
    /// <summary>La version réduite de la jaquette d'empreinte donnée, produite une seule fois : la refaire à chaque focus gaspillerait
    /// du temps et de la mémoire. <see langword="null"/> tant que la jaquette n'est pas arrivée.</summary>
    private Bitmap? FondReduit(uint empreinte)
    {
        if (empreinte == 0 || !_jaquettes.TryGetValue(empreinte, out var image)) return null;
        if (!_fondsReduits.TryGetValue(empreinte, out var reduite))
        {
            try { reduite = image.CreateScaledBitmap(TailleFond, Avalonia.Media.Imaging.BitmapInterpolationMode.HighQuality); }
            catch (Exception e) when (e is InvalidOperationException or NotSupportedException or ArgumentException)
            {
                reduite = image;   // à défaut, l'original, étiré par le fond
            }
            _fondsReduits[empreinte] = reduite;
        }
        return reduite;
    }

    internal static readonly PixelSize TailleFond = new(54, 81);


    /// <summary>Le voile posé sur le fond : un assombrissement uniforme, puis un dégradé vertical plus sombre en haut et surtout en bas,
    /// pour que l'en-tête et le pied restent lisibles. Il recouvre les deux calques.</summary>
    private static Panel Voile() => new()
    {
        IsHitTestVisible = false,
        Children =
        {
            new Border { Background = new Avalonia.Media.SolidColorBrush(Avalonia.Media.Color.FromArgb(107, 0x05, 0x08, 0x10)) },
            new Border
            {
                Background = new Avalonia.Media.LinearGradientBrush
                {
                    StartPoint = new Avalonia.RelativePoint(0, 0, Avalonia.RelativeUnit.Relative),
                    EndPoint = new Avalonia.RelativePoint(0, 1, Avalonia.RelativeUnit.Relative),
                    GradientStops =
                    {
                        new(Avalonia.Media.Color.FromArgb(153, 0x05, 0x08, 0x10), 0),
                        new(Avalonia.Media.Color.FromArgb(0, 0x05, 0x08, 0x10), 0.28),
                        new(Avalonia.Media.Color.FromArgb(38, 0x05, 0x08, 0x10), 0.60),
                        new(Avalonia.Media.Color.FromArgb(230, 0x05, 0x08, 0x10), 1),
                    },
                },
            },
        },
    };

    private Border Separateur() => new() { Width = 1, Height = 16 * _echelle, Background = ThemeSalon.Bordure, Margin = new(4 * _echelle, 0), VerticalAlignment = VerticalAlignment.Center };

    private void SurTailleDefilement(object? sender, SizeChangedEventArgs e) => AjusterColonnes(e.NewSize.Width);
}
