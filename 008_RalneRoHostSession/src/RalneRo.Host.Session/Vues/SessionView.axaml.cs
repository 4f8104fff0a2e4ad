using System.Runtime.Versioning;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using Avalonia.Rendering.Composition;
using Avalonia.Threading;
using Microsoft.Extensions.Logging;
using RalneRo.Controller.Client;
using RalneRo.Controller.Core.Carnet;
using RalneRo.Controller.Core.Reglages;
using RalneRo.Controller.Core.Session;
using RalneRo.Host.Session.Controle;
using RalneRo.Host.Session.Diagnostic;
using RalneRo.Host.Session.Linux;
using RalneRo.Host.Session.Reglages;
using RalneRo.Protocol;
using RalneRo.Protocol.Control;
using RalneRo.Protocol.Comptes;

namespace RalneRo.Host.Session.Vues;

/// <summary>
/// Onglet d'une session de contrôle : montre les images de la machine et lui envoie le clavier,
/// la souris, la molette et les manettes de ce poste ; ouvre les paramètres du flux, le transfert
/// de fichiers et les tunnels de la session. La vue possède sa session : la fermer coupe la
/// connexion.
/// </summary>
public partial class SessionView : UserControl
{
    // Durée d'affichage d'un message de la session.
    private static readonly TimeSpan DureeNotification = TimeSpan.FromSeconds(6);

    private readonly ControllerSession _session;
    private readonly CarnetStore _carnet = new();
    private readonly FileEnvoiTouches _touches;
    private readonly AiguillageClavierJeu _aiguillage = new();

    // Clavier système (Windows) : le hook bas niveau prend les touches que Windows garderait
    // pour lui (Win, Alt+Tab, Alt+F4, Ctrl/Alt+Échap) tant que l'écran distant a le clavier.
    private readonly CaptureClavierSysteme? _captureClavier;
    private readonly AiguillageToucheWindows _aiguillageWindows = new();
    private readonly ISourceManettes? _sourceManettes;
    private readonly RedirectionManette? _manettes;
    private readonly DispatcherTimer _minuterieNotification;

    private ReglagesConnexion _reglagesFlux;
    private string _titre;
    private bool _modeJeu;
    private bool _immersif;
    private bool _sonPropose;
    private bool _ferme;
    private int _largeurFrame;
    private int _hauteurFrame;
    private Bitmap? _derniere;
    private TransfertFichiersWindow? _fichiers;
    private TunnelsWindow? _tunnels;

    // Souris relative du Mode jeu (Windows) : Raw Input, pointeur confiné à l'écran distant.
    private CaptureSourisRelative? _sourisRelative;
    private bool _sourisLiberee;

    // Rendu GPU direct (Windows) : les images restent dans les textures partagées du décodeur
    // et sont composées telles quelles, sans passer par un bitmap.
    private Compositor? _compositeur;
    private ICompositionGpuInterop? _interop;
    private CompositionDrawingSurface? _surface;
    private CompositionSurfaceVisual? _visuel;
    private readonly Dictionary<nint, ICompositionImportedGpuImage> _importees = new();
    private long _generationImportee;

    /// <summary>Le titre de l'onglet change : nom annoncé par la machine.</summary>
    public event Action<string>? TitreChange;

    /// <summary>La vue demande la fermeture de son onglet.</summary>
    public event Action? FermerDemande;

    /// <summary>Session affichée par cet onglet.</summary>
    public ControllerSession? Session => _session;

    public SessionView(ControllerSession session)
    {
        ArgumentNullException.ThrowIfNull(session);
        InitializeComponent();
        _session = session;
        _titre = session.NomMachine;

        // Réglages du flux mémorisés pour cette machine, bornés par la licence : appliqués dès
        // la poignée de main.
        _reglagesFlux = ReglagesFlux.Resoudre(_carnet.Trouver(session.MachineId)).Limiter(session.Droits);
        AppliquerProfil();

        _touches = new FileEnvoiTouches(session.EnvoyerTouche);
        if (OperatingSystem.IsWindows())
        {
            session.Composeur = new ComposeurTouchesMortes(new DispositionClavierWindows());
            _captureClavier = new CaptureClavierSysteme(SurToucheSysteme);
        }

        // Manettes de ce poste : XInput sous Windows, evdev sous Linux.
        _sourceManettes = OperatingSystem.IsWindows() ? new SourceXInput()
            : OperatingSystem.IsLinux() ? new SourceEvdev() : null;
        if (_sourceManettes is not null)
        {
            _manettes = new RedirectionManette(_sourceManettes, session.EnvoyerManette, JournalAgent.Courant);
            session.VibrationRecue += _manettes.SurVibration;
        }
        ManetteButton.IsVisible = _manettes is not null;

        _minuterieNotification = new DispatcherTimer { Interval = DureeNotification };
        _minuterieNotification.Tick += (_, _) =>
        {
            NotificationBandeau.IsVisible = false;
            _minuterieNotification.Stop();
        };

        session.EtatChange += SurEtat;
        session.FramePrete += SurFrame;
        session.FrameDirectePrete += SurFrameDirecte;
        session.Notifie += SurNotification;
        session.Stats += SurStats;
        session.MoniteursArrivent += SurMoniteurs;
        session.ReglageAgentChange += SurReglageAgent;
        session.SonChange += SurDisponibilites;
        session.ManetteDisponibleChange += SurDisponibilites;
        session.FichiersDisponiblesChange += SurDisponibilites;
        session.TunnelsDisponiblesChange += SurDisponibilites;
        session.CurseurDistantChange += SurCurseur;
        session.FormeCurseurDistantChange += SurCurseur;

        ModeJeuButton.IsCheckedChanged += (_, _) =>
        {
            _modeJeu = ModeJeuButton.IsChecked == true;
            AppliquerProfil();
            Ecran.Focus();
        };
        SonButton.IsCheckedChanged += (_, _) =>
        {
            if ((SonButton.IsChecked == true) != _session.SonActif)
                _session.DefinirSon(SonButton.IsChecked == true);
        };
        ManetteButton.IsCheckedChanged += (_, _) =>
            _manettes?.Activer(ManetteButton.IsChecked == true && _session.ManetteDisponible);
        EcranCombo.SelectionChanged += (_, _) =>
        {
            if (EcranCombo.SelectedIndex >= 0 && EcranCombo.SelectedIndex != _session.MoniteurChoisi)
                _session.SelectionnerMoniteur(EcranCombo.SelectedIndex);
        };
        SasButton.Click += (_, _) => _session.EnvoyerSas();
        FichiersButton.Click += (_, _) => OuvrirFichiers();
        TunnelsButton.Click += (_, _) => OuvrirTunnels();
        ReglagesButton.Click += async (_, _) => await OuvrirReglagesAsync();
        PleinEcranButton.Click += (_, _) => DefinirImmersif(!_immersif);
        DeconnecterButton.Click += (_, _) => FermerDemande?.Invoke();

        Ecran.PointerMoved += SurDeplacement;
        Ecran.PointerPressed += SurAppui;
        Ecran.PointerReleased += SurRelache;
        Ecran.PointerWheelChanged += SurMolette;
        Ecran.KeyDown += SurTouche;
        Ecran.KeyUp += SurTouche;
        Ecran.GotFocus += (_, _) =>
        {
            MAJSourisRelative();
            MAJCaptureClavier();
        };
        Ecran.LostFocus += (_, _) =>
        {
            MAJCaptureClavier();
            // Les touches tenues au moment où l'écran perd le clavier ne doivent pas rester
            // enfoncées sur la machine.
            _session.RelacherTout();
            _aiguillage.Reinitialiser();
            MAJSourisRelative();
        };
        AttachedToVisualTree += SurAttache;
        DetachedFromVisualTree += SurDetache;

        AfficherEtat(session.Etat);
        MAJDisponibilites();
    }

    /// <summary>
    /// Info-bulle d'une fonction que la licence ne comprend pas (<paramref name="fonction"/> est
    /// le sujet de la phrase : « Le Mode Salon », « Le son »…).
    /// </summary>
    public static string HorsLicence(string fonction) =>
        $"{fonction} n'est pas compris dans votre licence RalneRo : disponible à partir de la version Pro ou Gamer.";

    /// <summary>
    /// Coupe la session et tout ce qui en dépend (manettes, fenêtres de fichiers et de tunnels).
    /// </summary>
    public async Task FermerAsync()
    {
        if (_ferme) return;
        _ferme = true;

        _session.EtatChange -= SurEtat;
        _session.FramePrete -= SurFrame;
        _session.FrameDirectePrete -= SurFrameDirecte;
        _session.Notifie -= SurNotification;
        _session.Stats -= SurStats;
        _session.MoniteursArrivent -= SurMoniteurs;
        _session.ReglageAgentChange -= SurReglageAgent;
        _session.SonChange -= SurDisponibilites;
        _session.ManetteDisponibleChange -= SurDisponibilites;
        _session.FichiersDisponiblesChange -= SurDisponibilites;
        _session.TunnelsDisponiblesChange -= SurDisponibilites;
        _session.CurseurDistantChange -= SurCurseur;
        _session.FormeCurseurDistantChange -= SurCurseur;
        if (_manettes is not null)
        {
            _session.VibrationRecue -= _manettes.SurVibration;
            _manettes.Dispose();
        }
        if (OperatingSystem.IsLinux() && _sourceManettes is SourceEvdev evdev)
            evdev.Dispose();
        _minuterieNotification.Stop();
        OublierSourisRelative();
        _captureClavier?.Dispose();
        _touches.Dispose();
        _fichiers?.Close();
        _tunnels?.Close();

        await _session.DisposeAsync();
    }

    // ---------- session ----------

    private void SurEtat(EtatSession etat) => Dispatcher.UIThread.Post(() =>
    {
        if (_ferme) return;
        AfficherEtat(etat);
        // Le nom de la machine arrive avec la poignée de main : il remplace l'identifiant.
        if (_session.NomMachine != _titre)
        {
            _titre = _session.NomMachine;
            TitreChange?.Invoke(_titre);
        }
    });

    private void AfficherEtat(EtatSession etat)
    {
        EtatText.Text = etat.Libelle();
        EtatLed.Classes.Set("ok", etat is EtatSession.Direct or EtatSession.ChiffreAttenteImage);
        EtatLed.Classes.Set("erreur", etat is EtatSession.Echec or EtatSession.Ferme);
        EtatLed.Classes.Set("avert", etat is EtatSession.Connexion or EtatSession.Handshake
            or EtatSession.Reconnexion or EtatSession.AgentHorsLigne or EtatSession.AgentDeconnecte);

        var attente = etat switch
        {
            EtatSession.Connexion or EtatSession.Inactif => "Connexion à " + MainWindow.FormaterId(_session.MachineId) + "…",
            EtatSession.AgentHorsLigne => "La machine n'est pas en ligne : la connexion reprendra dès son retour.",
            EtatSession.Handshake => "Poignée de main chiffrée…",
            EtatSession.ChiffreAttenteImage => "Connecté (chiffré de bout en bout) : en attente de la première image…",
            EtatSession.AgentDeconnecte => "La machine s'est déconnectée : en attente de son retour…",
            EtatSession.Reconnexion => "Reconnexion…",
            EtatSession.Echec => "La connexion a échoué.",
            EtatSession.Ferme => "Session fermée.",
            _ => null,
        };
        AttenteText.Text = attente ?? "";
        AttenteBarre.IsVisible = etat.EstActif() || etat is EtatSession.AgentHorsLigne or EtatSession.AgentDeconnecte;
        // L'image reste affichée en direct ; tout autre état la recouvre de son message.
        AttentePanel.IsVisible = attente is not null && !(etat == EtatSession.Direct);
    }

    private void SurFrame(FrameDistante frame) => Dispatcher.UIThread.Post(() =>
    {
        if (_ferme) return;
        var ancienne = _derniere;
        _derniere = frame.Bitmap;
        _largeurFrame = frame.Largeur;
        _hauteurFrame = frame.Hauteur;
        if (_visuel is not null) _visuel.Visible = false;
        Image.IsVisible = true;
        Image.Source = frame.Bitmap;
        // Le bitmap vidéo est réécrit en place par la session : l'image doit être redessinée.
        Image.InvalidateVisual();
        AttentePanel.IsVisible = false;
        // Une image JPEG est neuve à chaque fois : la précédente se libère.
        if (ancienne is not null && !ReferenceEquals(ancienne, frame.Bitmap) && ancienne is not WriteableBitmap)
            ancienne.Dispose();
        _session.RenduTermine();
    }, DispatcherPriority.Render);

    private void SurFrameDirecte(FrameDirecte frame) => Dispatcher.UIThread.Post(() =>
    {
        if (_ferme) return;
        _largeurFrame = frame.Largeur;
        _hauteurFrame = frame.Hauteur;
        AttentePanel.IsVisible = false;
        if (OperatingSystem.IsWindows() && frame.Image is ImageVideoPartagee image)
        {
            Image.IsVisible = false;
            Presenter(image);
        }
    }, DispatcherPriority.Render);

    private void SurNotification(NotificationSession notification) =>
        Dispatcher.UIThread.Post(() => Notifier(notification.Message, notification.Gravite));

    private void Notifier(string message, int gravite)
    {
        if (_ferme) return;
        NotificationText.Text = message;
        NotificationBandeau.Classes.Set("ok", gravite == 0);
        NotificationBandeau.Classes.Set("avert", gravite == 1);
        NotificationBandeau.Classes.Set("erreur", gravite >= 2);
        NotificationBandeau.IsVisible = true;
        _minuterieNotification.Stop();
        _minuterieNotification.Start();
    }

    private void SurStats(double images, double kio) => Dispatcher.UIThread.Post(() =>
    {
        if (_ferme) return;
        StatsText.Text = $"{images:0} i/s · {kio * 8 / 1000:0.0} Mbit/s · {_session.Route}"
            + (_session.RttMs is { } rtt ? $" · {rtt:0} ms" : "");
    });

    private void SurMoniteurs(IReadOnlyList<MonitorInfo> moniteurs) => Dispatcher.UIThread.Post(() =>
    {
        if (_ferme) return;
        var numeros = MonitorInfo.NumerosAffiches(moniteurs);
        EcranCombo.ItemsSource = moniteurs
            .Select((m, i) => $"Écran {numeros[i]}" + (m.IsPrimary ? " (principal)" : ""))
            .ToList();
        EcranCombo.SelectedIndex = Math.Clamp(_session.MoniteurChoisi, 0, Math.Max(0, moniteurs.Count - 1));
        EcranCombo.IsVisible = moniteurs.Count > 1;
    });

    // L'agent a appliqué un réglage : un Ultra qu'il refuse retombe sur le mode par défaut.
    private void SurReglageAgent(VideoSettingsAckMessage reglage) => Dispatcher.UIThread.Post(() =>
    {
        if (_ferme) return;
        var preset = ReglagesFlux.PresetApplicable(_reglagesFlux.Pour(_modeJeu), true, _session.UltraAutorise);
        if (preset != _session.Preset)
            _session.AppliquerPreset(preset);
        MAJSourisRelative();
    });

    private void SurDisponibilites() => Dispatcher.UIThread.Post(MAJDisponibilites);

    private void MAJDisponibilites()
    {
        if (_ferme) return;
        // Le son est écouté d'office dès que la machine le propose, et coupé tant qu'il n'est pas disponible.
        if (_session.SonDisponible && !_sonPropose)
        {
            _sonPropose = true;
            _session.DefinirSon(true);
        }
        else if (!_session.SonDisponible && _session.SonActif)
            _session.DefinirSon(false);
        SonButton.IsEnabled = _session.SonDisponible;
        SonButton.IsChecked = _session.SonActif;
        ManetteButton.IsEnabled = _session.ManetteDisponible;
        if (!_session.ManetteDisponible) ManetteButton.IsChecked = false;
        ModeJeuButton.IsEnabled = _session.LicencePermet(OptionsLicence.ModeJeu);
        FichiersButton.IsEnabled = _session.LicencePermet(OptionsLicence.Fichiers);
        TunnelsButton.IsEnabled = _session.LicencePermet(OptionsLicence.Tunnels);

        Licence(SonButton, OptionsLicence.Son, "Le son", "Écouter le son de la machine");
        Licence(ManetteButton, OptionsLicence.Manette, "Le partage des manettes", "Recopie les manettes de ce poste sur la machine");
        Licence(ModeJeuButton, OptionsLicence.ModeJeu, "Le Mode jeu", "Applique le profil « Mode jeu » des paramètres du flux");
        Licence(FichiersButton, OptionsLicence.Fichiers, "Le transfert de fichiers", "Transfert de fichiers avec la machine");
        Licence(TunnelsButton, OptionsLicence.Tunnels, "Le tunnel de ports", "Redirections de ports TCP / UDP");
    }

    private void Licence(Control bouton, string option, string fonction, string aide)
    {
        var permis = _session.LicencePermet(option);
        ToolTip.SetTip(bouton, permis ? aide : HorsLicence(fonction));
        ToolTip.SetShowOnDisabled(bouton, true);
    }

    /// <summary>
    /// La manette passe au jeu (Salon) : les manettes de ce poste sont recopiées sur la machine ;
    /// revenue au Salon, la recopie s'arrête.
    /// </summary>
    public void DefinirManetteAuJeu(bool jeu) => ManetteButton.IsChecked = jeu && _session.ManetteDisponible;

    // ---------- flux ----------

    // Profil du flux selon le Mode jeu : preset, débit et codec.
    private void AppliquerProfil()
    {
        var profil = _reglagesFlux.Pour(_modeJeu);
        var preset = ReglagesFlux.PresetApplicable(profil, _session.DernierReglageAgent is not null, _session.UltraAutorise);
        _session.DefinirCodec(profil.Codec);
        _session.DefinirDebitVideo(profil.DebitNormalise);
        if (_session.Chiffre)
            _session.AppliquerPreset(preset);
        else
            _session.Preset = preset;
        MAJSourisRelative();
    }

    private async Task OuvrirReglagesAsync()
    {
        if (TopLevel.GetTopLevel(this) is not Window fenetre) return;
        // Tant que la machine n'a rien annoncé, ses capacités ne sont pas mises en doute.
        var annonce = _session.DernierReglageAgent is not null;
        var dialogue = new ReglagesFluxDialog(_session.MachineId, _reglagesFlux, _session.Droits,
            !annonce || _session.SourisRelativeDisponible, !annonce || _session.UltraAutorise);
        if (await dialogue.ShowDialog<ResultatReglagesFlux?>(fenetre) is not { } resultat || _ferme)
            return;
        _reglagesFlux = resultat.Reglages.Limiter(_session.Droits);
        if (resultat.Memoriser)
            _carnet.DefinirFlux(_session.MachineId, resultat.Reglages);
        AppliquerProfil();
        Ecran.Focus();
    }

    private void OuvrirFichiers()
    {
        if (_fichiers is not null)
        {
            _fichiers.Activate();
            return;
        }
        var fenetre = new TransfertFichiersWindow();
        fenetre.Brancher(_session);
        fenetre.Closed += (_, _) => _fichiers = null;
        _fichiers = fenetre;
        Montrer(fenetre);
    }

    private void OuvrirTunnels()
    {
        if (_tunnels is not null)
        {
            _tunnels.Activate();
            return;
        }
        var fenetre = new TunnelsWindow();
        fenetre.Brancher(_session);
        fenetre.Closed += (_, _) => _tunnels = null;
        _tunnels = fenetre;
        Montrer(fenetre);
    }

    private void Montrer(Window fenetre)
    {
        if (TopLevel.GetTopLevel(this) is Window proprietaire)
            fenetre.Show(proprietaire);
        else
            fenetre.Show();
    }

    // ---------- plein écran ----------

    private void DefinirImmersif(bool actif)
    {
        _immersif = actif;
        Barre.IsVisible = !actif;
        (TopLevel.GetTopLevel(this) as ControlWindow)?.DefinirImmersif(actif);
        if (actif)
            Notifier("Plein écran : Ctrl + Alt + F pour en sortir.", 0);
        Ecran.Focus();
    }

    // ---------- clavier ----------

    private void SurTouche(object? sender, KeyEventArgs e)
    {
        if (TouchesVirtuelles.Traduire(e.Key) is not { } vk) return;
        var enfonce = e.RoutedEvent == KeyDownEvent;
        // Traitée ici : ni la navigation au clavier ni les onglets ne doivent la prendre.
        e.Handled = true;
        switch (_aiguillage.Traiter(vk, enfonce))
        {
            case ActionToucheJeu.BasculerPleinEcran:
                DefinirImmersif(!_immersif);
                break;
            case ActionToucheJeu.Liberer:
                LibererSouris();
                break;
            case ActionToucheJeu.MenuSalon:
                (Application.Current as App)?.MenuSalon();
                break;
            case ActionToucheJeu.DejaEnvoyee:
                break;
            default:
                // Sous Windows, une touche déjà transmise par le hook ne repart pas.
                if (_captureClavier is not { Active: true } || !enfonce || _aiguillageWindows.FenetrePeutEnvoyer(vk))
                    _touches.Enfiler(vk, enfonce);
                break;
        }
    }

    // Fenêtre qui porte l'onglet : son activation pose ou retire le hook clavier.
    private Window? _fenetre;

    private void MAJCaptureClavier()
    {
        if (_captureClavier is null) return;
        if (!_ferme && Ecran.IsFocused && _fenetre is { IsActive: true })
            _captureClavier.Activer();
        else
        {
            _captureClavier.Desactiver();
            _aiguillageWindows.Reinitialiser();
        }
    }

    private void SurActivationFenetre(object? sender, EventArgs e) => MAJCaptureClavier();

    // Rappel du hook (sur son propre fil) : vrai si la touche est prise à Windows.
    private bool SurToucheSysteme(int vk, bool enfonce)
    {
        // Les modificateurs tenus sont déjà partis par la fenêtre.
        var action = _aiguillageWindows.Traiter(vk, enfonce, prise: true, modsDejaTransmis: true, out var avant);
        switch (action)
        {
            case ActionToucheWindows.Laisser:
                return false;
            case ActionToucheWindows.BasculerPleinEcran:
                Dispatcher.UIThread.Post(() => DefinirImmersif(!_immersif));
                return true;
            case ActionToucheWindows.MenuSalon:
                Dispatcher.UIThread.Post(() => (Application.Current as App)?.MenuSalon());
                return true;
            case ActionToucheWindows.DejaEnvoyee:
                return true;
            default:
                foreach (var modificateur in avant)
                    _touches.Enfiler(modificateur, true);
                _touches.Enfiler(vk, enfonce);
                return action != ActionToucheWindows.TransmettreEtLaisser;
        }
    }

    // ---------- souris ----------

    private (int X, int Y)? VersFrame(PointerEventArgs e)
    {
        var point = e.GetPosition(Ecran);
        return CoordinateMapper.VersFrame(point.X, point.Y, Ecran.Bounds.Width, Ecran.Bounds.Height,
            _largeurFrame, _hauteurFrame);
    }

    private void SurDeplacement(object? sender, PointerEventArgs e)
    {
        if (!SourisRelativeActive && VersFrame(e) is { } point)
            _session.EnvoyerSouris(point.X, point.Y);
    }

    private void SurAppui(object? sender, PointerPressedEventArgs e)
    {
        Ecran.Focus();
        if (_sourisLiberee)
        {
            _sourisLiberee = false;
            MAJSourisRelative();
        }
        if (Bouton(e.GetCurrentPoint(Ecran).Properties.PointerUpdateKind) is not { } bouton) return;
        e.Pointer.Capture(Ecran);
        if (!SourisRelativeActive && VersFrame(e) is { } point)
            _session.EnvoyerSouris(point.X, point.Y);
        _session.EnvoyerBoutonSouris(bouton, true);
        e.Handled = true;
    }

    private void SurRelache(object? sender, PointerReleasedEventArgs e)
    {
        if (Bouton(e.GetCurrentPoint(Ecran).Properties.PointerUpdateKind) is not { } bouton) return;
        _session.EnvoyerBoutonSouris(bouton, false);
        e.Handled = true;
    }

    private void SurMolette(object? sender, PointerWheelEventArgs e)
    {
        // Un cran de molette vaut 120, comme sous Windows.
        var delta = (int)Math.Round(e.Delta.Y * 120);
        if (delta != 0)
            _session.EnvoyerMolette(delta);
        e.Handled = true;
    }

    private static int? Bouton(PointerUpdateKind genre) => genre switch
    {
        PointerUpdateKind.LeftButtonPressed or PointerUpdateKind.LeftButtonReleased => (int)MouseButtonButton.Left,
        PointerUpdateKind.MiddleButtonPressed or PointerUpdateKind.MiddleButtonReleased => (int)MouseButtonButton.Middle,
        PointerUpdateKind.RightButtonPressed or PointerUpdateKind.RightButtonReleased => (int)MouseButtonButton.Right,
        PointerUpdateKind.XButton1Pressed or PointerUpdateKind.XButton1Released => (int)MouseButtonButton.Precedent,
        PointerUpdateKind.XButton2Pressed or PointerUpdateKind.XButton2Released => (int)MouseButtonButton.Suivant,
        _ => null,
    };

    // Curseur de ce poste sur l'écran distant : la forme de celui de la machine, masqué quand
    // il l'est là-bas ou que la souris est relative.
    private void SurCurseur() => Dispatcher.UIThread.Post(MAJCurseur);

    private void MAJCurseur()
    {
        if (_ferme) return;
        Ecran.Cursor = new Cursor(SourisRelativeActive || !_session.CurseurDistantVisible
            ? StandardCursorType.None
            : _session.FormeCurseurDistant switch
            {
                FormeCurseur.Texte => StandardCursorType.Ibeam,
                FormeCurseur.Attente => StandardCursorType.Wait,
                FormeCurseur.Croix => StandardCursorType.Cross,
                FormeCurseur.FlecheHaut => StandardCursorType.UpArrow,
                FormeCurseur.RedimNordOuestSudEst => StandardCursorType.TopLeftCorner,
                FormeCurseur.RedimNordEstSudOuest => StandardCursorType.TopRightCorner,
                FormeCurseur.RedimOuestEst => StandardCursorType.SizeWestEast,
                FormeCurseur.RedimNordSud => StandardCursorType.SizeNorthSouth,
                FormeCurseur.Deplacer => StandardCursorType.SizeAll,
                FormeCurseur.Interdit => StandardCursorType.No,
                FormeCurseur.Main => StandardCursorType.Hand,
                FormeCurseur.Demarrage => StandardCursorType.AppStarting,
                FormeCurseur.Aide => StandardCursorType.Help,
                _ => StandardCursorType.Arrow,
            });
    }

    private bool SourisRelativeActive => OperatingSystem.IsWindows() && _sourisRelative?.Active == true;

    // Souris relative : Mode jeu, profil en souris relative, machine qui la gère, écran qui a
    // le clavier et pointeur non libéré par Ctrl + Alt + P.
    private void MAJSourisRelative()
    {
        if (!OperatingSystem.IsWindows()) return;
        var voulue = !_ferme && _modeJeu && _reglagesFlux.SourisJeuRelative && _session.SourisRelativeDisponible
            && !_sourisLiberee && Ecran.IsFocused;
        if (voulue && !SourisRelativeActive && TopLevel.GetTopLevel(this) is { } fenetre)
        {
            _sourisRelative ??= new CaptureSourisRelative(fenetre, _session.EnvoyerSourisRelative);
            if (!_sourisRelative.Activer())
            {
                JournalAgent.Courant.LogWarning("Souris relative impossible : {Motif}.", _sourisRelative.DernierEchec);
                return;
            }
            if (ConfinementSouris.Rectangle(Ecran.PointToScreen(new Point(0, 0)),
                    Ecran.PointToScreen(new Point(Ecran.Bounds.Width, Ecran.Bounds.Height))) is { } zone)
                ConfinementSouris.Confiner(zone);
            Notifier($"Souris relative : {ConfinementSouris.Combinaison} pour libérer le pointeur.", 0);
        }
        else if (!voulue && SourisRelativeActive)
        {
            _sourisRelative!.Desactiver();
            ConfinementSouris.Liberer();
        }
        MAJCurseur();
    }

    private void LibererSouris()
    {
        _sourisLiberee = true;
        _session.RelacherTout();
        _aiguillage.Reinitialiser();
        MAJSourisRelative();
    }

    // La capture Raw Input est attachée à la fenêtre : elle se défait quand la vue en sort.
    private void OublierSourisRelative()
    {
        if (!OperatingSystem.IsWindows() || _sourisRelative is null) return;
        if (_sourisRelative.Active)
            ConfinementSouris.Liberer();
        _sourisRelative.Dispose();
        _sourisRelative = null;
    }

    // ---------- rendu GPU direct (Windows) ----------

    private void SurDetache(object? sender, VisualTreeAttachmentEventArgs e)
    {
        OublierSourisRelative();
        if (_fenetre is not null)
        {
            _fenetre.Activated -= SurActivationFenetre;
            _fenetre.Deactivated -= SurActivationFenetre;
            _fenetre = null;
        }
        MAJCaptureClavier();
    }

    private async void SurAttache(object? sender, VisualTreeAttachmentEventArgs e)
    {
        Dispatcher.UIThread.Post(() => Ecran.Focus(), DispatcherPriority.Loaded);
        _fenetre = TopLevel.GetTopLevel(this) as Window;
        if (_fenetre is not null)
        {
            _fenetre.Activated += SurActivationFenetre;
            _fenetre.Deactivated += SurActivationFenetre;
        }
        if (!OperatingSystem.IsWindows() || _interop is not null) return;
        _compositeur = ElementComposition.GetElementVisual(this)?.Compositor;
        if (_compositeur is null) return;
        _interop = await _compositeur.TryGetCompositionGpuInterop();
        RenduDirectD3D11.Annoncer(_interop);
    }

    [SupportedOSPlatform("windows")]
    private async void Presenter(ImageVideoPartagee image)
    {
        try
        {
            if (_compositeur is null || _interop is null)
                throw new InvalidOperationException("compositeur sans interop GPU");
            if (_surface is null || _visuel is null)
            {
                _surface = _compositeur.CreateDrawingSurface();
                _visuel = _compositeur.CreateSurfaceVisual();
                _visuel.Surface = _surface;
                ElementComposition.SetElementChildVisual(ImageDirecteHote, _visuel);
            }
            // Textures recréées par le décodeur (nouvelle définition) : les imports précédents
            // ne valent plus.
            if (image.Generation != _generationImportee)
            {
                foreach (var ancienne in _importees.Values)
                    await ancienne.DisposeAsync();
                _importees.Clear();
                _generationImportee = image.Generation;
            }
            if (!_importees.TryGetValue(image.Poignee, out var importee))
            {
                importee = _interop.ImportImage(new PlatformHandle(image.Poignee, image.TypePoignee),
                    new PlatformGraphicsExternalImageProperties
                    {
                        Width = image.Largeur,
                        Height = image.Hauteur,
                        Format = PlatformGraphicsExternalImageFormat.B8G8R8A8UNorm,
                    });
                _importees[image.Poignee] = importee;
            }
            // Même zone que le bitmap de repli : au ratio, centrée dans l'écran.
            var (x, y, largeur, hauteur) = CoordinateMapper.ZoneImage(
                Ecran.Bounds.Width, Ecran.Bounds.Height, image.Largeur, image.Hauteur);
            _visuel.Offset = new Vector3D(x, y, 0);
            _visuel.Size = new Vector(largeur, hauteur);
            _visuel.Visible = true;
            // Le décodeur relâche la clé 1 une fois l'image écrite et reprend la clé 0.
            await _surface.UpdateWithKeyedMutexAsync(importee, 1, 0);
            image.Presentee();
        }
        catch (Exception ex)
        {
            image.Echec(ex);
        }
    }
}
