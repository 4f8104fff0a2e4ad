/*
 * Main window of the session host: it shows the machine ID, local addresses, one-time code,
 * unattended access, streaming status, controllers, account and update state, all read from an
 * IHoteLocal. The constructor connects the buttons to host calls and starts a one-second timer
 * that drives RafraichirStatut. On each tick that method reports the outgoing session count, and
 * on every fifth tick it reads the update state through SuiviMiseAJour. Several update fields are
 * combined by AppliquerAffichageMaj into the card and the banner. Closing hides the window when a
 * tray exists; Closed posts ArreterApplication, which marks the quit, closes settings and asks App
 * to quit.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Input.Platform;
using Avalonia.Interactivity;
using Avalonia.Media;
using RalneRo.Host.Session.Interface;
using RalneRo.Host.Session.MiseAJour;
using RalneRo.Protocol.MiseAJour;
using Avalonia.Threading;
using RalneRo.Controller.Core.Comptes;
using RalneRo.Host.Session.Controle;
using RalneRo.Host.Session.Local;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace RalneRo.Host.Session;

public partial class MainWindow : Window
{
    /// <summary>
    /// Placeholder that AfficherCode shows when no temporary code is active.
    /// </summary>
    private const string TexteAucunCode = "Aucun code actif";
    private readonly IHoteLocal _hote;
    private readonly DispatcherTimer _rafraichissement;
    /// <summary>
    /// Asked by SurClosing whether a tray icon exists; it returns false until ConfigurerTray is
    /// called, so closing the window then really closes it.
    /// </summary>
    private Func<bool> _aUnTray = () => false;
    /// <summary>
    /// Settings window currently open, or null; OuvrirParametres reuses it instead of opening a
    /// second one.
    /// </summary>
    private ParametresWindow? _parametres;
    /// <summary>
    /// Set by ArreterApplication so that a later Closing is no longer turned into a Hide.
    /// </summary>
    private bool _quitEnCours;
    /// <summary>
    /// Last outgoing session count sent to the host; -1 differs from any count, including the
    /// fallback 0, so the next tick sends again.
    /// </summary>
    private int _sortantesDeclarees = -1;
    private readonly SuiviMiseAJour _suiviMaj;
    /// <summary>
    /// Tick counter: the update state is read when its old value is a multiple of five, so on ticks
    /// 0, 5, 10 and so on.
    /// </summary>
    private int _toursMaj;
    /// <summary>
    /// Key "Etat|VersionDisponible" of the update state last shown, or null when there is none;
    /// used to detect a change of phase.
    /// </summary>
    private string? _phaseMajAffichee;
    /// <summary>
    /// Phase for which the user closed the card; the card stays hidden while _phaseMajAffichee
    /// equals this value.
    /// </summary>
    private string? _carteMajFermeePour;
    /// <summary>
    /// True after a successful install request; cleared whenever the phase changes.
    /// </summary>
    private bool _installationMajDemandee;
    private EtatMiseAJour? _etatMaj;

    /// <summary>
    /// MinValue makes the first call to AfficherAdresseLocale read the addresses at once.
    /// </summary>
    private DateTime _adressesLuesUtc = DateTime.MinValue;
    private IReadOnlyList<System.Net.IPAddress> _adresses = Array.Empty<System.Net.IPAddress>();

    /// <summary>
    /// Only loads the XAML layout; the host, handlers and timers are set up by the other
    /// constructor.
    /// </summary>
    public MainWindow() => InitializeComponent();

    public MainWindow(IHoteLocal hote) : this()
    {
        ArgumentNullException.ThrowIfNull(hote);
        _hote = hote;
        // The control panel reads the discovery flag and its own ID through these delegates, so it
        // always gets the host's current values.
        PanneauControle.DecouverteLocaleActive = () => _hote.Etat.DecouverteLocale;
        PanneauControle.IdPropre = () => _hote.Instantane.MachineId;
        VersionText.Text = $"Version {VersionApplication.Courte}";
        ToolTip.SetTip(VersionText, $"RalneRo {VersionApplication.Complete} — cliquer pour rechercher une mise à jour");
        VersionText.Cursor = new Cursor(StandardCursorType.Hand);
        VersionText.PointerPressed += async (_, e) =>
        {
            // Marking the press handled stops it from reaching parent controls.
            e.Handled = true;
            await new MiseAJourDialog(_hote).ShowDialog(this);
        };
        _suiviMaj = new SuiviMiseAJour(_hote.DossierEtat, RoleAgent.SessionSecondaire, null);
        MajButton.Click += async (_, _) => await DemanderInstallationMajAsync();
        CarteMajButton.Click += async (_, _) => await DemanderInstallationMajAsync();
        FermerCarteMajButton.Click += (_, _) =>
        {
            // La mise à jour reste proposée : la réafficher quand la phase
            // change (ou tout de suite en cliquant sur l'information du
            // bandeau, qui rouvre la carte).
            _carteMajFermeePour = _phaseMajAffichee;
            AppliquerAffichageMaj();
        };
        MajText.Cursor = new Cursor(StandardCursorType.Hand);
        // Clearing the closed marker reopens the card if the current state has one.
        MajText.PointerPressed += (_, _) =>
        {
            _carteMajFermeePour = null;
            AppliquerAffichageMaj();
        };
        // ID, addresses, title suffix and code are filled here once; only the status and access
        // parts are refreshed by the timer.
        RafraichirDepuisEtat();
        CopierIdButton.Click += async (_, _) => await CopierDansPressePapier(_hote.Instantane.MachineId);
        ConfigurerAccesButton.Click += (_, _) => OuvrirParametres(securite: true);
        GenererOtpButton.Click += SurGenererOtp;
        // With no code an empty string is passed, which CopierDansPressePapier ignores.
        CopierOtpButton.Click += async (_, _) => await CopierDansPressePapier(_hote.Instantane.MotDePasseTemporaire ?? "");
        RevoquerOtpButton.Click += async (_, _) =>
        {
            try
            {
                await _hote.RevoquerMotDePasseTemporaireAsync();
                // The display is cleared only after the host confirms the revocation.
                AfficherCode(null);
            }
            catch (Exception ex) when (ex is System.IO.IOException or UnauthorizedAccessException or InvalidOperationException or System.OperationCanceledException)
            {
                // Service injoignable : le code reste affiché.
            }
        };
        ParametresButton.Click += (_, _) => OuvrirParametres();
        var compte = GestionCompte.Courant;
        // Post runs AfficherCompte on the UI thread, whatever thread raises Change.
        Action surCompte = () => Dispatcher.UIThread.Post(AfficherCompte);
        compte.Change += surCompte;
        // Unsubscribing on close stops the shared GestionCompte.Courant from calling back into a
        // closed window.
        Closed += (_, _) => compte.Change -= surCompte;
        CompteButton.Click += async (_, _) => await OuvrirCompteAsync();
        AfficherCompte();
        // Le rôle et le niveau de l'offre évoluent côté serveur sans que
        // cette application en soit informée : on relit le compte
        // régulièrement.
        var relectureCompte = new DispatcherTimer { Interval = TimeSpan.FromMinutes(30) };
        relectureCompte.Tick += (_, _) => compte.RafraichirAsync(System.Threading.CancellationToken.None);
        relectureCompte.Start();
        Closed += (_, _) => relectureCompte.Stop();
        // The status is polled once a second; the direct call below fills it before the first
        // tick.
        _rafraichissement = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        _rafraichissement.Tick += (_, _) => RafraichirStatut();
        _rafraichissement.Start();
        RafraichirStatut();
        // Captured by the Opened handler so that only the first Opened shows the news dialog;
        // later Opened events do nothing.
        var nouveautesVerifiees = false;
        Opened += (_, _) =>
        {
            if (nouveautesVerifiees)
            {
                return;
            }
            nouveautesVerifiees = true;
            // Après l'ouverture, en arrière-plan : la fenêtre s'affiche
            // sans attendre.
            Dispatcher.UIThread.Post(async () => await NouveautesDialog.MontrerSiNouveauAsync(this), DispatcherPriority.Background);
        };
        // When the close was not cancelled by SurClosing, closing the main window ends the whole
        // application.
        Closed += (_, _) => Dispatcher.UIThread.Post(ArreterApplication);
        Closing += SurClosing;
    }

    /// <summary>
    /// With no account the button invites sign-in; otherwise it shows the name, or the email when
    /// the name is blank, and a tooltip with the email and offer.
    /// </summary>
    private void AfficherCompte()
    {
        var gestion = GestionCompte.Courant;
        var compte = gestion.Compte;
        if (compte == null)
        {
            CompteText.Text = "Se connecter";
            ToolTip.SetTip(CompteButton, "Se connecter à votre compte RalneRo ou en créer un");
            return;
        }
        CompteText.Text = string.IsNullOrWhiteSpace(compte.Nom) ? compte.Email : compte.Nom;
        ToolTip.SetTip(CompteButton, $"{compte.Email} — offre {CompteDialog.LibelleOffre(gestion.Droits.Offre)}");
    }

    /// <summary>
    /// The account display is refreshed after the dialog closes, whatever happened inside it.
    /// </summary>
    private async Task OuvrirCompteAsync()
    {
        var dialog = new CompteDialog();
        await dialog.ShowDialog(this);
        AfficherCompte();
    }

    public void ConfigurerTray(Func<bool> aUnTray)
    {
        ArgumentNullException.ThrowIfNull(aUnTray);
        _aUnTray = aUnTray;
    }

    /// <summary>
    /// A visible settings window is brought forward, switched to security if asked; otherwise a new
    /// one is created, owned by this window when it is visible, or standalone and centred when the
    /// main window is hidden.
    /// </summary>
    public void OuvrirParametres(bool securite = false)
    {
        if (_parametres is { IsVisible: true })
        {
            if (securite)
            {
                _parametres.AfficherSecurite();
            }
            _parametres.Activate();
            return;
        }

        _parametres = new ParametresWindow(_hote);
        if (securite)
        {
            _parametres.AfficherSecurite();
        }
        // Resetting on Closed lets the next call create a fresh window.
        _parametres.Closed += (_, _) => _parametres = null;
        if (IsVisible)
        {
            // Propriétaire : les Paramètres restent au-dessus et suivent la
            // fenêtre principale.
            _parametres.Show(this);
            return;
        }
        // Fenêtre principale reléguée dans le tray : les Paramètres
        // apparaissent alors indépendamment, centrés sur l'écran.
        _parametres.WindowStartupLocation = WindowStartupLocation.CenterScreen;
        _parametres.ShowInTaskbar = true;
        _parametres.Show();
    }

    private void AfficherAdresseLocale()
    {
        // Addresses are re-read at most every 30 seconds; within that delay the cached list is
        // reused.
        if (DateTime.UtcNow - _adressesLuesUtc > TimeSpan.FromSeconds(30))
        {
            _adressesLuesUtc = DateTime.UtcNow;
            _adresses = AdressesLocales.Lire();
        }
        // Seulement avec l'accès local activé, hors session secondaire.
        var visible = _hote.Etat.AccesLocal && _adresses.Count > 0 && !RoleAgent.SessionSecondaire.HasValue;
        AdresseLocaleText.IsVisible = visible;
        if (visible)
        {
            // Singular or plural label, followed by at most the first three addresses joined by
            // commas.
            AdresseLocaleText.Text = (_adresses.Count == 1 ? "Adresse sur le réseau local : " : "Adresses sur le réseau local : ")
                + string.Join(", ", System.Linq.Enumerable.Take(_adresses, 3));
        }
    }

    /// <summary>
    /// A nine-digit ASCII ID is split into groups of three, for example "123456789" becomes "123
    /// 456 789"; any other length or any non-digit leaves the ID unchanged.
    /// </summary>
    internal static string FormaterId(string id)
    {
        return id.Length == 9 && System.Linq.Enumerable.All(id, char.IsAsciiDigit)
            ? $"{id.Substring(0, 3)} {id.Substring(3, 3)} {id.Substring(6)}"
            : id;
    }

    private void RafraichirDepuisEtat()
    {
        var instantane = _hote.Instantane;
        IdText.Text = FormaterId(instantane.MachineId);
        AfficherAdresseLocale();
        AfficherAccesNonSurveille(instantane);
        AfficherCode(instantane.MotDePasseTemporaire);
        // The Contains check keeps the session suffix from being appended twice.
        if (RoleAgent.SessionSecondaire is { } infoSecondaire && !Title!.Contains("Bureau à distance"))
        {
            Title = $"{Title} — Bureau à distance (session {infoSecondaire})";
        }
    }

    private void RafraichirStatut()
    {
        var instantane = _hote.Instantane;
        var etat = instantane.EtatStreaming;
        // An unavailable host's message takes priority over the streaming status.
        StatutText.Text = TexteIndisponibilite(_hote) ?? App.StatutTexte(etat);
        // Each class is set on its own condition: Connecte gives ok, Connexion or Reconnexion give
        // avert, Erreur gives erreur, and any other state clears all three.
        PointStatut.Classes.Set("ok", etat.Etat == Streaming.EtatConnexion.Connecte);
        PointStatut.Classes.Set("avert", etat.Etat == Streaming.EtatConnexion.Connexion || etat.Etat == Streaming.EtatConnexion.Reconnexion);
        PointStatut.Classes.Set("erreur", etat.Etat == Streaming.EtatConnexion.Erreur);
        var controleurs = instantane.Controleurs;
        // The line is empty when no controller is connected.
        ControlleursText.Text = controleurs.Count == 0
            ? string.Empty
            : "Contrôlé par : " + string.Join(", ", controleurs);
        RafraichirMiseAJour();
        AfficherAccesNonSurveille(instantane);
    }

    // Un hôte absent ou indisponible est signalé plutôt que d'afficher
    // indéfiniment un état arrêté sans explication.
    internal static string? TexteIndisponibilite(IHoteLocal? hote)
    {
        // Four cases: an unavailable pipe host with an incompatible version asks for a restart,
        // another unavailable host or a null host shows the connecting text, and an available host
        // returns null so the caller shows the streaming status.
        if (hote != null && !hote.Disponible)
        {
            return hote is HoteLocalTuyau { VersionIncompatible: true }
                ? "Version différente du service RalneRo : redémarrez RalneRo."
                : "Connexion au service RalneRo de ce poste…";
        }
        return hote == null ? "Connexion au service RalneRo de ce poste…" : null;
    }

    private void AfficherAccesNonSurveille(InstantaneHote instantane)
    {
        // The unattended-access display depends only on whether a permanent password is defined.
        var actif = instantane.MotDePasseFixeDefini;
        PastilleAcces.Classes.Set("succes", actif);
        AccesTitre.Text = actif ? "Activé" : "Désactivé";
        AccesDetail.Text = actif
            ? "Mot de passe permanent défini."
            : "Seul le code à usage unique permet de se connecter.";
    }

    private void RafraichirMiseAJour()
    {
        // Le nombre de sessions sortantes est déclaré à l'hôte quand il
        // change (un seul message quand le compte bouge, pas un par seconde).
        var sortantes = (Avalonia.Application.Current as App)?.SessionsSortantes ?? 0;
        if (sortantes != _sortantesDeclarees)
        {
            _sortantesDeclarees = sortantes;
            // Not awaited; on failure the method resets the field to -1 so the next tick retries.
            _ = DeclarerSessionsSortantesAsync(sortantes);
        }
        // Le bandeau tourne chaque seconde, l'état de la mise à jour n'est
        // lu qu'un tour sur cinq.
        if (_toursMaj++ % 5 != 0)
        {
            return;
        }
        var etat = _suiviMaj.LireEtat();
        // Combining state and version means a new version in the same state also counts as a new
        // phase.
        var phase = etat == null ? null : etat.Etat + "|" + etat.VersionDisponible;
        // An unchanged phase returns early, keeping the closed card and the request flag as they
        // are.
        if (phase == _phaseMajAffichee)
        {
            return;
        }
        _phaseMajAffichee = phase;
        _etatMaj = etat;
        // Une nouvelle phase clôt la demande : retour à l'affichage normal.
        _installationMajDemandee = false;
        AppliquerAffichageMaj();
    }

    // Carte en tête de fenêtre plus informative que le bandeau : statut,
    // message, et — quand une mise à jour attend son installation — un
    // bouton pour demander l'installation dès qu'aucune session n'est
    // ouverte.
    private void AppliquerAffichageMaj()
    {
        // For example, closing the card during phase "X|1.2" stores that key in
        // _carteMajFermeePour, so the card stays hidden until the phase changes or the banner text
        // is clicked.
        var resume = SuiviMiseAJour.Resume(_etatMaj);
        var carte = SuiviMiseAJour.Carte(_etatMaj);
        var affichee = carte != null && _carteMajFermeePour != _phaseMajAffichee;
        CarteMaj.IsVisible = affichee;
        if (carte != null)
        {
            CarteMajTitre.Text = carte.Titre;
            // The install button is never shown to a secondary agent.
            CarteMajButton.IsVisible = carte.Bouton != null && !RoleAgent.EstSecondaire;
            if (_installationMajDemandee)
            {
                // Après un clic, la demande est posée mais pas encore
                // honorée ; le bouton ne se réarme pas pour cette phase.
                CarteMajTexte.Text = "Installation demandée : elle démarrera dès qu'aucune session ne sera ouverte. RalneRo redémarrera.";
                CarteMajButton.Content = "Installation demandée…";
                CarteMajButton.IsEnabled = false;
            }
            else
            {
                CarteMajTexte.Text = carte.Texte;
                CarteMajButton.Content = carte.Bouton;
                CarteMajButton.IsEnabled = true;
            }
        }
        // L'information reste discrète en bandeau (le détail complet dans
        // l'infobulle) ; la carte porte le message et l'action.
        MajText.IsVisible = resume.HasValue && !affichee;
        MajText.Text = _installationMajDemandee ? "Installation demandée : dès qu'aucune session n'est ouverte…" : resume?.Texte ?? "";
        // Fermée, la carte doit garder une entrée visible dans la fenêtre
        // (la mise à jour reste proposée) : l'information du bandeau.
        ToolTip.SetTip(MajText, carte == null ? _etatMaj?.Message : "Afficher les détails de la mise à jour");
        // The banner's install button is for the hidden-card case only and is disabled once a
        // request is made.
        MajButton.IsVisible = !affichee && resume?.Installable == true && !RoleAgent.EstSecondaire;
        MajButton.IsEnabled = !_installationMajDemandee;
    }

    private async Task DeclarerSessionsSortantesAsync(int sortantes)
    {
        try
        {
            await _hote.DeclarerSessionsSortantesAsync(sortantes);
        }
        catch (Exception ex) when (ex is System.IO.IOException or UnauthorizedAccessException or InvalidOperationException or System.OperationCanceledException)
        {
            _sortantesDeclarees = -1; // nouvelle tentative plus tard
        }
    }

    // La demande d'installation est transmise à l'hôte : elle est honorée
    // dès qu'aucune session n'est ouverte.
    private async Task DemanderInstallationMajAsync()
    {
        try
        {
            // The request is a state file whose content is built from the current UTC time; the
            // flag is set only after the write succeeds.
            await _hote.EcrireFichierEtatAsync(FichierEtat.MiseAJourDemande, FichiersEtatHote.ContenuDemande(DateTime.UtcNow));
            _installationMajDemandee = true;
            AppliquerAffichageMaj();
        }
        catch (Exception ex) when (ex is System.IO.IOException or UnauthorizedAccessException or InvalidOperationException)
        {
            // Aucun service joignable sur ce poste.
            CarteMajTexte.Text = "Demande impossible : ce poste n'a pas le service RalneRo.";
            // The error is repeated in the banner so it stays visible when the card is hidden.
            MajText.Text = CarteMajTexte.Text;
        }
    }

    private async Task CopierDansPressePapier(string texte)
    {
        // Null or empty text is ignored, and nothing is copied when the window has no clipboard.
        if (string.IsNullOrEmpty(texte))
        {
            return;
        }

        var pressePapiers = GetTopLevel(this)?.Clipboard;
        if (pressePapiers != null)
        {
            await pressePapiers.SetTextAsync(texte);
        }
    }

    private void AfficherCode(string? code)
    {
        // With no code, the placeholder is shown in smaller, regular, muted text, and copy and
        // revoke are disabled.
        var enCours = !string.IsNullOrEmpty(code);
        OtpText.Text = enCours ? code : TexteAucunCode;
        OtpText.Classes.Set("mono", enCours);
        OtpText.Classes.Set("doux", !enCours);
        OtpText.FontSize = enCours ? 20 : 12.5;
        OtpText.FontWeight = enCours ? FontWeight.SemiBold : FontWeight.Regular;
        OtpText.LetterSpacing = enCours ? 2 : 0;
        CopierOtpButton.IsEnabled = enCours;
        RevoquerOtpButton.IsEnabled = enCours;
    }

    /// <summary>
    /// As an async void handler, the exceptions listed below are caught so they do not escape the
    /// event.
    /// </summary>
    private async void SurGenererOtp(object? sender, RoutedEventArgs e)
    {
        try
        {
            var code = await _hote.GenererMotDePasseTemporaireAsync();
            AfficherCode(code);
        }
        catch (Exception ex) when (ex is System.IO.IOException or UnauthorizedAccessException or InvalidOperationException or System.OperationCanceledException)
        {
            // Service injoignable : l'affichage reste inchangé.
        }
    }

    private void SurClosing(object? sender, WindowClosingEventArgs e)
    {
        // Only a WindowClosing request is turned into a Hide, and only when a tray exists and no
        // quit is in progress; other close reasons go ahead.
        if (!_quitEnCours && e.CloseReason == WindowCloseReason.WindowClosing && _aUnTray())
        {
            e.Cancel = true;
            Hide();
        }
    }

    private void ArreterApplication()
    {
        // Set first so the Closing events raised while shutting down are not cancelled.
        _quitEnCours = true;
        _parametres?.Close();
        if (Avalonia.Application.Current is App app)
        {
            app.Quitter();
        }
    }
}
