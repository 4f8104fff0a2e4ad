/*
 * Shows a local pane and a remote pane for one session, and queues file transfers between them
 * that run one at a time through the session's Fichiers service. The buttons and drag-and-drop
 * both go through TransfererAsync, which asks about name clashes, creates a Tache with its
 * on-screen row, and then calls ExecuterFileAsync to work through the pending tasks in order.
 * Progress reports update each task's row, and MAJGlobale then recomputes the overall gauge from
 * the unfinished tasks. The window also provides the panes' dialogs through a single in-window
 * overlay backed by one TaskCompletionSource. Brancher must be called after construction to attach
 * a session; closing unhooks the session events and, once the user confirms, cancels every
 * unfinished task.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using RalneRo.Controller.Client;
using RalneRo.Controller.Client.Fichiers;
using RalneRo.Protocol;

namespace RalneRo.Host.Session.Vues;

/// <summary>
/// Explorateur de fichiers à deux volets : le poste local et la machine distante
/// d'une session, avec envoi/réception (boutons ou glisser-déposer) et suivi des transferts en cours.
/// Les transferts sont confiés au service Fichiers de la session ; fermer la fenêtre
/// annule ceux qui ne sont pas terminés.
/// </summary>
public partial class TransfertFichiersWindow : Window, IDialoguesFichiers
{
    // Glyphes d'icônes.
    private const string IconePoste = "M21 2H3c-1.1 0-2 .9-2 2v12c0 1.1.9 2 2 2h7v2H8v2h8v-2h-2v-2h7c1.1 0 2-.9 2-2V4c0-1.1-.9-2-2-2zm0 14H3V4h18v12z";
    /// <summary>
    /// Direction icons for task rows: Tache picks one depending on Envoi, and LigneTache parses it
    /// with StreamGeometry.Parse.
    /// </summary>
    private const string IconeEnvoi = "M9 16h6v-6h4l-7-7-7 7h4v6zm-4 2h14v2H5v-2z";
    private const string IconeReception = "M19 9h-4V3H9v6H5l7 7 7-7zM5 18v2h14v-2H5z";

    /// <summary>
    /// Holds both queued and finished tasks in insertion order, and that order is the execution
    /// order. Finished tasks stay in the list until the user removes them.
    /// </summary>
    private readonly List<Tache> _taches = [];
    private readonly DispatcherTimer _minuterieToast;

    private ControllerSession? _session;
    /// <summary>
    /// Re-entrancy guard. While a queue loop is running, further calls to ExecuterFileAsync return
    /// at once, and the running loop picks up the tasks added in the meantime.
    /// </summary>
    private bool _execution;
    /// <summary>
    /// Set just before the second Close() call so that SurFermeture lets the window close instead
    /// of asking again.
    /// </summary>
    private bool _fermetureConfirmee;
    /// <summary>
    /// The dialog that is currently open, if any. Only one can be pending at a time.
    /// </summary>
    private TaskCompletionSource<string?>? _dialogue;

    public TransfertFichiersWindow()
    {
        InitializeComponent();
        // Hides a toast four seconds after the last Signaler call.
        _minuterieToast = new DispatcherTimer { Interval = TimeSpan.FromSeconds(4) };
        _minuterieToast.Tick += (_, _) =>
        {
            Toast.IsVisible = false;
            _minuterieToast.Stop();
        };
        BtnEnvoyer.Click += async (_, _) =>
            await TransfererAsync(VoletLocal, VoletDistant, [.. VoletLocal.Selection.Select(e => e.Chemin)]);
        BtnRecevoir.Click += async (_, _) =>
            await TransfererAsync(VoletDistant, VoletLocal, [.. VoletDistant.Selection.Select(e => e.Chemin)]);
        BtnEffacer.Click += (_, _) => EffacerTermines();
        BtnToutAnnuler.Click += (_, _) =>
        {
            // Only unfinished tasks are cancelled; finished rows stay until they are cleared.
            foreach (Tache t in _taches.Where(t => !t.Fini))
                t.Annuler();
        };
        CachesCheck.IsCheckedChanged += (_, _) =>
        {
            VoletLocal.AfficherCaches = CachesCheck.IsChecked ?? false;
            VoletDistant.AfficherCaches = CachesCheck.IsChecked ?? false;
        };
        foreach (PanneauFichiers volet in new[] { VoletLocal, VoletDistant })
        {
            // Highlights only the pane that raised Active and unhighlights the other one.
            volet.Active += v =>
            {
                VoletLocal.MarquerActif(v == VoletLocal);
                VoletDistant.MarquerActif(v == VoletDistant);
            };
            volet.SelectionChange += MAJBoutons;
            volet.DossierChange += MAJBoutons;
            // The pane that was not dropped on is passed as the source. A null sender means the
            // items came from outside this window, which sets depuisExplorateur.
            volet.Depot += async (source, chemins) =>
                await TransfererAsync(volet == VoletDistant ? VoletLocal : VoletDistant, volet, chemins, depuisExplorateur: source is null);
        }
        // The key handler only acts while the dialog overlay is shown.
        KeyDown += SurToucheDialogue;
        Closing += SurFermeture;
        // Detaches from the session events so the session no longer calls back into a closed
        // window.
        Closed += (_, _) => Debrancher();
    }

    /// <summary>Relie l'explorateur à une session, puis ouvre les deux volets.</summary>
    public void Brancher(ControllerSession session)
    {
        _session = session;
        TitreText.Text = "Transfert de fichiers — " + session.NomMachine;
        Title = "RalneRo — Fichiers (" + session.NomMachine + ")";
        // The local pane reads the local file system, and the remote pane uses the session's
        // Fichiers service. Both panes receive this window for their dialogs and toasts.
        VoletLocal.Configurer(
            "Ce poste", Environment.MachineName, IconePoste, distant: false,
            new SourceLocale(SystemeFichiersLocal.Instance), this);
        VoletDistant.Configurer(
            session.NomMachine, "Machine distante", IconePoste, distant: true, session.Fichiers, this);
        // These two subscriptions are removed again in Debrancher.
        session.FichiersDisponiblesChange += SurDisponibilite;
        session.EtatChange += SurEtatSession;
        VoletLocal.NaviguerAsync("", true, null);
        // Opens the remote pane, or shows why it is unavailable, depending on the session's
        // current state.
        AppliquerDisponibilite();
    }

    private void Debrancher()
    {
        // Does nothing when Brancher was never called.
        if (_session is null) return;
        _session.FichiersDisponiblesChange -= SurDisponibilite;
        _session.EtatChange -= SurEtatSession;
    }

    /// <summary>
    /// The update is posted to the UI thread because it touches controls.
    /// </summary>
    private void SurDisponibilite() => Dispatcher.UIThread.Post(AppliquerDisponibilite);

    private void SurEtatSession(RalneRo.Controller.Core.Session.EtatSession etat)
    {
        Dispatcher.UIThread.Post(() =>
        {
            // After the session returns to the Direct state, reloads a remote pane that was left
            // unavailable, as long as the file service is offered again.
            if (etat == RalneRo.Controller.Core.Session.EtatSession.Direct &&
                _session?.FichiersDisponibles == true && !VoletDistant.Disponible)
                VoletDistant.NaviguerAsync(VoletDistant.Chemin, memoriser: false);
        });
    }

    /// <summary>État de la partie distante : service disponible ou non.</summary>
    private void AppliquerDisponibilite()
    {
        if (_session is null) return;
        // When the service is available, reloads the remote pane's current folder with memoriser
        // set to false. Otherwise the pane shows a reason chosen by LicencePermet("fichiers").
        if (_session.FichiersDisponibles)
            VoletDistant.NaviguerAsync(VoletDistant.Chemin, memoriser: false);
        else
            VoletDistant.Indisponible(
                "Transfert de fichiers indisponible",
                _session.LicencePermet("fichiers")
                    ? $"{_session.NomMachine} n'autorise pas le transfert de fichiers (Paramètres → Sécurité), " +
                      "ou sa version est trop ancienne."
                    : "Le transfert de fichiers n'est pas compris dans votre licence RalneRo.",
                false);
        // Recomputes the arrow buttons because the availability of the remote side changed.
        MAJBoutons();
    }

    /// <summary>
    /// Activation des flèches : un transfert exige un dossier de destination ouvert
    /// (pas la liste des racines) et une sélection qui ne contient aucun lecteur.
    /// </summary>
    private void MAJBoutons()
    {
        // Both conditions are required: the pane has loaded successfully and the session still
        // reports file transfer as available.
        bool connecte = VoletDistant.Disponible && _session?.FichiersDisponibles == true;
        // For example, sending two files to an open remote folder enables Envoyer. Selecting a
        // drive, or leaving the remote pane on its list of roots, disables it.
        BtnEnvoyer.IsEnabled = connecte && !VoletDistant.EstRacines &&
            VoletLocal.Selection.Count > 0 && VoletLocal.Selection.All(e => e.Entree.Genre != GenreEntreeFichier.Lecteur);
        BtnRecevoir.IsEnabled = connecte && !VoletLocal.EstRacines &&
            VoletDistant.Selection.Count > 0 && VoletDistant.Selection.All(e => e.Entree.Genre != GenreEntreeFichier.Lecteur);
        ToolTip.SetTip(BtnEnvoyer, VoletDistant.EstRacines
            ? "Ouvrez d'abord un dossier de destination à droite"
            : $"Envoyer vers « {VoletDistant.Chemin} »");
        ToolTip.SetTip(BtnRecevoir, VoletLocal.EstRacines
            ? "Ouvrez d'abord un dossier de destination à gauche"
            : $"Recevoir dans « {VoletLocal.Chemin} »");
    }

    /// <summary>
    /// Lance un transfert depuis <paramref name="source"/> (un volet : envoi/réception)
    /// ou <paramref name="depuisExplorateur"/> (fichiers déposés depuis ce poste
    /// sans passer par un volet) vers <paramref name="destination"/>.
    ///
    /// Les noms déjà présents dans le dossier de destination sont détectés avant le
    /// lancement : l'utilisateur choisit alors de remplacer (fusion des dossiers),
    /// d'ignorer ou de garder les deux.
    /// </summary>
    private async Task TransfererAsync(
        PanneauFichiers? source, PanneauFichiers destination, IReadOnlyList<string> chemins, bool depuisExplorateur = false)
    {
        // Every transfer involves the remote side, so the remote pane must be available even when
        // the items were dropped from outside the window.
        if (_session is null || chemins.Count == 0 || destination.EstRacines || !VoletDistant.Disponible)
            return;
        // Conflit anticipé : noms déjà présents dans le dossier de destination.
        IReadOnlySet<string> presents = destination.NomsPresents;
        // Compares only the last path component of each source with the destination pane's current
        // listing. For example, sending C:\docs\rapport.txt into a folder that already lists
        // rapport.txt gives one clash.
        List<string> conflits = chemins.Select(CheminsFichiers.Nom).Where(presents.Contains).ToList();
        ConflitFichier conflit = ConflitFichier.Remplacer;
        if (conflits.Count > 0)
        {
            string sujet = conflits.Count == 1 ? $"« {conflits[0]} » existe déjà" : $"{conflits.Count} éléments existent déjà";
            // With a single clash the message names it; with several it gives only the count.
            string? choix = await DialogueAsync(
                "Éléments déjà présents",
                $"{sujet} dans « {CheminsFichiers.Nom(destination.Chemin)} » ({(destination.Distant ? _session.NomMachine : "ce poste")}). " +
                "Remplacer fusionne les dossiers et écrase les fichiers de même nom.",
                null,
                ("remplacer", "Remplacer", "bouton-primaire"), ("ignorer", "Ignorer", ""), ("deux", "Garder les deux", ""), ("", "Annuler", "bouton-fantome"));
            conflit = choix switch
            {
                "remplacer" => ConflitFichier.Remplacer,
                "ignorer" => ConflitFichier.Ignorer,
                "deux" => ConflitFichier.GarderLesDeux,
                _ => ConflitFichier.Remplacer
            };
            if (choix is not ("remplacer" or "ignorer" or "deux")) return; // Annuler
        }
        // envoi = true pour un volet de ce poste (envoi) ou un dépôt depuis
        // l'explorateur de ce poste ; false pour un téléchargement.
        bool envoi = ReferenceEquals(source, VoletLocal) || depuisExplorateur;
        // The compression checkbox is read once here, so changing it later does not affect tasks
        // that are already queued.
        Tache tache = new(envoi, chemins, destination.Chemin, conflit,
            CompressionCheck.IsChecked ?? false, destination);
        _taches.Add(tache);
        ListeTaches.Children.Add(tache.Ligne);
        // The row button cancels the task while it is running. After Finir renames the button to
        // Retirer, clicking it removes the row instead.
        tache.Ligne.BoutonAction.Click += (_, _) =>
        {
            if (tache.Fini) { _taches.Remove(tache); ListeTaches.Children.Remove(tache.Ligne); MAJGlobale(); }
            else tache.Annuler();
        };
        MAJGlobale();
        // If a queue loop is already running, this call returns at once and the running loop will
        // pick up the new task.
        await ExecuterFileAsync();
    }

    private async Task ExecuterFileAsync()
    {
        if (_execution || _session is null) return;
        _execution = true;
        try
        {
            // Looks for the first pending task again on every pass. Tasks added during an await
            // are therefore included, and tasks cancelled while waiting are already finished and
            // get skipped.
            while (_taches.FirstOrDefault(t => t.Etat == EtatTache.EnAttente) is { } tache)
            {
                tache.Demarrer();
                // Progress<T> runs its callback on the synchronization context captured here,
                // which is the UI thread, so the callback can update controls.
                var avancement = new Progress<AvancementTransfert>(a => { tache.Avancer(a); MAJGlobale(); });
                BilanTransfert bilan = tache.Envoi
                    ? await _session.Fichiers.EnvoyerAsync(tache.Sources, tache.Destination, tache.Conflit, tache.Compression, avancement, tache.Jeton)
                    : await _session.Fichiers.TelechargerAsync(tache.Sources, tache.Destination, tache.Conflit, tache.Compression, avancement, tache.Jeton);
                // Finir does nothing if the task has already finished.
                tache.Finir(bilan);
                MAJGlobale();
                // Actualise le volet destination si c'est celui affiché.
                if (CheminsFichiers.Egaux(tache.Volet.Chemin, tache.Destination))
                    await tache.Volet.ActualiserAsync();
            }
        }
        finally
        {
            // The finally block resets the guard even if a transfer call throws, so later tasks
            // can still start.
            _execution = false;
            MAJGlobale();
        }
    }

    private void EffacerTermines()
    {
        // Takes a snapshot with ToList because the loop removes items from _taches.
        foreach (Tache t in _taches.Where(t => t.Fini).ToList()) { _taches.Remove(t); ListeTaches.Children.Remove(t.Ligne); }
        MAJGlobale();
    }

    private void MAJGlobale()
    {
        // The gauge counts only unfinished tasks. Finished tasks affect only the Effacer button
        // and the idle message.
        List<Tache> actives = _taches.Where(t => !t.Fini).ToList();
        BtnToutAnnuler.IsEnabled = actives.Count > 0;
        BtnEffacer.IsEnabled = _taches.Any(t => t.Fini);
        if (actives.Count == 0)
        {
            // When nothing is left active, the gauge shows full if there are finished tasks and
            // empty if the list is empty.
            JaugeGlobale.Value = _taches.Count > 0 ? 1 : 0;
            JaugeText.Text = _taches.Count == 0
                ? "Aucun transfert. Sélectionnez des éléments puis Envoyer ou Recevoir — ou glissez-les d'un volet à l'autre."
                : "Tous les transferts sont terminés.";
            return;
        }
        // A pending task has a Total of 0 until its first progress report, so it does not add to
        // the byte totals yet.
        long total = actives.Sum(t => t.Total), faits = actives.Sum(t => t.Faits);
        // Only running tasks add to the speed, using each task's smoothed rate.
        double debit = actives.Where(t => t.Etat == EtatTache.EnCours).Sum(t => t.Debit);
        JaugeGlobale.Value = total > 0 ? Math.Clamp((double)faits / total, 0, 1) : 0;
        int attente = actives.Count(t => t.Etat == EtatTache.EnAttente);
        // For example, with 1,000,000,000 bytes in total, 400,000,000 done and a speed of
        // 5,000,000 bytes per second, 120 seconds remain, shown as "2 min 00 s".
        string restant = debit > 1 && total > faits ? $" · environ {Tache.Duree((total - faits) / debit)} restantes" : "";
        JaugeText.Text = $"{actives.Count - attente} en cours, {attente} en attente — " +
            $"{FormatTaille.Octets(faits)} sur {FormatTaille.Octets(total)}"
            + (total > 0 ? $" ({100.0 * faits / total:0} %)" : "")
            + (debit > 1 ? $" · {FormatTaille.Octets((long)debit)}/s" : "") + restant;
    }

    /// <summary>
    /// This handler is async void, so it cancels the close before awaiting the confirmation. If the
    /// user confirms, it calls Close() again, and the flag lets that second call through.
    /// </summary>
    private async void SurFermeture(object? sender, WindowClosingEventArgs e)
    {
        // Closes without asking when every task has finished, including when there are none.
        if (_fermetureConfirmee || _taches.All(t => t.Fini)) return;
        e.Cancel = true;
        if (await ConfirmerAsync("Transferts en cours", "Fermer la fenêtre annule les transferts en cours et en attente.", "Annuler et fermer", danger: true))
        {
            foreach (Tache t in _taches.Where(t => !t.Fini))
                t.Annuler();
            _fermetureConfirmee = true;
            Close();
        }
    }

    // -- Dialogues (saisies, confirmations) --

    public async Task<string?> SaisirAsync(string titre, string message, string valeur, string bouton)
    {
        string? id = await DialogueAsync(titre, message, valeur,
            ("ok", bouton, "bouton-primaire"), ("", "Annuler", "bouton-fantome"));
        // Returns the entered text only when OK was chosen, by button or Enter. Every other
        // outcome returns null.
        return id == "ok" ? DialogueSaisie.Text : null;
    }

    public async Task<bool> ConfirmerAsync(string titre, string message, string bouton, bool danger)
        => await DialogueAsync(titre, message, null,
            ("ok", bouton, danger ? "bouton-danger" : "bouton-primaire"), ("", "Annuler", "bouton-fantome")) == "ok";

    /// <summary>
    /// Restarting the timer means the newest message always stays visible for the full four
    /// seconds.
    /// </summary>
    public void Signaler(string message, bool erreur)
    {
        ToastText.Text = message;
        Toast.Classes.Set("erreur", erreur);
        Toast.Classes.Set("ok", !erreur);
        Toast.IsVisible = true;
        _minuterieToast.Stop();
        _minuterieToast.Start();
    }

    private Task<string?> DialogueAsync(string titre, string message, string? saisie, params (string Id, string Libelle, string Style)[] boutons)
    {
        // Opening a new dialog completes the previous one with null, so the earlier caller treats
        // it as a cancel.
        _dialogue?.TrySetResult(null);
        var tcs = new TaskCompletionSource<string?>();
        _dialogue = tcs;
        DialogueTitre.Text = titre;
        DialogueTexte.Text = message;
        DialogueSaisie.IsVisible = saisie is not null;
        DialogueSaisie.Text = saisie ?? "";
        DialogueBoutons.Children.Clear();
        foreach ((string id, string libelle, string style) in boutons)
        {
            var bouton = new Button { Content = libelle, MinWidth = 88 };
            if (style.Length > 0) bouton.Classes.Add(style);
            // A button with an empty id completes the dialog with null, which is the cancel
            // result.
            bouton.Click += (_, _) => Clore(id.Length == 0 ? null : id);
            DialogueBoutons.Children.Add(bouton);
        }
        Voile.IsVisible = true;
        if (saisie is not null)
        {
            DialogueSaisie.Focus();
            // For example, "rapport.final.pdf" selects "rapport.final". A name whose only dot is
            // at position 0, such as ".bashrc", is selected in full.
            int point = saisie.LastIndexOf('.');
            DialogueSaisie.SelectionStart = 0;
            DialogueSaisie.SelectionEnd = point > 0 ? point : saisie.Length;  // sélectionne le nom, pas l'extension
        }
        else
        {
            (DialogueBoutons.Children.FirstOrDefault() as Button)?.Focus();
        }
        return tcs.Task;
    }

    /// <summary>
    /// Clears _dialogue before completing the task, so that a continuation which opens another
    /// dialog right away is not then overwritten.
    /// </summary>
    private void Clore(string? id)
    {
        Voile.IsVisible = false;
        TaskCompletionSource<string?>? tcs = _dialogue;
        _dialogue = null;
        tcs?.TrySetResult(id);
    }

    /// <summary>
    /// Escape cancels any dialog. Enter confirms only when the text field is shown, so it never
    /// confirms a plain yes/no question by accident.
    /// </summary>
    private void SurToucheDialogue(object? sender, KeyEventArgs e)
    {
        if (!Voile.IsVisible) return;
        if (e.Key == Key.Escape)
        {
            e.Handled = true;
            Clore(null);
        }
        else if (e.Key == Key.Return && DialogueSaisie.IsVisible)
        {
            e.Handled = true;
            Clore("ok");
        }
    }

    /// <summary>Une ligne par transfert : libellé, barre, vitesse, annulation.</summary>
    private sealed class LigneTache : Border
    {
        /// <summary>
        /// The card uses four columns: the icon badge, a stretching centre with the label, bar and
        /// details, the right-aligned status, and the action button.
        /// </summary>
        public LigneTache(string icone, string libelle)
        {
            Classes.Add("carte");
            Padding = new Thickness(12, 8);
            var grille = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto,Auto"), ColumnSpacing = 12 };
            var pastille = new Border { Width = 28, Height = 28, CornerRadius = new CornerRadius(7), Child = new PathIcon { Data = StreamGeometry.Parse(icone), Width = 14, Height = 14 } };
            pastille.Classes.Add("pastille");
            var centre = new StackPanel { Spacing = 3, VerticalAlignment = VerticalAlignment.Center };
            centre.Children.Add(new TextBlock { Text = libelle, FontSize = 12.5, FontWeight = FontWeight.SemiBold, TextTrimming = TextTrimming.CharacterEllipsis });
            // The bar works on a 0 to 1 range, and Avancer fills it with the fraction of bytes
            // done.
            Barre = new ProgressBar { Minimum = 0, Maximum = 1, Height = 5, MinHeight = 5, CornerRadius = new CornerRadius(3) };
            centre.Children.Add(Barre);
            Detail = new TextBlock { FontSize = 11.5, TextTrimming = TextTrimming.CharacterEllipsis };
            Detail.Classes.Add("discret");
            centre.Children.Add(Detail);
            Etat = new TextBlock { FontSize = 12, VerticalAlignment = VerticalAlignment.Center, MinWidth = 150, TextAlignment = TextAlignment.Right };
            Etat.Classes.Add("doux");
            BoutonAction = new Button { Content = "Annuler", VerticalAlignment = VerticalAlignment.Center, MinWidth = 84 };
            BoutonAction.Classes.Add("compact");
            Grid.SetColumn(centre, 1);
            Grid.SetColumn(Etat, 2);
            Grid.SetColumn(BoutonAction, 3);
            grille.Children.Add(pastille);
            grille.Children.Add(centre);
            grille.Children.Add(Etat);
            grille.Children.Add(BoutonAction);
            Child = grille;
        }
        public ProgressBar Barre { get; }
        public TextBlock Detail { get; }
        public TextBlock Etat { get; }
        public Button BoutonAction { get; }
    }

    /// <summary>
    /// Termine, Annule and Erreur are the final states that Fini checks for.
    /// </summary>
    private enum EtatTache
    {
        EnAttente,
        EnCours,
        Termine,
        Annule,
        Erreur
    }

    /// <summary>Un transfert : ses paramètres, sa progression (débit lissé) et son annulation.</summary>
    private sealed class Tache
    {
        /// <summary>
        /// The last speed sample, holding the bytes done and a millisecond tick count, which
        /// Avancer uses to measure the rate since then.
        /// </summary>
        private long _derniersFaits;
        private long _dernierInstant;
        private readonly CancellationTokenSource _annulation = new();

        public Tache(bool envoi, IReadOnlyList<string> sources, string destination, ConflitFichier conflit, bool compression, PanneauFichiers volet)
        {
            Envoi = envoi;
            Sources = sources;
            Destination = destination;
            Conflit = conflit;
            Compression = compression;
            Volet = volet;
            string resume = sources.Count == 1 ? CheminsFichiers.Nom(sources[0]) : $"{sources.Count} éléments";
            Ligne = new LigneTache(envoi ? IconeEnvoi : IconeReception, resume + " → " + destination);
            Ligne.Etat.Text = "En attente";
        }
        public bool Envoi { get; }
        public IReadOnlyList<string> Sources { get; }
        public string Destination { get; }
        public ConflitFichier Conflit { get; }
        public bool Compression { get; }
        public PanneauFichiers Volet { get; }
        public LigneTache Ligne { get; }
        public EtatTache Etat { get; private set; }
        public long Total { get; private set; }
        public long Faits { get; private set; }
        public double Debit { get; private set; }
        public CancellationToken Jeton => _annulation.Token;
        public bool Fini => Etat is EtatTache.Termine or EtatTache.Annule or EtatTache.Erreur;

        public void Demarrer()
        {
            Etat = EtatTache.EnCours;
            Ligne.Etat.Text = "Préparation…";
            Ligne.Barre.IsIndeterminate = true;
            // Starts the first speed-sampling interval when the transfer begins.
            _dernierInstant = Environment.TickCount64;
        }

        public void Annuler()
        {
            // A task that has not started yet is finished at once as cancelled, so the queue skips
            // it. For a running task, the token is cancelled and the final state comes from the
            // result returned by the transfer.
            if (Etat == EtatTache.EnAttente)
                Finir(BilanTransfert.Annulation("Annulé avant de commencer."));
            _annulation.Cancel();
        }

        public void Avancer(AvancementTransfert a)
        {
            // Reports that arrive after the task has finished are ignored.
            if (Fini) return;
            Total = a.Total;
            Faits = a.Faits;
            long maintenant = Environment.TickCount64;
            double ecoule = (maintenant - _dernierInstant) / 1000.0;
            // Samples at most every 0.25 s and smooths the rate with weights 0.7 and 0.3. For
            // example, a previous rate of 10 MB/s and a new sample of 20 MB/s give 13 MB/s.
            if (ecoule >= 0.25)
            {
                double instantane = (a.Faits - _derniersFaits) / ecoule;
                Debit = Debit == 0 ? instantane : Debit * 0.7 + instantane * 0.3;
                _derniersFaits = a.Faits;
                _dernierInstant = maintenant;
            }
            Ligne.Barre.IsIndeterminate = false;
            Ligne.Barre.Value = a.Total > 0 ? Math.Clamp((double)a.Faits / a.Total, 0, 1) : 0;
            // Mentions compression only when the bytes sent are below 90 % of the bytes done. For
            // example, 400,000 sent for 1,000,000 done shows "compressé à 40 %".
            string compression = a.OctetsEmis > 0 && a.OctetsEmis < a.Faits * 0.9
                ? $" · compressé à {100.0 * a.OctetsEmis / a.Faits:0} %" : "";
            Ligne.Detail.Text = $"{a.FichiersFaits}/{a.FichiersTotal} fichier(s) · {FormatTaille.Octets(a.Faits)} sur {FormatTaille.Octets(a.Total)}"
                + compression + (a.FichierCourant is null ? "" : " · " + a.FichierCourant);
            string restant = Debit > 1 && a.Total > a.Faits ? " · " + Duree((a.Total - a.Faits) / Debit) : "";
            Ligne.Etat.Text = $"{(a.Total > 0 ? 100.0 * a.Faits / a.Total : 0):0} % · {FormatTaille.Octets((long)Debit)}/s{restant}";
        }

        public void Finir(BilanTransfert bilan)
        {
            if (Fini) return;
            Etat = bilan.Etat switch
            {
                EtatFinTransfert.Termine => EtatTache.Termine,
                EtatFinTransfert.Annule => EtatTache.Annule,
                _ => EtatTache.Erreur
            };
            // Sets the bytes done equal to the total when the task finishes.
            Faits = Total;
            Ligne.Barre.IsIndeterminate = false;
            // A cancelled or failed task keeps its bar where it stopped. Only a successful one is
            // filled to full.
            Ligne.Barre.Value = Etat == EtatTache.Termine ? 1 : Ligne.Barre.Value;
            Ligne.Etat.Text = Etat switch
            {
                EtatTache.Termine => bilan.Avertissements.Count > 0 ? $"Terminé · {bilan.Avertissements.Count} avertissement(s)" : "Terminé ✓",
                EtatTache.Annule => "Annulé",
                _ => "Échec"
            };
            Ligne.Etat.Classes.Set("ok", Etat == EtatTache.Termine && bilan.Avertissements.Count == 0);
            // && binds more tightly than ||, so the warning style covers success with warnings,
            // and every cancellation.
            Ligne.Etat.Classes.Set("avert", Etat == EtatTache.Termine && bilan.Avertissements.Count > 0 || Etat == EtatTache.Annule);
            Ligne.Etat.Classes.Set("erreur", Etat == EtatTache.Erreur);
            if (bilan.Message is not null) Ligne.Detail.Text = bilan.Message;
            if (bilan.Avertissements.Count > 0)
                ToolTip.SetTip(Ligne, string.Join(Environment.NewLine, bilan.Avertissements.Take(30)));
            Ligne.BoutonAction.Content = "Retirer";
        }

        /// <summary>Durée lisible pour un reste estimé (« 3 min 20 s », « 2 h 15 min »).</summary>
        public static string Duree(double secondes)
        {
            // Under a minute the result is at least "1 s". For example, 200 gives "3 min 20 s" and
            // 8100 gives "2 h 15 min".
            if (secondes < 60) return $"{Math.Max(1, (int)secondes)} s";
            if (secondes < 3600) return $"{(int)(secondes / 60)} min {(int)(secondes % 60):00} s";
            return $"{(int)(secondes / 3600)} h {(int)(secondes % 3600 / 60):00} min";
        }
    }
}
