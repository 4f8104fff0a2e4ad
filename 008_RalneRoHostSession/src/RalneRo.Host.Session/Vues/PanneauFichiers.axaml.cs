/*
 * Shows one folder listing in a file pane and lets the user browse it, sort it, edit it and drag
 * files between panes; it works the same way whether the files are local or remote. Configurer
 * must run first, because NaviguerAsync returns at once while no source is set. Each navigation
 * asks the source for a listing and stores every entry in _tous. Remplir then filters and sorts
 * that list into the ListBox, and MAJSelection and MAJBoutons update the summary and the button
 * states. The pointer handlers tell a click from a drag, and the drop handlers only raise Depot,
 * so the subscriber does the copy.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Avalonia.VisualTree;
using RalneRo.Controller.Client.Fichiers;
using RalneRo.Protocol;

namespace RalneRo.Host.Session.Vues;

/// <summary>
/// Un des deux volets : le client ou le contrôleur.
///
/// Le même contrôle sert des deux côtés. Toute la différence tient en une
/// source (locale ou distante) et en des dialogues : le reste de l'écran ne
/// connaît ni l'un ni l'autre. C'est ce qui permet de n'avoir écrit la
/// navigation, le tri et le glisser-déposer qu'une seule fois.
/// </summary>
public partial class PanneauFichiers : UserControl
{
    /// <summary>
    /// Icon that AfficherEtat shows when Remplir ends up with no visible entry.
    /// </summary>
    private static readonly Geometry IconeDossierVide = StreamGeometry.Parse(
        "M20 6h-8l-2-2H4a2 2 0 0 0-2 2v12a2 2 0 0 0 2 2h16a2 2 0 0 0 2-2V8a2 2 0 0 0-2-2zm0 12H4V8h16v10z");

    /// <summary>
    /// Icon that Indisponible shows with the error text.
    /// </summary>
    private static readonly Geometry IconeAlerte = StreamGeometry.Parse(
        "M1 21h22L12 2 1 21zm12-3h-2v-2h2v2zm0-4h-2v-4h2v4z");

    /// <summary>
    /// Back history. NaviguerAsync pushes onto it only when memoriser is true, the path really
    /// changed and the pane was already available. PrecedentAsync pops from it and navigates with
    /// memoriser false, so going back never pushes again.
    /// </summary>
    private readonly Stack<string> _precedents = new();

    /// <summary>
    /// Every entry of the last listing, with no filter and no sort. Remplir rebuilds the display
    /// from it, so changing the sort or the hidden-files option never queries the source again.
    /// </summary>
    private List<ElementFichierVue> _tous = new();

    /// <summary>La source de ce volet. Elle peut disparaître (perte du pont).</summary>
    private ISourceFichiers? _source;

    /// <summary>
    /// May be null; each operation that needs a prompt returns early when it is.
    /// </summary>
    private IDialoguesFichiers? _dialogues;
    /// <summary>
    /// Token of the newest NaviguerAsync. Each call cancels the previous one, so only the latest
    /// listing can reach the screen.
    /// </summary>
    private CancellationTokenSource? _chargement;
    /// <summary>
    /// Placeholder shown in the path box at the roots, where Chemin is empty.
    /// </summary>
    private string _nomRacines = "";
    private Colonne _tri = Colonne.Nom;
    private bool _ascendant = true;
    private bool _afficherCaches;
    /// <summary>
    /// Becomes true after the first successful listing and false after Indisponible. It gates the
    /// buttons, drops and back-history pushes, and it decides whether a read error replaces the
    /// view or only shows a message.
    /// </summary>
    private bool _disponible;

    /// <summary>
    /// The press that may turn into a drag. The next press, the release or the start of a drag
    /// clears it.
    /// </summary>
    private PointerPressedEventArgs? _appui;
    /// <summary>
    /// Press position relative to Liste, compared in SurMouvement against the drag threshold.
    /// </summary>
    private Point _pointAppui;
    /// <summary>
    /// Row pressed inside an existing multi-selection. If the button is released without a drag,
    /// the selection shrinks to this row.
    /// </summary>
    private ListBoxItem? _selectionDifferee;

    /// <summary>
    /// MAJTri runs before any click, so the headers show the default ascending sort by name from
    /// the start.
    /// </summary>
    public PanneauFichiers()
    {
        InitializeComponent();
        MAJTri();
        BtnReessayer.Click += SurReessayer;
        BtnPrecedent.Click += SurPrecedent;
        BtnParent.Click += SurParent;
        BtnRacines.Click += SurRacines;
        BtnActualiser.Click += SurActualiser;
        BtnNouveauDossier.Click += SurNouveauDossier;
        BtnRenommer.Click += SurRenommer;
        BtnSupprimer.Click += SurSupprimer;
        ColNom.Click += SurTriNom;
        ColTaille.Click += SurTriTaille;
        ColDate.Click += SurTriDate;
        Liste.SelectionChanged += SurSelection;
        GotFocus += SurFocus;
        CheminBox.KeyDown += SurToucheChemin;
        Liste.KeyDown += SurToucheListe;
        // En tunnel et traités compris : la ListBox consomme l'appui pour sa sélection.
        Liste.AddHandler(PointerPressedEvent, SurAppui, RoutingStrategies.Tunnel, handledEventsToo: true);
        // Move and release use normal bubbling; only the press needs the tunnel to get ahead of
        // the ListBox.
        Liste.PointerMoved += SurMouvement;
        Liste.PointerReleased += SurRelache;
        // Drops target the whole frame Cadre, which also takes the "depot" highlight class while a
        // drag is accepted.
        DragDrop.SetAllowDrop(Cadre, true);
        Cadre.AddHandler(DragDrop.DragOverEvent, SurGlisserAuDessus);
        Cadre.AddHandler(DragDrop.DragLeaveEvent, SurSortieGlisser);
        Cadre.AddHandler(DragDrop.DropEvent, SurDeposer);
    }

    /// <summary>La sélection a changé.</summary>
    public event Action? SelectionChange;

    /// <summary>Le volet a reçu le focus : c'est lui qui s'affiche devant.</summary>
    public event Action<PanneauFichiers>? Active;

    /// <summary>Les dossiers de ce volet ont changé.</summary>
    public event Action? DossierChange;

    /// <summary>Des éléments ont été glissés sur ce volet.</summary>
    public event Action<PanneauFichiers?, IReadOnlyList<string>>? Depot;

    /// <summary>Vrai pour le volet qui montre les fichiers de l'autre machine.</summary>
    public bool Distant { get; private set; }

    /// <summary>Le dossier affiché. Vide à la racine, qui liste les lecteurs.</summary>
    public string Chemin { get; private set; } = "";

    /// <summary>
    /// An empty path means the roots listing. There the list keeps the source's order, hidden
    /// entries are not filtered, and new folder, parent and drops are all refused.
    /// </summary>
    public bool EstRacines => Chemin.Length == 0;

    public bool Disponible => _disponible;

    /// <summary>
    /// Walks the displayed items and keeps those that are selected, so the result follows display
    /// order rather than click order. It is rebuilt on each read.
    /// </summary>
    public IReadOnlyList<ElementFichierVue> Selection =>
        Liste.Items.OfType<ElementFichierVue>().Where(e => Liste.SelectedItems?.Contains(e) == true).ToList();

    /// <summary>
    /// Built from _tous, so hidden entries count too; the comparison ignores case.
    /// </summary>
    public IReadOnlySet<string> NomsPresents =>
        _tous.Select(e => e.Nom).ToHashSet(StringComparer.OrdinalIgnoreCase);

    public bool AfficherCaches
    {
        get => _afficherCaches;
        // Refills while keeping the selection by name; entries hidden by the change lose their
        // selection.
        set { _afficherCaches = value; Remplir(Selection.Select(e => e.Nom).ToHashSet(StringComparer.OrdinalIgnoreCase)); }
    }

    /// <param name="distant">
    /// Vrai pour le volet du contrôleur : il accepte le dépôt depuis Explorer.
    /// Faux pour celui du client, qui est l'hôte — c'est lui qui reçoit, et il
    /// le fait lui-même, sur la machine même où il tourne.
    /// </param>
    public void Configurer(string titre, string sousTitre, string icone, bool distant,
                           ISourceFichiers source, IDialoguesFichiers dialogues)
    {
        TitreText.Text = titre;
        SousTitreText.Text = sousTitre;
        IconeVolet.Data = StreamGeometry.Parse(icone);
        Distant = distant;
        _source = source;
        _dialogues = dialogues;
        // Placeholder text for the roots listing, named after the pane title for the remote side.
        _nomRacines = distant ? $"{titre} — lecteurs et dossiers" : "Ce PC — lecteurs et dossiers";
        CheminBox.PlaceholderText = _nomRacines;
        if (distant)
        {
            // Marks only the remote pane's badge with the "succes" class.
            PastilleVolet.Classes.Add("succes");
        }
    }

    /// <summary>
    /// Le volet montré en grand est celui qui a le focus : c'est lui que
    /// copier, coller et supprimer désignent.
    /// </summary>
    public void MarquerActif(bool actif)
    {
        // Adds or removes the "actif" class depending on the flag.
        Cadre.Classes.Set("actif", actif);
    }

    /// <summary>
    /// Cancels any load, empties both _tous and the ListBox, and shows the alert panel. Chemin and
    /// the back history are kept, so Retry re-reads the same path.
    /// </summary>
    public void Indisponible(string titre, string texte, bool reessayer)
    {
        _disponible = false;
        _chargement?.Cancel();
        _tous = new List<ElementFichierVue>();
        Liste.ItemsSource = null;
        Chargement.IsVisible = false;
        AfficherEtat(IconeAlerte, titre, texte, reessayer);
        ResumeText.Text = "";
        MAJBoutons();
    }

    public async Task NaviguerAsync(string chemin, bool memoriser = true,
                                    IReadOnlySet<string>? aSelectionner = null)
    {
        if (_source is null)
        {
            return;
        }
        // Cancels the previous load and installs a new token. A slower earlier reply then sees its
        // token cancelled and drops its result.
        _chargement?.Cancel();
        var cts = new CancellationTokenSource();
        _chargement = cts;
        // Captured before the await, because Chemin is the reference both for the error fallback
        // and for the back-history push.
        var precedent = Chemin;
        Chargement.IsVisible = true;

        try
        {
            ListeDossier liste;
            try
            {
                liste = await _source.ListerAsync(chemin.Trim(), cts.Token);
                // The reply came back, but a newer navigation has started since; returning keeps
                // this stale listing off the screen.
                if (cts.IsCancellationRequested)
                {
                    return;
                }
            }
            catch (OperationCanceledException)
            {
                return;
            }
            catch (IOException exception)
            {
                // Un dossier qu'on ne peut pas lire ne doit pas effacer celui
                // qu'on lit : on revient là où l'on était. Seul l'échec de la
                // toute première lecture — la racine — rend la vue inutilisable.
                if (!_disponible || (_tous.Count == 0 && EstRacines
                    && precedent.Length == 0 && chemin.Length == 0))
                {
                    Indisponible("Impossible d'afficher ce dossier", exception.Message, reessayer: true);
                }
                else
                {
                    // Puts back the path that is really shown, in case the box holds the path that
                    // just failed.
                    CheminBox.Text = Chemin;
                    _dialogues?.Signaler(exception.Message);
                }
                return;
            }

            // For example, moving from folder A to folder B pushes A. Refreshing A is equal by
            // CheminsFichiers.Egaux and pushes nothing. The first listing after unavailability
            // pushes nothing either.
            if (memoriser && !CheminsFichiers.Egaux(precedent, liste.Chemin) && _disponible)
            {
                _precedents.Push(precedent);
            }
            _disponible = true;
            // Takes the path returned by the source rather than the typed text.
            Chemin = liste.Chemin;
            CheminBox.Text = liste.Chemin;
            // At the roots an entry's path is its own name; elsewhere it is the folder path joined
            // with the name.
            _tous = liste.Entrees.Select(e => new ElementFichierVue(e,
                    string.IsNullOrEmpty(liste.Chemin) ? e.Nom : CheminsFichiers.Joindre(liste.Chemin, e.Nom)))
                .ToList();
            Remplir(aSelectionner);
            // Reported as a plain notice rather than an alert, with the limit
            // OperationsFichiers.MaxEntreesListe.
            if (liste.Tronquee)
            {
                _dialogues?.Signaler(
                    $"Dossier très volumineux : seuls les {OperationsFichiers.MaxEntreesListe:N0} premiers éléments sont affichés.",
                    alerte: false);
            }
            DossierChange?.Invoke();
        }
        finally
        {
            // Only the call that still owns _chargement hides the spinner; a cancelled older call
            // must not hide the spinner of the load still running.
            if (_chargement == cts)
            {
                Chargement.IsVisible = false;
            }
            // Runs on every exit, including cancellation and errors, so the buttons follow
            // _disponible and the back history.
            MAJBoutons();
        }
    }

    /// <summary>
    /// Re-reads the same folder without touching the history and selects the same names again where
    /// they still exist.
    /// </summary>
    public Task ActualiserAsync() =>
        NaviguerAsync(Chemin, memoriser: false,
            aSelectionner: Selection.Select(e => e.Nom).ToHashSet(StringComparer.OrdinalIgnoreCase));

    private async Task PrecedentAsync()
    {
        if (_precedents.Count > 0)
        {
            await NaviguerAsync(_precedents.Pop(), memoriser: false);
        }
    }

    private async Task ParentAsync()
    {
        if (!EstRacines)
        {
            // Remembers the name of the folder being left, so the parent listing selects it and
            // scrolls to it.
            var ancien = CheminsFichiers.Nom(Chemin);
            await NaviguerAsync(CheminsFichiers.Parent(Chemin), memoriser: true,
                aSelectionner: new HashSet<string>(StringComparer.OrdinalIgnoreCase) { ancien });
        }
    }

    private async Task OuvrirAsync(ElementFichierVue element)
    {
        if (element.EstConteneur)
        {
            // Files are ignored; only containers open.
            await NaviguerAsync(element.Chemin);
        }
    }

    /// <summary>
    /// On remplit directement les éléments plutôt que de passer par l'arbre
    /// visuel : avec des milliers de fichiers, l'un est incomparablement plus
    /// rapide que l'autre.
    /// </summary>
    private void Remplir(IReadOnlySet<string>? aSelectionner)
    {
        // Display pipeline: filter hidden and system entries, sort, assign, reselect, then show
        // the empty state or the summary.
        IEnumerable<ElementFichierVue> visibles = _tous;
        // Les lecteurs, eux, sont toujours affichés : les masquer serait masquer ce PC lui-même.
        if (!_afficherCaches && !EstRacines)
        {
            visibles = visibles.Where(e => (e.Entree.Drapeaux
                & (DrapeauxEntreeFichier.Cache | DrapeauxEntreeFichier.Systeme)) == 0);
        }
        // The roots keep the order the source gave; every other folder goes through Ordonner.
        var affiches = EstRacines ? visibles.ToList() : Ordonner(visibles).ToList();
        // A new ItemsSource drops the previous selection, so the wanted names are reselected just
        // after.
        Liste.ItemsSource = affiches;

        if (aSelectionner is { Count: > 0 })
        {
            foreach (var element in affiches.Where(e => aSelectionner.Contains(e.Nom)))
            {
                Liste.SelectedItems?.Add(element);
            }
            // Scrolls to the first selected item in display order, such as the folder just left or
            // the one just created.
            if (Liste.SelectedItems is { Count: > 0 } selection && selection[0] is { } premier)
            {
                Liste.ScrollIntoView(premier);
            }
        }

        // For example, 3 entries that are all hidden while the filter is on give 0 shown and 3
        // masked, so the message points to the hidden-files option.
        var masques = _tous.Count - affiches.Count;
        if (affiches.Count == 0)
        {
            AfficherEtat(IconeDossierVide, "Dossier vide",
                masques > 0 ? $"{masques} élément(s) caché(s) : cochez « Éléments cachés » pour les voir."
                            : "Déposez-y des fichiers depuis l'autre volet.", reessayer: false);
        }
        else
        {
            EtatPanneau.IsVisible = false;
        }
        // Updates the summary and buttons and raises SelectionChange for the new list.
        MAJSelection();
    }

    /// <summary>
    /// Sort keys in order: containers before files, then the chosen column in the chosen direction,
    /// then name as a tie-breaker unless the column already is name. By size descending, folders
    /// come first, then files from largest to smallest, and files of equal size are in ascending
    /// name order.
    /// </summary>
    private IEnumerable<ElementFichierVue> Ordonner(IEnumerable<ElementFichierVue> elements)
    {
        // Les dossiers d'abord, toujours : c'est l'ordre de n'importe quel explorateur.
        var ordonnes = elements.OrderBy(e => e.EstConteneur ? 0 : 1);
        ordonnes = (_tri, _ascendant) switch
        {
            (Colonne.Taille, true) => ordonnes.ThenBy(e => e.Entree.Taille),
            (Colonne.Taille, false) => ordonnes.ThenByDescending(e => e.Entree.Taille),
            (Colonne.Date, true) => ordonnes.ThenBy(e => e.Entree.ModifieMs),
            (Colonne.Date, false) => ordonnes.ThenByDescending(e => e.Entree.ModifieMs),
            (_, true) => ordonnes.ThenBy(e => e.NomAffiche, ComparateurNaturel.Instance),
            _ => ordonnes.ThenByDescending(e => e.NomAffiche, ComparateurNaturel.Instance),
        };
        return _tri == Colonne.Nom
            ? ordonnes
            : ordonnes.ThenBy(e => e.NomAffiche, ComparateurNaturel.Instance);
    }

    private void Trier(Colonne colonne)
    {
        // Clicking the same column flips the direction; a different column starts ascending.
        // Clicking Nom twice gives ascending, then descending; clicking Taille next gives
        // ascending size.
        _ascendant = _tri == colonne ? !_ascendant : true;
        _tri = colonne;
        MAJTri();
        Remplir(Selection.Select(e => e.Nom).ToHashSet(StringComparer.OrdinalIgnoreCase));
    }

    private void MAJTri()
    {
        // The arrow goes only on the active column's header.
        var fleche = _ascendant ? "  ▲" : "  ▼";
        ColNom.Content = "Nom" + (_tri == Colonne.Nom ? fleche : "");
        ColTaille.Content = "Taille" + (_tri == Colonne.Taille ? fleche : "");
        ColDate.Content = "Modifié le" + (_tri == Colonne.Date ? fleche : "");
    }

    /// <summary>
    /// Overlays the list with an icon and a message. Remplir hides it again as soon as there is at
    /// least one item.
    /// </summary>
    private void AfficherEtat(Geometry icone, string titre, string texte, bool reessayer)
    {
        EtatIcone.Data = icone;
        EtatTitre.Text = titre;
        EtatTexte.Text = texte;
        BtnReessayer.IsVisible = reessayer;
        EtatPanneau.IsVisible = true;
    }

    /// <summary>
    /// Builds the summary line. With 3 of 10 selected, 2 files and 1 folder, it reads "3
    /// sélectionné(s) sur 10 — 2 fichier(s) (size) et 1 dossier(s)". The size adds up only the
    /// selected files.
    /// </summary>
    private void MAJSelection()
    {
        var selection = Selection;
        // Counts displayed items only, so entries hidden by the filter are not in the total.
        var total = Liste.ItemCount;
        if (!_disponible)
        {
            ResumeText.Text = "";
        }
        else if (selection.Count == 0)
        {
            ResumeText.Text = EstRacines ? $"{total} emplacement(s)" : $"{total} élément(s)";
        }
        else
        {
            var fichiers = selection.Count(e => !e.EstConteneur);
            var dossiers = selection.Count - fichiers;
            var taille = selection.Where(e => !e.EstConteneur).Sum(e => (long)e.Entree.Taille);
            var detail = dossiers == 0 ? $"{fichiers} fichier(s) · {FormatTaille.Octets(taille)}"
                : fichiers == 0 ? $"{dossiers} dossier(s)"
                : $"{fichiers} fichier(s) ({FormatTaille.Octets(taille)}) et {dossiers} dossier(s)";
            ResumeText.Text = $"{selection.Count} sélectionné(s) sur {total} — {detail}";
        }
        MAJBoutons();
        SelectionChange?.Invoke();
    }

    /// <summary>
    /// Roots and Refresh need only a source, so they stay usable while the pane is unavailable and
    /// can recover it. All other controls also need _disponible, and rename and delete refuse any
    /// element marked EstRacine.
    /// </summary>
    private void MAJBoutons()
    {
        var selection = Selection;
        var disponible = _disponible && _source is not null;
        BtnNouveauDossier.IsEnabled = disponible && !EstRacines;
        BtnRenommer.IsEnabled = disponible && selection.Count == 1 && !selection[0].EstRacine;
        BtnSupprimer.IsEnabled = disponible && selection.Count > 0 && selection.All(e => !e.EstRacine);
        // Enabled et non IsVisible : le bouton reste en place, la mise en page
        // du volet ne bouge pas quand on passe par la racine.
        BtnPrecedent.IsEnabled = disponible && _precedents.Count > 0;
        BtnParent.IsEnabled = disponible && !EstRacines;
        BtnRacines.IsEnabled = _source is not null;
        BtnActualiser.IsEnabled = _source is not null;
        CheminBox.IsEnabled = disponible;
    }

    /// <summary>
    /// Asks for a name, creates the folder under Chemin with the trimmed name, then relists and
    /// selects the name the source actually returned.
    /// </summary>
    private async Task NouveauDossierAsync()
    {
        if (_source is null || _dialogues is null || EstRacines)
        {
            return;
        }
        var nom = await _dialogues.SaisirAsync("Nouveau dossier", $"Dans « {Chemin} »", "Nouveau dossier", "Créer");
        if (string.IsNullOrWhiteSpace(nom))
        {
            return;
        }
        try
        {
            var cree = await _source.CreerDossierAsync(CheminsFichiers.Joindre(Chemin, nom.Trim()));
            await NaviguerAsync(Chemin, memoriser: false,
                aSelectionner: new HashSet<string>(StringComparer.OrdinalIgnoreCase) { CheminsFichiers.Nom(cree) });
        }
        catch (IOException exception)
        {
            // On failure only the message is shown; the listing is not re-read.
            _dialogues.Signaler(exception.Message);
        }
    }

    private async Task RenommerAsync()
    {
        var selection = Selection;
        if (_source is null || _dialogues is null || selection.Count != 1 || selection[0].EstRacine)
        {
            return;
        }
        var element = selection[0];
        var nom = await _dialogues.SaisirAsync("Renommer", $"Nouveau nom de « {element.Nom} »",
            element.Nom, "Renommer");
        // A blank name, or the same name after trimming, ends here without calling the source.
        if (string.IsNullOrWhiteSpace(nom) || nom.Trim() == element.Nom)
        {
            return;
        }
        try
        {
            var nouveau = await _source.RenommerAsync(element.Chemin, nom.Trim());
            await NaviguerAsync(Chemin, memoriser: false,
                aSelectionner: new HashSet<string>(StringComparer.OrdinalIgnoreCase) { CheminsFichiers.Nom(nouveau) });
        }
        catch (IOException exception)
        {
            _dialogues.Signaler(exception.Message);
        }
    }

    private async Task SupprimerAsync()
    {
        var selection = Selection;
        if (_source is null || _dialogues is null || selection.Count == 0
            || selection.Any(e => e.EstRacine))
        {
            return;
        }
        // The prompt names the element when there is one, and otherwise gives the count.
        var cible = selection.Count == 1 ? $"« {selection[0].Nom} »" : $"ces {selection.Count} éléments";
        // On the remote pane the prompt also names the other machine, using the pane title.
        var ou = Distant ? $" sur {TitreText.Text}" : "";
        if (!await _dialogues.ConfirmerAsync("Supprimer définitivement ?",
            $"Supprimer {cible}{ou} ? Les dossiers sont supprimés avec tout leur contenu. Rien ne passe par la corbeille : c'est irréversible.",
            "Supprimer", danger: true))
        {
            return;
        }
        try
        {
            // All selected paths go to the source in a single call.
            await _source.SupprimerAsync(selection.Select(e => e.Chemin).ToList());
        }
        catch (IOException exception)
        {
            _dialogues.Signaler(exception.Message);
        }
        // Re-reads after success and after an IOException alike.
        await ActualiserAsync();
    }

    /// <summary>
    /// These handlers only bridge the Click events to the Task methods above.
    /// </summary>
    private async void SurReessayer(object? sender, RoutedEventArgs e)
    {
        await ActualiserAsync();
    }

    private async void SurPrecedent(object? sender, RoutedEventArgs e)
    {
        await PrecedentAsync();
    }

    private async void SurParent(object? sender, RoutedEventArgs e)
    {
        await ParentAsync();
    }

    /// <summary>
    /// Navigates with memoriser on, so Back returns to the folder left.
    /// </summary>
    private async void SurRacines(object? sender, RoutedEventArgs e)
    {
        await NaviguerAsync("");
    }

    private async void SurActualiser(object? sender, RoutedEventArgs e)
    {
        await ActualiserAsync();
    }

    private async void SurNouveauDossier(object? sender, RoutedEventArgs e)
    {
        await NouveauDossierAsync();
    }

    private async void SurRenommer(object? sender, RoutedEventArgs e)
    {
        await RenommerAsync();
    }

    private async void SurSupprimer(object? sender, RoutedEventArgs e)
    {
        await SupprimerAsync();
    }

    private void SurTriNom(object? sender, RoutedEventArgs e)
    {
        Trier(Colonne.Nom);
    }

    private void SurTriTaille(object? sender, RoutedEventArgs e)
    {
        Trier(Colonne.Taille);
    }

    private void SurTriDate(object? sender, RoutedEventArgs e)
    {
        Trier(Colonne.Date);
    }

    private void SurSelection(object? sender, SelectionChangedEventArgs e)
    {
        MAJSelection();
    }

    /// <summary>
    /// Raises Active with this pane whenever focus reaches the control.
    /// </summary>
    private void SurFocus(object? sender, FocusChangedEventArgs e)
    {
        Active?.Invoke(this);
    }

    private void SurSortieGlisser(object? sender, DragEventArgs e)
    {
        Cadre.Classes.Set("depot", false);
    }

    /// <summary>
    /// Enter navigates to the typed path and returns focus to the list; Escape restores the shown
    /// path.
    /// </summary>
    private async void SurToucheChemin(object? sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter)
        {
            e.Handled = true;
            await NaviguerAsync(CheminBox.Text ?? "");
            Liste.Focus();
        }
        else if (e.Key == Key.Escape)
        {
            e.Handled = true;
            CheminBox.Text = Chemin;
            Liste.Focus();
        }
    }

    /// <summary>
    /// Shortcuts: Enter opens, Backspace goes to the parent, Alt+Left goes back, F5 refreshes, F2
    /// renames, Delete deletes, and Ctrl+Shift+N creates a folder.
    /// </summary>
    private async void SurToucheListe(object? sender, KeyEventArgs e)
    {
        var ctrl = e.KeyModifiers.HasFlag(KeyModifiers.Control);
        switch (e.Key)
        {
            // If the selection is not a single container, Enter matches no case and stays
            // unhandled.
            case Key.Enter when Selection is { Count: 1 } s && s[0] is { } ouverture
                                && ouverture.EstConteneur:
                e.Handled = true;
                await OuvrirAsync(ouverture);
                break;
            case Key.Back:
                e.Handled = true;
                await ParentAsync();
                break;
            case Key.Left when e.KeyModifiers == KeyModifiers.Alt:
                e.Handled = true;
                await PrecedentAsync();
                break;
            case Key.F5:
                e.Handled = true;
                await ActualiserAsync();
                break;
            case Key.F2:
                e.Handled = true;
                await RenommerAsync();
                break;
            case Key.Delete:
                e.Handled = true;
                await SupprimerAsync();
                break;
            // HasFlag also accepts extra modifiers held along with Ctrl and Shift.
            case Key.N when ctrl && e.KeyModifiers.HasFlag(KeyModifiers.Shift):
                e.Handled = true;
                await NouveauDossierAsync();
                break;
        }
    }

    /// <summary>
    /// Walks up from the hit visual to its row; a press outside any row gives null.
    /// </summary>
    private static ListBoxItem? LigneSous(object? source) =>
        source is Visual visual ? visual.FindAncestorOfType<ListBoxItem>(includeSelf: true) : null;

    /// <summary>
    /// Each press first clears the state of the last one. A double click on a row opens it.
    /// Otherwise the press is kept as a possible drag start.
    /// </summary>
    private async void SurAppui(object? sender, PointerPressedEventArgs e)
    {
        _appui = null;
        _selectionDifferee = null;
        var point = e.GetCurrentPoint(Liste);
        if (!point.Properties.IsLeftButtonPressed
            || LigneSous(e.Source) is not { } ligne)
        {
            return;
        }
        if (e.ClickCount == 2 && ligne.DataContext is ElementFichierVue element)
        {
            e.Handled = true;
            await OuvrirAsync(element);
            return;
        }

        _appui = e;
        _pointAppui = e.GetPosition(Liste);
        if (ligne.IsSelected && e.KeyModifiers == KeyModifiers.None
            && Liste.SelectedItems is { Count: > 1 })
        {
            // Cliquer sur un élément déjà sélectionné ne doit pas réduire la
            // sélection : on attend de voir si c'est un clic ou un glisser-déposer.
            _selectionDifferee = ligne;
            // Marking it handled keeps the ListBox from shrinking the selection to this row. The
            // list is then focused by hand, since the handled press will not focus it.
            e.Handled = true;
            Liste.Focus();
        }
    }

    private async void SurMouvement(object? sender, PointerEventArgs e)
    {
        if (_appui is null || !e.GetCurrentPoint(Liste).Properties.IsLeftButtonPressed)
        {
            return;
        }
        var position = e.GetPosition(Liste);
        // The drag starts once the pointer moves 6 units on either axis; a move of 5 right and 5
        // down is still a click.
        if (Math.Abs(position.X - _pointAppui.X) < 6 && Math.Abs(position.Y - _pointAppui.Y) < 6)
        {
            return;
        }
        // Captured before clearing; DoDragDropAsync needs the press that started the gesture.
        // Clearing it allows only one drag per press.
        var appui = _appui;
        _appui = null;
        _selectionDifferee = null;
        var selection = Selection;
        // The drag is dropped when nothing is selected or any selected entry is a drive.
        if (selection.Count == 0 || selection.Any(s => s.Entree.Genre == GenreEntreeFichier.Lecteur))
        {
            return;
        }
        // Un lecteur ne se copie pas : il n'a pas de taille et ne « contient » rien.

        var donnees = new DataTransfer();
        // The payload carries this pane as its source, so a target can refuse the pane's own files
        // and pass the source to Depot.
        donnees.Add(DataTransferItem.Create(GlisserFichiers.Format, new GlisserFichiers(this, selection)));
        await DragDrop.DoDragDropAsync(appui, donnees, DragDropEffects.Copy);
    }

    private void SurRelache(object? sender, PointerReleasedEventArgs e)
    {
        _appui = null;
        // Released without a drag: the deferred click now takes effect and leaves only the pressed
        // row selected.
        if (_selectionDifferee is { DataContext: ElementFichierVue fichier })
        {
            Liste.SelectedItems?.Clear();
            Liste.SelectedItems?.Add(fichier);
        }
        _selectionDifferee = null;
    }

    private void SurGlisserAuDessus(object? sender, DragEventArgs e)
    {
        // Dans un lecteur ou dans la racine il n'y a pas de dossier d'accueil :
        // on ne pose pas là. Le refus est visible à l'écran (pas de surlignage).
        var autorise = _disponible && !EstRacines && Depot is not null
            && (e.DataTransfer.TryGetValue(GlisserFichiers.Format) is { Source: var source }
                    ? source != this
                    : Distant && e.DataTransfer.Contains(DataFormat.File));
        e.DragEffects = autorise ? DragDropEffects.Copy : DragDropEffects.None;
        Cadre.Classes.Set("depot", autorise);
        e.Handled = true;
    }

    /// <summary>
    /// Applies the same rules as SurGlisserAuDessus. A drag from the other pane raises Depot with
    /// that pane and the paths, and a drop of the pane's own items does nothing.
    /// </summary>
    private void SurDeposer(object? sender, DragEventArgs e)
    {
        Cadre.Classes.Set("depot", false);
        e.Handled = true;
        if (!_disponible || EstRacines)
        {
            return;
        }
        // Depuis l'autre volet, ou depuis le Finder / l'Explorateur pour le
        // volet distant (il est le seul dont l'hôte soit « un autre » ici).
        if (e.DataTransfer.TryGetValue(GlisserFichiers.Format) is { } glisse)
        {
            if (glisse.Source != this)
            {
                Depot?.Invoke(glisse.Source, glisse.Elements.Select(x => x.Chemin).ToList());
            }
            return;
        }
        if (Distant && e.DataTransfer.TryGetFiles() is { Length: > 0 } fichiers)
        {
            // Files with no local path are skipped; the source is null because the files come from
            // outside the application.
            var chemins = fichiers.Select(f => f.TryGetLocalPath()).OfType<string>().ToList();
            if (chemins.Count > 0)
            {
                Depot?.Invoke(null, chemins);
            }
        }
    }

    /// <summary>
    /// Sort column chosen in the headers.
    /// </summary>
    private enum Colonne
    {
        Nom,
        Taille,
        Date,
    }
}
