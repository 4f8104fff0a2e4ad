using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.Styling;
using Avalonia.Markup.Xaml.Templates;
using Avalonia.Media;
using Avalonia.VisualTree;
using RalneRo.Host.Session.Vues;
using RalneRo.Controller.Client;

namespace RalneRo.Host.Session.Controle;

// Fenêtre de contrôle : hôte des ONGLETS. Chaque session logicielle y est une vue dédiée
// (SessionView) qui possède sa propre connexion (client + films) et son propre périphérique
// distant — plusieurs sessions peuvent coexister sans se marcher dessus. Les onglets se
// réordonnent par glissement ; un onglet se détache dans une nouvelle fenêtre (clic droit
// → Détacher, ou glisser directement hors du bandeau) ; et les sessions d'une autre fenêtre
// de contrôle peuvent être rattachées ici via le menu de l'onglet.
// Le plein écran masque le bandeau d'onglets (immersion).
public partial class ControlWindow : Window
{
    // Seuils du glissement d'un onglet.
    private const double SeuilGlissement = 8;
    /// <summary>
    /// Screen pixels, unlike SeuilGlissement, which is compared in DIPs.
    /// </summary>
    private const int MargeDetachement = 30;

    // Onglet en cours de glissement : onglet source, point de départ (coordonnées écran) et
    // point d'appui dans l'onglet.
    private sealed class Glissement(SessionTab entree, Avalonia.Point depart, Avalonia.Point dansOnglet)
    {
        public SessionTab Entree { get; } = entree;
        public Avalonia.Point Depart { get; } = depart;
        public Avalonia.Point DansOnglet { get; } = dansOnglet;
        public bool Actif { get; set; }
    }

    public int NombreSessions => _onglets.Count;

    /// <summary>Machines actuellement contrôlées dans cette fenêtre (une par onglet) — sert à dédupliquer l'accueil.</summary>
    public IEnumerable<string> MachinesControlees() => _onglets.Select(o => o.Vue.Session?.MachineId).OfType<string>();

    // Entrée d'onglet : l'onglet et sa vue + abonnements de titre/fermeture à relâcher au départ.
    private sealed class SessionTab(TabItem onglet, SessionView vue, TextBlock titre, string? precision)
    {
        public TabItem Onglet { get; } = onglet;
        public SessionView Vue { get; } = vue;
        public TextBlock Titre { get; } = titre;
        public string? Precision { get; } = precision;
        public string Nom { get; set; } = "";
        public Action<string>? TitreChange { get; set; }
        public Action? FermerDemande { get; set; }
    }

    private readonly List<SessionTab> _onglets = [];
    private Border? _bandeau;
    private Glissement? _glissement;

    public ControlWindow()
    {
        InitializeComponent();

        // Fermeture de la fenêtre (bouton ou app) : on coupe les sessions — la connexion
        // ne doit pas survivre à sa fenêtre.
        Closing += (_, _) => FermerTous();

        Onglets.TemplateApplied += (_, e) =>
        {
            // Le bandeau sert au dépôt des onglets glissés et porte le bouton « nouvelle session ».
            _bandeau = e.NameScope.Find<Border>("BandeauOnglets");
            var nouveau = e.NameScope.Find<Button>("BoutonNouveau");
            if (nouveau != null)
                nouveau.Click += (_, _) => ((App)Avalonia.Application.Current!).NouvelleConnexion(this);
        };

        // Le style des onglets fixe leur largeur maximale : dès qu'un onglet est ajouté / retiré
        // (glisser-déposer = retrait de l'un puis ajout de l'autre), il faut relancer la mesure,
        // sinon les largeurs gardées des onglets déplacés laissent un trou entre eux et le "+".
        Onglets.Items.CollectionChanged +=
            (_, _) => Avalonia.Threading.Dispatcher.UIThread.Post(ReajusterBandeau,
                Avalonia.Threading.DispatcherPriority.Loaded);
    }

    // Invalide la mesure des onglets et de leurs ancêtres (jusqu'à l'hôte du bandeau) pour
    // que la remesure d'arrange suive le contenu réel à chaque changement.
    private void ReajusterBandeau()
    {
        foreach (var item in Onglets.Items)
            if (item is TabItem tab) tab.InvalidateMeasure();
        Visual? visuel = Onglets.Items.Count > 0 ? Onglets.Items[0] as Visual : null;
        // Walks up from the first tab's parent and stops before the TabControl itself. With no
        // tabs, nothing beyond the tabs is invalidated.
        for (Visual? v = visuel?.GetVisualParent(); v != null && v != Onglets; v = v.GetVisualParent())
            (v as Layoutable)?.InvalidateMeasure();
    }

    /// <summary>
    /// Ouvre la session dans un nouvel onglet (sélectionné). Plusieurs sessions coexistent,
    /// chacune avec sa propre vue — ouvrir une nouvelle session n'écrase pas la précédente.
    /// </summary>
    public void OuvrirSession(ControllerSession session, string? precision = null)
    {
        ArgumentNullException.ThrowIfNull(session);

        var tab = Brancher(new SessionView(session), session.NomMachine, precision);
        Onglets.Items.Add(tab.Onglet);
        Onglets.SelectedItem = tab.Onglet;
    }

    /// <summary>
    /// Remplace la session d'un onglet par une autre en gardant sa position. Si l'ancienne
    /// session n'appartient pas à cette fenêtre, bascule sur <see cref="OuvrirSession"/>.
    /// </summary>
    public void RemplacerSession(ControllerSession? ancienne, ControllerSession nouvelle, string? precision)
    {
        ArgumentNullException.ThrowIfNull(nouvelle);

        // A null ancienne matches a tab whose view has no session.
        var entree = _onglets.Find(o => o.Vue.Session == ancienne);
        if (entree == null) { OuvrirSession(nouvelle, precision); return; }

        int index = Onglets.Items.IndexOf(entree.Onglet);
        Debrancher(entree);
        Onglets.Items.Remove(entree.Onglet);
        entree.Vue.FermerAsync(); // vue orpheline : ses films/flux partent en arrière-plan

        var tab = Brancher(new SessionView(nouvelle), nouvelle.NomMachine, precision);
        // If IndexOf returned -1, the new tab goes first.
        Onglets.Items.Insert(Math.Max(0, index), tab.Onglet);
        Onglets.SelectedItem = tab.Onglet;
    }

    /// <summary>
    /// Remplace la session d'un onglet par une nouvelle, en gardant la précision affichée
    /// de l'onglet d'origine.
    /// </summary>
    public void RelancerSession(ControllerSession? ancienne, ControllerSession nouvelle)
        => RemplacerSession(ancienne, nouvelle, _onglets.Find(o => o.Vue.Session == ancienne)?.Precision);

    /// <summary>Vrai si cette session a un onglet dans cette fenêtre.</summary>
    public bool ContientSession(ControllerSession? session) => _onglets.Exists(o => o.Vue.Session == session);

    /// <summary>La vue de l'onglet de cette session, si elle est dans cette fenêtre.</summary>
    public SessionView? VueDeSession(ControllerSession session) => _onglets.Find(o => o.Vue.Session == session)?.Vue;

    /// <summary>Coupe l'onglet attaché à cette session, s'il est dans cette fenêtre.</summary>
    public void FermerSession(ControllerSession session)
    {
        var entree = _onglets.Find(o => o.Vue.Session == session);
        if (entree != null) FermerOnglet(entree.Vue);
    }

    // ---------- onglets ----------

    // Construit l'onglet d'une session : entête (nom de la machine + fermeture, menu contextuel
    // détacher/rattacher) et contenu (la vue).
    private SessionTab Brancher(SessionView vue, string nom, string? precision)
    {
        var titre = new TextBlock { VerticalAlignment = VerticalAlignment.Center };
        var fermerOnglet = new Button
        {
            Classes = { "fermerOnglet" },
            Content = new PathIcon { Data = (Avalonia.Media.Geometry)this.FindResource("IconeFermer")!, Width = 10, Height = 10 },
            VerticalAlignment = VerticalAlignment.Center
        };
        ToolTip.SetTip(fermerOnglet, "Fermer la session");

        var tab = new TabItem
        {
            Header = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, Children = { titre, fermerOnglet } },
            Content = vue,
        };
        var entree = new SessionTab(tab, vue, titre, precision) { Nom = nom };

        // Le titre annoncé par la vue remplace le nom de la machine.
        entree.TitreChange = n => { entree.Nom = n; MAJTitre(entree); };
        entree.FermerDemande = () => FermerOnglet(vue);
        vue.TitreChange += entree.TitreChange;
        vue.FermerDemande += entree.FermerDemande;
        MAJTitre(entree);

        // Handled so the press on the cross neither selects the tab nor starts a drag.
        fermerOnglet.Click += (_, e) => { e.Handled = true; FermerOnglet(vue); };

        var menu = new ContextMenu();
        // Rebuilt each time the menu opens, so it reflects the current tab count and the other
        // windows.
        menu.Opening += (_, _) => menu.ItemsSource = ElementsMenu(entree);
        tab.ContextMenu = menu;

        // Détection du clic : le clic du milieu ferme l'onglet ; le clic gauche hors croix
        // mémorise un point de départ, pour distinguer le glissement d'un simple clic.
        tab.AddHandler(InputElement.PointerPressedEvent, (_, e) => SurAppuiOnglet(entree, e), RoutingStrategies.Tunnel, true);
        // Le survol, le lâcher et la perte de capture remontent de l'onglet (événements déjà
        // traités compris).
        tab.AddHandler(InputElement.PointerMovedEvent, (_, e) => SurDeplacementOnglet(entree, e), RoutingStrategies.Bubble, true);
        tab.AddHandler(InputElement.PointerReleasedEvent, (_, e) => SurRelachementOnglet(entree, e), RoutingStrategies.Bubble, true);
        tab.AddHandler(InputElement.PointerCaptureLostEvent, (_, _) => AnnulerGlissement(), RoutingStrategies.Bubble, true);

        _onglets.Add(entree);
        return entree;
    }

    /// <summary>
    /// A name with precision "x" shows as the formatted name, then " · x".
    /// </summary>
    private static void MAJTitre(SessionTab entree) =>
        entree.Titre.Text = entree.Precision == null
            ? MainWindow.FormaterId(entree.Nom)
            : MainWindow.FormaterId(entree.Nom) + " · " + entree.Precision;

    // Retire les abonnements à la vue et l'entrée de la liste des onglets.
    private void Debrancher(SessionTab entree)
    {
        entree.Vue.TitreChange -= entree.TitreChange;
        entree.Vue.FermerDemande -= entree.FermerDemande;
        _onglets.Remove(entree);
    }

    // Compose le menu contextuel : détacher (s'il y a au moins deux onglets), attacher à
    // chaque autre fenêtre de contrôle (titre = noms des sessions qu'elle contrôle),
    // fermer la session.
    private List<object> ElementsMenu(SessionTab entree)
    {
        var elements = new List<object>();

        if (_onglets.Count > 1)
        {
            var detacher = new MenuItem { Header = "Détacher dans une nouvelle fenêtre" };
            detacher.Click += (_, _) => Detacher(entree, null);
            elements.Add(detacher);
        }
        foreach (var cible in ((App)Avalonia.Application.Current!).FenetresControle)
        {
            // Skips this window and windows without tabs, whose titles would be empty.
            if (cible == this || cible._onglets.Count == 0) continue;
            string contenu = string.Join(", ", cible._onglets.Select(o => o.Titre.Text));
            var rattacher = new MenuItem { Header = "Rattacher à la fenêtre « " + contenu + " »" };
            // An index equal to the target's item count appends at the end.
            rattacher.Click += (_, _) => Transferer(entree, cible, cible.Onglets.Items.Count);
            elements.Add(rattacher);
        }
        if (elements.Count > 0) elements.Add(new Separator());
        var fermer = new MenuItem { Header = "Fermer la session" };
        fermer.Click += (_, _) => FermerOnglet(entree.Vue);
        elements.Add(fermer);
        return elements;
    }

    // ---------- glissement ----------

    private void SurAppuiOnglet(SessionTab entree, PointerPressedEventArgs e)
    {
        var props = e.GetCurrentPoint(entree.Onglet).Properties;

        if (props.IsMiddleButtonPressed) // Clic du milieu = fermer l'onglet.
        {
            e.Handled = true;
            FermerOnglet(entree.Vue);
            return;
        }
        if (!props.IsLeftButtonPressed || EstDansBouton(e.Source)) return;

        _glissement = new Glissement(entree, e.GetPosition(this), e.GetPosition(entree.Onglet));
    }

    private void SurDeplacementOnglet(SessionTab entree, PointerEventArgs e)
    {
        // Only the tab that received the press reacts to moves.
        if (_glissement is not { } g || g.Entree != entree) return;

        if (!g.Actif)
        {
            // Movement under 8 DIPs on both axes, relative to the press point in window
            // coordinates, is still treated as a click.
            if (Math.Abs((e.GetPosition(this) - g.Depart).X) < SeuilGlissement &&
                Math.Abs((e.GetPosition(this) - g.Depart).Y) < SeuilGlissement) return;
            g.Actif = true;
            // Capture keeps move and release events coming to this tab once the pointer leaves it
            // or the window.
            e.Pointer.Capture(entree.Onglet);
            ((InputElement)entree.Onglet).Cursor = new Cursor(StandardCursorType.DragMove);
        }

        // Fenêtre de contrôle survolée (entre autres celle d'origine) : elle se colore pour
        // montrer où l'onglet se déposera, les autres repassent à leur couleur normale.
        var cible = FenetreSous(entree.Onglet.PointToScreen(e.GetPosition(entree.Onglet)));
        foreach (var w in ((App)Avalonia.Application.Current!).FenetresControle)
            w.Onglets.Classes.Set("cible", w == cible && w != this);
    }

    private void SurRelachementOnglet(SessionTab entree, PointerReleasedEventArgs e)
    {
        // A release without an active drag just forgets the press and is not marked handled, so a
        // plain click still selects the tab.
        if (_glissement is not { Actif: true } g || g.Entree != entree) { _glissement = null; return; }

        var ecran = entree.Onglet.PointToScreen(e.GetPosition(entree.Onglet));
        TerminerGlissement();
        // The drag state is cleared before the capture is released, so the capture-lost event this
        // raises finds no active drag in AnnulerGlissement.
        e.Pointer.Capture(null);
        // Marked handled so the end of a drag does not also count as a click on the tab.
        e.Handled = true;

        // Lâché sur une fenêtre de contrôle : l'onglet s'y insère à la position du lâcher
        // (sa propre fenêtre = simple réordonnancement).
        if (FenetreSous(ecran) is { } cible)
        {
            int index = cible.IndexSous(ecran);
            if (cible == this) Deplacer(entree, index);
            else Transferer(entree, cible, index);
            return;
        }
        // Lâché hors du bandeau d'onglets pour de bon -> nouvelle fenêtre.
        if (_onglets.Count > 1 && !BandeauContient(ecran, MargeDetachement))
        {
            double echelle = RenderScaling;
            // The screen point is in physical pixels while the grab point and the 10 offset are in
            // DIPs, so both are scaled. At scaling 1.5 with a grab point of (20, 12), the window's
            // corner lands 45 px left of and 33 px above the pointer.
            var position = new PixelPoint(ecran.X - (int)(g.DansOnglet.X * echelle) - (int)(10 * echelle),
                ecran.Y - (int)(g.DansOnglet.Y * echelle) - (int)(10 * echelle));
            Detacher(entree, position);
        }
    }

    // Perte inattendue de la capture (ex : le sélecteur de fichier ou une boîte de dialogue
    // s'est ouvert en plein glissement) : on retombe à un état propre, sans rester bloqué
    // en curseur de glissement ni laisser l'onglet coincé.
    private void AnnulerGlissement()
    {
        // Only an active drag changed the cursor and highlights, so only then are they reset.
        if (_glissement is { Actif: true }) TerminerGlissement();
        _glissement = null;
    }

    private void TerminerGlissement()
    {
        if (_glissement is { } g) ((InputElement)g.Entree.Onglet).Cursor = null;
        _glissement = null;
        // Toutes les fenêtres de contrôle repassent à leur couleur normale.
        foreach (var w in ((App)Avalonia.Application.Current!).FenetresControle) w.Onglets.Classes.Set("cible", false);
    }

    // Clic sur un bouton de l'onglet (fermer) : pas de glissement.
    private static bool EstDansBouton(object? source) =>
        source is Visual v && (v is Button || v.FindAncestorOfType<Button>() != null);

    // Fenêtre de contrôle dont le bandeau d'onglets se trouve sous ce point (coordonnées
    // écran) : c'est là que l'onglet se dépose.
    private static ControlWindow? FenetreSous(PixelPoint ecran)
    {
        var fenetres = ((App)Avalonia.Application.Current!).FenetresControle;
        // When several strips contain the point, the window latest in FenetresControle wins.
        // Minimised windows are skipped.
        for (int i = fenetres.Count - 1; i >= 0; i--)
            if (fenetres[i].WindowState != WindowState.Minimized && fenetres[i].BandeauContient(ecran))
                return fenetres[i];
        return null;
    }

    // Vrai si le point (écran) est dans le bandeau d'onglets, éventuellement élargi d'une marge.
    private bool BandeauContient(PixelPoint ecran, int marge = 0)
    {
        if (_bandeau == null || !_bandeau.IsEffectivelyVisible || !IsVisible) return false;
        var o = _bandeau.PointToScreen(new Avalonia.Point(0, 0));
        var f = _bandeau.PointToScreen(new Avalonia.Point(_bandeau.Bounds.Width, _bandeau.Bounds.Height));
        // The rectangle runs from the strip's top-left to its bottom-right. It includes the left
        // and top edges, excludes the right and bottom ones, and is widened by the margin on every
        // side.
        return ecran.X >= o.X - marge && ecran.X < f.X + marge && ecran.Y >= o.Y - marge && ecran.Y < f.Y + marge;
    }

    // Index d'insertion d'un onglet déposé en ce point (coordonnées écran) : avant le premier
    // onglet dont le milieu est à droite du point, en fin sinon.
    private int IndexSous(PixelPoint ecran)
    {
        for (int i = 0; i < Onglets.Items.Count; i++)
        {
            if (Onglets.Items[i] is not TabItem tab || !tab.IsVisible) continue;
            // The result indexes into all items, including hidden tabs that were skipped. A point
            // right of every midpoint returns Count, which appends at the end.
            int x = tab.PointToScreen(new Avalonia.Point(tab.Bounds.Width / 2, 0)).X;
            if (ecran.X < x) return i;
        }
        return Onglets.Items.Count;
    }

    /// <summary>
    /// Déplace un onglet au niveau d'un index de fenêtre (position logique, l'ordre des
    /// onglets étant celui des items du TabControl) et le sélectionne.
    /// </summary>
    private void Deplacer(SessionTab entree, int index)
    {
        int ancien = Onglets.Items.IndexOf(entree.Onglet);
        // Dropping at the tab's own index or just after it leaves the order unchanged. For
        // example, with A, B, C, moving A (old 0) to index 1 would remove it and reinsert it at 0.
        if (ancien < 0 || index == ancien || index == ancien + 1) return; // un élément avant lui-même = même position

        Onglets.Items.RemoveAt(ancien);
        // Removing the tab shifts the later items left, so a target past the old slot moves back
        // by one. Moving A from 0 to index 3 in A, B, C inserts at 2 and gives B, C, A.
        Onglets.Items.Insert(index > ancien ? index - 1 : index, entree.Onglet);
        Onglets.SelectedItem = entree.Onglet;
    }

    // Détache l'onglet dans sa propre fenêtre : au point indiqué (coordonnées écran), ou
    // décalée de la fenêtre courante quand on passe par le menu.
    private void Detacher(SessionTab entree, PixelPoint? position)
    {
        var app = (App)Avalonia.Application.Current!;
        var nouvelle = app.CreerFenetreControle();
        nouvelle.Width = Bounds.Width;
        nouvelle.Height = Bounds.Height;
        nouvelle.WindowStartupLocation = WindowStartupLocation.Manual;
        nouvelle.Position = position
            ?? new PixelPoint(Position.X + (int)(40 * RenderScaling), Position.Y + (int)(40 * RenderScaling));
        // The tab is moved in before Show, so the new window never appears empty.
        Transferer(entree, nouvelle, 0);
        nouvelle.Show();
        nouvelle.Activate();
    }

    // Transfère un onglet (session incluse) vers une autre fenêtre de contrôle, à la
    // position voulue, et ferme cette fenêtre si elle se retrouve sans onglet.
    private void Transferer(SessionTab entree, ControlWindow cible, int index)
    {
        // Unsubscribing first keeps title or close requests from the moved view from reaching this
        // window. Unlike FermerOnglet, the session stays open.
        Debrancher(entree);
        Onglets.Items.Remove(entree.Onglet);
        // A control has only one parent, so the view must leave the old tab before Brancher makes
        // it the content of a new one.
        entree.Onglet.Content = null; // la vue ne doit plus être enfant d'onglet

        cible.Accueillir(entree.Vue, entree.Nom, entree.Precision, index);

        // Close raises Closing and so FermerTous, but the moved entry has already left _onglets,
        // so its session is not closed.
        if (_onglets.Count == 0) Close();
    }

    // Accueille un onglet détaché ou transféré d'une autre fenêtre de contrôle (il arrive avec
    // sa vue et sa connexion) au point de dépôt, le sélectionne et réactive la fenêtre.
    private void Accueillir(SessionView vue, string nom, string? precision, int index)
    {
        var tab = Brancher(vue, nom, precision);
        // The index may be a count from another window or from a drop point, so it is clamped to
        // this window's range.
        Onglets.Items.Insert(Math.Clamp(index, 0, Onglets.Items.Count), tab.Onglet);
        Onglets.SelectedItem = tab.Onglet;
        // A window created by Detacher is not shown yet; Detacher shows and activates it after the
        // transfer.
        if (IsVisible) Activate();
    }

    // === Plein écran immersif ===

    // WindowState d'avant le plein écran immersif, restauré hors immersif.
    private WindowState _etatAvantPleinEcran;

    // Plein écran propre à la fenêtre de contrôle : masque le bandeau d'onglets par une
    // classe du TabControl, sans débrancher ni détacher la vue. État changé seulement.
    /// <summary>Masque ou restaure les chromes selon l'immersion de la session (vidéo ou système).</summary>
    public void DefinirImmersif(bool actif)
    {
        // Repeated calls with the same value return here, so the saved state is not overwritten
        // with FullScreen.
        if (actif == Onglets.Classes.Contains("immersif")) return;
        Onglets.Classes.Set("immersif", actif);
        if (actif)
        {
            // If the window was already full screen before immersion, leaving immersion returns it
            // to Normal rather than to FullScreen.
            _etatAvantPleinEcran = WindowState == WindowState.FullScreen ? WindowState.Normal : WindowState;
            WindowState = WindowState.FullScreen;
        }
        else WindowState = _etatAvantPleinEcran;
    }

    // Ferme un onglet (dont sa session) ; ferme la fenêtre s'il ne lui reste aucun onglet.
    private void FermerOnglet(SessionView vue)
    {
        var entree = _onglets.Find(o => o.Vue == vue);
        if (entree == null) return;
        Debrancher(entree);
        Onglets.Items.Remove(entree.Onglet);
        entree.Vue.FermerAsync(); // sans attendre la fin du transport au départ

        if (_onglets.Count == 0) Close();
    }

    private void FermerTous()
    {
        // Debrancher removes from _onglets, so the loop walks a copy.
        foreach (var entree in _onglets.ToArray())
        {
            Debrancher(entree);
            entree.Vue.FermerAsync();
        }
        _onglets.Clear();
    }
}
