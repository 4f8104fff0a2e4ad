using System.Globalization;
using RalneRo.Protocol;

namespace RalneRo.Controller.Core.Salon;

/// <summary>
/// Fonctionnement pur de l'écran grille d'un hôte du mode Salon : la grille à plat,
/// le filtre par source, le tri, et la navigation au clavier ou à la manette
/// </summary>
/// <remarks>
/// Aucune gestion d'entrée propre : l'écran traduit ses touches, ses clics et les
/// boutons manette en actions de cet objet
/// </remarks>
public sealed class NavigationGrille
{
    /// <summary>
    /// Colonnes retenues quand aucun nombre de colonnes n'est donné à l'instanciation
    /// </summary>
    public const int ColonnesParDefaut = 6;

    /// <summary>
    /// Comparaison des titres : pliée sur la casse et sur les marques d'accentuation, avec la
    /// culture invariante
    /// </summary>
    private const CompareOptions OptionsTitre = CompareOptions.IgnoreCase | CompareOptions.IgnoreNonSpace;
    /// <summary>
    /// Invariant culture, so the title order does not depend on the machine's culture
    /// </summary>
    private static readonly CompareInfo Comparaison = CultureInfo.InvariantCulture.CompareInfo;

    /// <summary>
    /// Index de l'élément focalisé dans la grille visible, -1 si la grille est vide
    /// </summary>
    public int Focus { get; private set; } = -1;

    private int _colonnes;
    private TriBibliotheque _tri;
    private SourceJeu? _filtre;
    private IReadOnlyList<JeuSalon> _catalogue = [];
    private List<JeuSalon> _elements = [];

    /// <summary>
    /// Initialise des colonnes et un tri donnés
    /// </summary>
    public NavigationGrille(
        int colonnes = ColonnesParDefaut,
        TriBibliotheque tri = TriBibliotheque.Recents)
    {
        ArgumentOutOfRangeException.ThrowIfLessThan(colonnes, 1);
        _colonnes = colonnes;
        _tri = tri;
    }

    /// <summary>
    /// Les éléments affichés, dans l'ordre de la grille
    /// </summary>
    public IReadOnlyList<JeuSalon> Elements => _elements;

    /// <summary>
    /// Le jeu focalisé, null si la grille est vide
    /// </summary>
    public JeuSalon? JeuFocalise => Focus >= 0 ? _elements[Focus] : null;

    /// <summary>
    /// Rangée de la focalisation, -1 si la grille est vide
    /// </summary>
    public int RangeeFocus => Focus >= 0 ? Focus / _colonnes : -1;

    /// <summary>
    /// Colonne de la focalisation, -1 si la grille est vide
    /// </summary>
    public int ColonneFocus => Focus >= 0 ? Focus % _colonnes : -1;

    /// <summary>
    /// Nombre de rangées, la dernière pouvant être incomplète
    /// </summary>
    public int Rangees => (_elements.Count + _colonnes - 1) / _colonnes;

    /// <summary>
    /// Colonnes de la grille
    /// </summary>
    public int Colonnes
    {
        get => _colonnes;
        set
        {
            ArgumentOutOfRangeException.ThrowIfLessThan(value, 1);
            // The grid is not recomposed; Focus keeps its index, so its row and column change
            _colonnes = value;
        }
    }

    /// <summary>
    /// Tri courant du catalogue
    /// </summary>
    public TriBibliotheque Tri
    {
        get => _tri;
        set
        {
            if (_tri != value)
            {
                _tri = value;
                // A sort change keeps the focused game; if it is gone, the same index is used,
                // clamped to the grid
                Recomposer(JeuFocalise?.Id, Focus);
            }
        }
    }

    /// <summary>
    /// Source retenue comme filtre, null si le catalogue est montré entier
    /// </summary>
    public SourceJeu? Filtre
    {
        get => _filtre;
        set
        {
            if (_filtre != value)
            {
                _filtre = value;
                // A filter change keeps the focused game if it is still visible, otherwise it
                // returns to the first cell
                Recomposer(JeuFocalise?.Id, repli: 0);
            }
        }
    }

    /// <summary>
    /// Sources présentes dans le catalogue, hors Speciale, dans l'ordre de l'enum
    /// </summary>
    public IReadOnlyList<SourceJeu> SourcesPresentes
        => _catalogue.Select(static j => j.Source).Where(static s => s != SourceJeu.Speciale)
            .Distinct().Order().ToList();

    /// <summary>
    /// Remplace le contenu de la grille en gardant si possible le jeu focalisé
    /// </summary>
    /// <remarks>
    /// Un filtre dont la source n'est plus présente dans le catalogue est levé
    /// </remarks>
    public void Remplacer(IReadOnlyList<JeuSalon> jeux)
    {
        ArgumentNullException.ThrowIfNull(jeux);

        var idFocus = JeuFocalise?.Id;
        var focusAvant = Focus;

        // A new list, so later changes by the caller to jeux do not reach the grid
        _catalogue = [.. jeux];

        // Without this the grid would keep a filter for a vanished source and show only Speciale
        // games
        if (_filtre is { } filtre && !_catalogue.Any(j => j.Source == filtre))
        {
            _filtre = null;
        }

        // Focus is -1 on an empty grid; Math.Max turns the fallback into 0
        Recomposer(idFocus, Math.Max(focusAvant, 0));
    }

    /// <summary>
    /// Passe au filtre suivant d'une pression de bouton d'épaule et rend le nouveau filtre
    /// </summary>
    /// <remarks>
    /// La roue suit l'ordre de <see cref="SourcesPresentes"/> et boucle entre l'absence de filtre
    /// et les sources présentes ; un sens positif avance, un sens négatif recule. Un filtre courant
    /// absent des sources présentes repart de l'absence de filtre
    /// </remarks>
    public SourceJeu? FiltreSuivant(int sens = 1)
    {
        var sources = SourcesPresentes;
        var cycle = sources.Count + 1;
        // Position 0 means no filter; position k means sources[k-1]
        var position = _filtre is { } courant && sources.Contains(courant)
            ? sources.ToList().IndexOf(courant) + 1
            : 0;

        // The double modulo keeps the result non-negative. Example: with 2 sources the cycle is 3,
        // and going back from 0 gives ((0-1)%3+3)%3 = 2, the last source. Math.Sign makes any
        // positive sens a single step
        position = ((position + Math.Sign(sens)) % cycle + cycle) % cycle;
        Filtre = position == 0 ? null : sources[position - 1];

        return _filtre;
    }

    /// <summary>
    /// Déplace la focalisation d'une case dans la direction demandée
    /// </summary>
    /// <returns>
    /// True si la focalisation a bougé ; un bord retourne False
    /// </returns>
    public bool Deplacer(DirectionNavigation direction)
    {
        if (Focus < 0)
        {
            return false;
        }

        var colonne = Focus % _colonnes;

        var dest = direction switch
        {
            DirectionNavigation.Gauche => colonne > 0 ? Focus - 1 : -1,
            DirectionNavigation.Droite => colonne < _colonnes - 1 && Focus + 1 < _elements.Count
                ? Focus + 1 : -1,
            DirectionNavigation.Haut => Focus - _colonnes,
            DirectionNavigation.Bas => DescendreVers(),
            _ => -1
        };

        if (dest < 0 || dest == Focus)
        {
            return false;
        }

        Focus = dest;
        return true;
    }

    /// <summary>
    /// Focalise l'élément d'un jeu par son identifiant s'il est dans la grille visible
    /// </summary>
    public bool FocaliserId(string id)
    {
        var index = _elements.FindIndex(j => j.Id == id);
        if (index < 0)
        {
            return false;
        }

        Focus = index;
        return true;
    }

    /// <summary>
    /// Focalise un index, ramené dans les bornes de la grille
    /// </summary>
    public void Focaliser(int index)
        => Focus = _elements.Count == 0 ? -1 : Math.Clamp(index, 0, _elements.Count - 1);

    /// <summary>
    /// Index de la case à atteindre en descendant, ou -1
    /// </summary>
    /// <remarks>
    /// La case juste en dessous si elle existe ; sinon, depuis une rangée qui n'est pas la
    /// dernière, le dernier élément de la grille ; depuis la dernière rangée, -1
    /// </remarks>
    private int DescendreVers()
    {
        var descendu = Focus + _colonnes;

        if (descendu < _elements.Count)
        {
            return descendu;
        }

        // Example with 6 columns and 10 items: from 5 the target 11 is missing and row 0 is not
        // the last, so focus goes to 9; from 8, in the last row, the result is -1
        return Focus / _colonnes + 1 >= Rangees ? -1 : _elements.Count - 1;
    }

    /// <summary>
    /// Projette le catalogue dans la grille, trié et filtré, et recale la focalisation
    /// </summary>
    /// <remarks>
    /// <para>
    /// Les jeux sans source restent en tête, dans l'ordre du catalogue et quel que soit le filtre ;
    /// les autres suivent, triés selon le tri courant
    /// </para>
    /// <para>
    /// Parmi ces derniers, le premier jeu épinglé remonte en tête
    /// </para>
    /// </remarks>
    private void Recomposer(string? idFocus, int repli)
    {
        // Speciale games pass every filter
        var filtrees = _filtre is { } filtre
            ? _catalogue.Where(j => j.Source == SourceJeu.Speciale || j.Source == filtre)
            : (IEnumerable<JeuSalon>)_catalogue;

        var consoles = new List<JeuSalon>();
        var pc = new List<JeuSalon>();

        foreach (var j in filtrees)
        {
            (j.Source == SourceJeu.Speciale ? consoles : pc).Add(j);
        }

        pc.Sort(Comparateur(_tri));

        // Only the first EnCours game in sorted order moves up; at index 0 it is already in place.
        // Speciale games are never pinned
        var placePinne = pc.FindIndex(static j => (j.Drapeaux & DrapeauxJeu.EnCours) != 0);
        if (placePinne > 0)
        {
            var pinne = pc[placePinne];
            pc.RemoveAt(placePinne);
            pc.Insert(0, pinne);
        }

        _elements = [.. consoles, .. pc];

        if (_elements.Count == 0)
        {
            Focus = -1;
            return;
        }

        if (idFocus is null || !FocaliserId(idFocus))
        {
            Focaliser(repli);
        }
    }

    /// <summary>
    /// Comparateur de la grille
    /// </summary>
    /// <remarks>
    /// Récents : jeux joués d'abord, du plus récent au plus ancien ; par source : ordre de la
    /// source ; sinon par titre. Les égalités se départagent par titre puis identifiant
    /// </remarks>
    private static Comparison<JeuSalon> Comparateur(TriBibliotheque tri) => tri switch
    {
        TriBibliotheque.Recents => (a, b) =>
        {
            // bool.CompareTo puts true after false, so comparing b to a puts played games first;
            // then newest first. Example: 0, 100, 50 gives 100, 50, 0
            var parPartie = (b.DernierePartieUnix > 0).CompareTo(a.DernierePartieUnix > 0);
            parPartie = parPartie != 0
                ? parPartie
                : b.DernierePartieUnix.CompareTo(a.DernierePartieUnix);

            return parPartie == 0 ? ParTitre(a, b) : parPartie;
        },
        TriBibliotheque.ParSource => (a, b) =>
        {
            var parSource = ((byte)a.Source).CompareTo((byte)b.Source);
            return parSource == 0 ? ParTitre(a, b) : parSource;
        },
        _ => ParTitre
    };

    private static int ParTitre(JeuSalon a, JeuSalon b)
    {
        var parTitre = Comparaison.Compare(a.Titre, b.Titre, OptionsTitre);
        // The Id tie-break makes the order total, so List.Sort, which is not stable, still gives a
        // repeatable order
        return parTitre == 0 ? string.CompareOrdinal(a.Id, b.Id) : parTitre;
    }
}
