using System.Runtime.Versioning;
using System.Text.Json;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml;
using Avalonia.Platform;
using Avalonia.Threading;
using Microsoft.Extensions.Logging;
using RalneRo.Controller.Client;
using RalneRo.Controller.Core.Reglages;
using RalneRo.Host.Session.Bureau;
using RalneRo.Host.Session.Controle;
using RalneRo.Host.Session.Diagnostic;
using RalneRo.Host.Session.Interface;
using RalneRo.Host.Session.Lanceur;
using RalneRo.Host.Session.Salon;
using RalneRo.Host.Session.Streaming;
using RalneRo.Host.Session.Vues;
using RalneRo.Protocol.MiseAJour;

namespace RalneRo.Host.Session;

/// <summary>
/// L'application Avalonia : applique le thème enregistré, relie la fenêtre à l'hôte de ce
/// poste selon le mode (<see cref="Program.Mode"/>), ouvre la fenêtre principale et l'icône
/// de la zone de notification, répond aux réveils de l'instance unique et tient les
/// fenêtres de contrôle ouvertes.
/// </summary>
public partial class App : Application
{
    /// <summary>L'icône de l'application.</summary>
    internal const string AdresseIcone = "avares://RalneRo.Host.Session/Assets/icone-128.png";

    private readonly List<ControlWindow> _fenetresControle = [];
    private IHoteLocal? _hote;
    private HostRuntime? _runtime;
    private ServeurInterface? _serveur;
    private MainWindow? _principale;
    private FenetreSalon? _salon;
    private bool _quitte;

    public override void Initialize() => AvaloniaXamlLoader.Load(this);

    public override void OnFrameworkInitializationCompleted()
    {
        Apparence.Appliquer(Apparence.Lire());
        FenetresCopie.Installer();

        // La fenêtre cachée dans la zone de notification ne ferme pas l'application :
        // seul « Quitter » le fait.
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime bureau)
        {
            bureau.ShutdownMode = ShutdownMode.OnExplicitShutdown;
        }

        _hote = ConstruireHote(Program.Mode);
        // L'agent seul n'a ni fenêtre ni icône : `--interface` est sa fenêtre.
        if (Program.Mode == ModeApplication.Agent)
        {
            base.OnFrameworkInitializationCompleted();
            return;
        }
        _principale = new MainWindow(_hote);
        ConfigurerTray(_principale);
        if (!Program.DemarrageReduit)
        {
            _principale.Show();
        }
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime cycle)
        {
            // Propriétaire des dialogues du panneau de contrôle ; posée une fois le cycle de vie
            // démarré, pour qu'il ne la montre pas d'office au démarrage réduit.
            Dispatcher.UIThread.Post(() => cycle.MainWindow = _principale);
        }

        // Un second lancement réveille celui-ci ; `--salon` y demande le Salon.
        Program.Instance?.SurReveil(() => Dispatcher.UIThread.Post(Reveiller));
        Program.Instance?.SurDemandeSalon(() => Dispatcher.UIThread.Post(OuvrirSalon));
        // Lancé avec `--salon`, ou « Démarrer en Salon » coché : le Salon s'ouvre d'emblée.
        if (Program.DemandeSalon((ApplicationLifetime as IClassicDesktopStyleApplicationLifetime)?.Args ?? [])
            || new ReglagesStore().Charger().DemarrerEnSalon)
        {
            OuvrirSalon();
        }

        base.OnFrameworkInitializationCompleted();
    }

    /// <summary>
    /// Le lien avec l'hôte de ce poste : par le tuyau local vers l'agent (Interface seule),
    /// ou l'agent lui-même dans ce processus ; l'agent seul sert en plus le tuyau local aux
    /// Interfaces du poste.
    /// </summary>
    private IHoteLocal ConstruireHote(ModeApplication mode)
    {
        if (mode == ModeApplication.Interface)
        {
            return new HoteLocalTuyau();
        }
        _runtime = new HostRuntime();
        _runtime.Demarrer();
        var direct = new HoteLocalDirect(_runtime);
        if (mode == ModeApplication.Agent)
        {
            _serveur = ServeurInterface.Demarrer(direct);
            if (OperatingSystem.IsWindows())
            {
                RelancerInterface(direct.DossierEtat);
            }
        }
        return direct;
    }

    /// <summary>
    /// Avant une mise à jour, le service a noté l'interface de cette session à relancer
    /// (<see cref="ContratLocalMiseAJour.NomFichierRelanceInterface"/>) : l'agent de la session
    /// efface la demande et, encore valide, relance `--interface` au nom de l'utilisateur.
    /// </summary>
    [SupportedOSPlatform("windows")]
    private static void RelancerInterface(string dossierEtat)
    {
        string chemin = Path.Combine(dossierEtat,
            ContratLocalMiseAJour.NomFichierRelanceInterface(SessionsWindows.SessionCourante()));
        RelanceInterface? relance;
        try
        {
            string texte = File.ReadAllText(chemin);
            File.Delete(chemin);
            relance = JsonSerializer.Deserialize<RelanceInterface>(texte);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            return;
        }
        if (relance?.Valide(DateTime.UtcNow) == true && Environment.ProcessPath is { } programme)
        {
            LancementUtilisateurWindows.Instance.Lancer(new LancementProgramme(programme, "--interface"), out _);
        }
    }

    /// <summary>Icône de la zone de notification : rouvrir la fenêtre, ou quitter.</summary>
    private void ConfigurerTray(MainWindow principale)
    {
        var ouvrir = new NativeMenuItem("Ouvrir RalneRo");
        ouvrir.Click += (_, _) => Reveiller();
        var quitter = new NativeMenuItem("Quitter RalneRo");
        quitter.Click += (_, _) => Quitter();
        var menu = new NativeMenu();
        menu.Items.Add(ouvrir);
        menu.Items.Add(new NativeMenuItemSeparator());
        menu.Items.Add(quitter);

        var icone = new TrayIcon
        {
            Icon = new WindowIcon(AssetLoader.Open(new Uri(AdresseIcone))),
            ToolTipText = "RalneRo",
            Menu = menu,
        };
        icone.Clicked += (_, _) => Reveiller();
        TrayIcon.SetIcons(this, [icone]);

        // Fermer la fenêtre la range dans la zone de notification quand le réglage le demande.
        principale.ConfigurerTray(() => _hote?.Etat.ReduireBarreSysteme == true);
    }

    /// <summary>Montre la fenêtre principale et la passe au premier plan.</summary>
    private void Reveiller()
    {
        if (_principale is null || _quitte)
        {
            return;
        }
        _principale.Show();
        if (_principale.WindowState == WindowState.Minimized)
        {
            _principale.WindowState = WindowState.Normal;
        }
        _principale.Activate();
    }

    /// <summary>Texte court de l'état de l'agent, pour la puce de la fenêtre principale.</summary>
    public static string StatutTexte(EtatStreaming etat) => etat.Etat switch
    {
        EtatConnexion.Connecte => "En ligne",
        EtatConnexion.Connexion => "Connexion…",
        EtatConnexion.Reconnexion when etat.ProchaineReconnexion is { } prochaine && prochaine > DateTimeOffset.UtcNow
            => $"Hors ligne — nouvel essai dans {Math.Ceiling((prochaine - DateTimeOffset.UtcNow).TotalSeconds)} s",
        EtatConnexion.Reconnexion => etat.Message ?? "Reconnexion…",
        EtatConnexion.Erreur => etat.Message ?? "Erreur",
        _ => "Arrêté",
    };

    /// <summary>Les sessions que ce poste contrôle (sessions sortantes), toutes fenêtres confondues.</summary>
    public int SessionsSortantes => _fenetresControle.Sum(f => f.NombreSessions);

    /// <summary>Les fenêtres de contrôle ouvertes, de la plus ancienne à la plus récente.</summary>
    public IReadOnlyList<ControlWindow> FenetresControle => _fenetresControle;

    /// <summary>Une nouvelle fenêtre de contrôle, suivie jusqu'à sa fermeture ; l'appelant l'affiche.</summary>
    public ControlWindow CreerFenetreControle()
    {
        var fenetre = new ControlWindow();
        fenetre.Icon = new WindowIcon(AssetLoader.Open(new Uri(AdresseIcone)));
        fenetre.Closed += (_, _) => _fenetresControle.Remove(fenetre);
        _fenetresControle.Add(fenetre);
        return fenetre;
    }

    /// <summary>La fenêtre de contrôle où ouvrir une session : la dernière ouverte, sinon une nouvelle ; affichée.</summary>
    public ControlWindow FenetreControle()
    {
        var fenetre = _fenetresControle.Count > 0 ? _fenetresControle[^1] : CreerFenetreControle();
        fenetre.Show();
        fenetre.Activate();
        return fenetre;
    }

    /// <summary>La fenêtre de contrôle qui porte l'onglet de cette session, s'il y en a une.</summary>
    public ControlWindow? FenetreDeSession(ControllerSession session)
        => _fenetresControle.Find(f => f.ContientSession(session));

    /// <summary>Le nombre de postes contrôlés en ce moment, sans compter <paramref name="machineId"/>.</summary>
    public int PostesControlesHors(string machineId)
        => _fenetresControle.SelectMany(f => f.MachinesControlees())
            .Where(id => id != machineId)
            .Distinct()
            .Count();

    /// <summary>« + » d'une fenêtre de contrôle : la fenêtre principale revient, prête pour un identifiant.</summary>
    public void NouvelleConnexion(ControlWindow depuis)
    {
        Reveiller();
        _principale?.PanneauControle.PreparerNouvelleConnexion();
    }

    /// <summary>Le mode Salon est activé sur ce poste (Paramètres → Salon).</summary>
    public bool ModeSalonActif => _hote?.Etat.ModeSalon == true;

    /// <summary>Le Salon (lanceur plein écran de RalneRo.Controller.Salon) ; déjà ouvert, il revient devant.</summary>
    public void OuvrirSalon()
    {
        if (_salon is null)
        {
            _salon = new FenetreSalon(_hote);
            _salon.Closed += (_, _) => _salon = null;
        }
        _salon.Show();
        _salon.Activate();
    }

    /// <summary>Ctrl + Alt + M dans une session : le menu du Salon, s'il est ouvert.</summary>
    public void MenuSalon() => _salon?.Ramener();

    /// <summary>Ferme les fenêtres, arrête l'agent de ce processus et quitte.</summary>
    public void Quitter()
    {
        if (_quitte)
        {
            return;
        }
        _quitte = true;
        foreach (var fenetre in _fenetresControle.ToArray())
        {
            fenetre.Close();
        }
        _serveur?.Dispose();
        _hote?.Dispose();
        _runtime?.Dispose();
        if (TrayIcon.GetIcons(this) is { } icones)
        {
            foreach (var icone in icones)
            {
                icone.Dispose();
            }
        }
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime bureau)
        {
            bureau.Shutdown();
        }
    }
}
