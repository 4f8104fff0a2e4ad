using System.Diagnostics;
using System.Runtime;
using Microsoft.Extensions.Logging.Abstractions;
using Avalonia;
using RalneRo.Host.Session.Bureau;
using RalneRo.Host.Session.Capture;
using RalneRo.Host.Session.Diagnostic;
using RalneRo.Host.Session.Identity;
using RalneRo.Host.Session.Linux;
using RalneRo.Host.Session.Streaming;
using RalneRo.Media;
using RalneRo.Protocol;
using RalneRo.Protocol.Control;

namespace RalneRo.Host.Session;

internal static class Program
{
    /// <summary>Point d'entrée : commandes de diagnostic, puis Interface ou Agent.</summary>
    [STAThread]
    public static int Main(string[] args)
    {
        // Assistant du presse-papiers, lancé dans la session de l'utilisateur : il lit le
        // presse-papiers sous cette identité. Rien d'autre ne démarre, pas d'instance unique.
        int idxClip = OperatingSystem.IsWindows()
            ? Array.IndexOf(args.Select(a => a.ToLowerInvariant()).ToArray(), "--lire-presse-papiers".ToLowerInvariant())
            : -1;
        if (idxClip >= 0 && idxClip + 1 < args.Length && OperatingSystem.IsWindows())
        {
            return PressePapiers.LectureUtilisateur.ExecuterAssistant(args[idxClip + 1]);
        }

        GCSettings.LatencyMode = GCLatencyMode.SustainedLowLatency;

        // Avalonia lit PointerMoved.GetPosition relatif à la racine DIP : une conscience DPI
        // incohérente désaligne le clic — il part au mauvais endroit. Tout l'Hôte partage
        // le même espace DIP.
        ConscienceDpi.Configurer();

        if (OperatingSystem.IsWindows())
        {
            PlateformeWindows.Installer();
        }
        else if (OperatingSystem.IsLinux())
        {
            PlateformeLinux.Installer();
        }

        if (args.Contains("--print-id", StringComparer.OrdinalIgnoreCase))
        {
            return AfficherIdentifiant();
        }

        int idxMdp = Array.FindIndex(args, a => a.Equals("--mot-de-passe", StringComparison.OrdinalIgnoreCase));
        if (idxMdp >= 0)
        {
            return DefinirMotDePasse(idxMdp + 1 < args.Length ? args[idxMdp + 1] : null);
        }

        if (args.Contains("--micro-virtuel", StringComparer.OrdinalIgnoreCase) && OperatingSystem.IsLinux())
        {
            string? avertissement = MicroVirtuelPulse.Preparer(NullLogger.Instance);
            Console.WriteLine(avertissement
                ?? "Micro virtuel prêt : source « ralnero_micro_source » (Micro RalneRo).");
            return avertissement != null ? 1 : 0;
        }

        // Diagnostic du curseur X11 : visibilité et forme lues une fois.
        if (args.Contains("--curseur", StringComparer.OrdinalIgnoreCase) && OperatingSystem.IsLinux())
        {
            Console.WriteLine($"visible={CurseurX11.EstVisible()?.ToString() ?? "?"} forme={CurseurX11.LireForme()?.ToString() ?? "?"} — {CurseurX11.DerniereLecture}");
            return 0;
        }

        if (args.Contains("--manette-test", StringComparer.OrdinalIgnoreCase))
        {
            return TesterManetteVirtuelle();
        }

        if (args.Contains("--sessions", StringComparer.OrdinalIgnoreCase))
        {
            return AfficherSessions();
        }

        if (args.Contains("--bureau", StringComparer.OrdinalIgnoreCase))
        {
            return AfficherBureau();
        }

        if (args.Contains("--encodeurs", StringComparer.OrdinalIgnoreCase))
        {
            return TesterEncodeurs();
        }

        if (args.Contains("--bibliotheque", StringComparer.OrdinalIgnoreCase))
        {
            return AfficherBibliotheque();
        }

        int idxModes = Array.FindIndex(args, a => a.Equals("--modes-affichage", StringComparison.OrdinalIgnoreCase));
        if (idxModes >= 0)
        {
            return AfficherModesAffichage(idxModes + 1 < args.Length ? args[idxModes + 1] : null);
        }

        if (args.Contains("--simulate", StringComparer.OrdinalIgnoreCase))
        {
            return Simuler(args);
        }

        // Mode de l'application : sans argument spécifique, le choix éventuel
        // enregistré l'emporte ; le CLI (--interface, --agent, --interface-et-agent) le relaie.
        Mode = Interface.ChoixMode.Choisir(args);

        if (Mode == Interface.ModeApplication.Interface)
        {
            return LancerInterface(args);
        }

        int? sessionSecondaire = SessionsWindows.LireArgument(args);
        // Un agent « --session N » ne tourne que dans la session N elle-même.
        if (sessionSecondaire is int sessionDemandee
            && OperatingSystem.IsWindows() && SessionsWindows.SessionCourante() != sessionDemandee)
        {
            return 2;
        }
        RoleAgent.SessionSecondaire = sessionSecondaire;
        string etatDir = HostStateDirectories.Resoudre();

        // Lancé sans « --session » dans une session non-console : si l'agent de cette
        // session tourne déjà, on le réveille au lieu d'en démarrer un second.
        if (sessionSecondaire is null && OperatingSystem.IsWindows())
        {
            int sessionCourante = SessionsWindows.SessionCourante();
            if (sessionCourante > 0 && sessionCourante != SessionsWindows.SessionConsole())
            {
                using InstanceUnique verrouSession = InstanceUnique.Acquerir(etatDir, RoleAgent.SuffixeVerrou(sessionCourante));
                if (!verrouSession.EstPremiere)
                {
                    verrouSession.ReveillerInstanceEnCours(DemandeSalon(args));
                    return 0;
                }
            }
        }

        // La session est comprise dans le verrou : pour deux sessions, deux agents distincts
        // tournent côte à côte.
        Instance = InstanceUnique.Acquerir(etatDir, RoleAgent.SuffixeVerrou(sessionSecondaire));

        if (!Instance.EstPremiere)
        {
            Instance.ReveillerInstanceEnCours(DemandeSalon(args));
            Instance.Dispose();
            return 0;
        }
        try
        {
            BuildAvaloniaApp().StartWithClassicDesktopLifetime(args);
        }
        finally
        {
            Instance.Dispose();
        }
        return 0;
    }

    internal static Interface.ModeApplication Mode { get; private set; }

    /// <summary>Démarrage réduit (`--interface --silencieux` par l'AutoStart) : la fenêtre reste cachée.</summary>
    internal static bool DemarrageReduit { get; private set; }

    private static int LancerInterface(string[] args)
    {
        DemarrageReduit = Interface.ChoixMode.DemarrageReduit(args);

        int sessionCourante = OperatingSystem.IsWindows() ? SessionsWindows.SessionCourante() : 0;
        if (OperatingSystem.IsWindows() && sessionCourante > 0 && sessionCourante != SessionsWindows.SessionConsole())
        {
            // L'Interface d'une session non-console est l'Interface de l'utilisateur de
            // cette session.
            RoleAgent.SessionSecondaire = sessionCourante;
        }

        // Remplacement d'une instance précédente (`--pid N`) : on attend sa sortie avant
        // de prendre le verrou.
        if (Interface.ChoixMode.PidRemplace(args) is int pidRemplace)
        {
            AttendreFin(pidRemplace, TimeSpan.FromSeconds(15));
        }
        Instance = InstanceUnique.Acquerir(
            Controller.Core.Reglages.ControllerStateDirectories.Resoudre(),
            $".interface.s{sessionCourante}");

        if (!Instance.EstPremiere)
        {
            // Un lancement apparent est une demande explicite (icône, clic droit) ; le
            // silencieux ne remonte que sur demande Salon.
            if (!DemarrageReduit || DemandeSalon(args))
            {
                Instance.ReveillerInstanceEnCours(DemandeSalon(args));
            }
            Instance.Dispose();
            return 0;
        }
        try
        {
            BuildAvaloniaApp().StartWithClassicDesktopLifetime(args);
        }
        finally
        {
            Instance.Dispose();
        }
        return 0;
    }

    /// <summary>
    /// Attend la sortie du processus remplacé (`--pid N`), au plus <paramref name="delai"/>.
    /// Hors plage, déjà sorti ou sans droit pour l'observer : la suite continue immédiatement.
    /// </summary>
    private static void AttendreFin(int pid, TimeSpan delai)
    {
        try
        {
            using Process processus = Process.GetProcessById(pid);
            processus.WaitForExit(delai);
        }
        catch (Exception ex) when (ex is ArgumentException or InvalidOperationException
                                 or System.ComponentModel.Win32Exception)
        {
            // Pid hors plage (ArgumentException), processus déjà sorti ou inobservable
            // (InvalidOperationException), OpenProcess refusé (Win32Exception) :
            // aucune cession à attendre.
        }
    }

    internal static bool DemandeSalon(string[] args)
        => args.Contains("--salon", StringComparer.OrdinalIgnoreCase);

    /// <summary>Le verrou d'instance unique de ce processus.</summary>
    internal static InstanceUnique? Instance { get; private set; }

    private static int AfficherIdentifiant()
    {
        try
        {
            HostStateStore store = new();
            Console.WriteLine(store.ChargerOuCreer().MachineId);
            return 0;
        }
        catch (Exception ex)
        {
            Console.Error.WriteLine("Impossible de lire l'identité : " + ex.Message);
            return 1;
        }
    }

    private static int DefinirMotDePasse(string? motDePasse)
    {
        if (string.IsNullOrWhiteSpace(motDePasse))
        {
            Console.Error.WriteLine("Usage : --mot-de-passe <mot de passe>");
            return 1;
        }
        try
        {
            using HostIdentity identity = new(new HostStateStore());
            identity.DefinirMotDePasseFixe(motDePasse);
            Console.WriteLine("Mot de passe permanent posé pour " + identity.MachineId + ".");
            return 0;
        }
        catch (Exception ex)
        {
            Console.Error.WriteLine("Impossible de poser le mot de passe : " + ex.Message);
            return 1;
        }
    }

    /// <summary>
    /// Branche l'uinput, balaie des valeurs, des boutons et des vibrations, puis débranche.
    /// À lancer avec un observateur de la manette (jstest-gtk, fftest).
    /// Aucune socket, aucune session, aucune identité touchées.
    /// </summary>
    private static int TesterManetteVirtuelle()
    {
        if (!OperatingSystem.IsLinux())
        {
            Console.Error.WriteLine("--manette-test : Linux seulement (sous Windows, Paramètres → Manette).");
            return 1;
        }
        BusUinput bus = new(NullLogger.Instance);
        Manette.IManetteVirtuelle? manette = bus.Brancher(out string raison);
        try
        {
            if (manette == null)
            {
                Console.Error.WriteLine("Manette virtuelle impossible : " + raison);
                return 1;
            }
            manette.Vibration += (gros, petit) => Console.WriteLine($"Vibration demandée : fort {gros}, faible {petit}");
            Console.WriteLine("Manette Xbox 360 virtuelle branchée (voir /proc/bus/input/devices) ; animation pendant 20 s…");
            for (int etape = 0; etape < 200; etape++)
            {
                bool A = etape / 10 % 2 == 0;
                short axe = (short)(Math.Sin(etape / 10d) * 30000d);
                // A et la croix vers le haut par intermittence, oscillation lente du stick gauche.
                manette.Envoyer(new ManetteMessage(0, true,
                    A ? BoutonManette.A | BoutonManette.Haut : 0, (byte)(A ? 255 : 0), 0, axe, axe, 0, 0));
                Thread.Sleep(100);
            }
            manette.Envoyer(ManetteMessage.Debranchee(0));
            Console.WriteLine("Fin du test.");
            return 0;
        }
        finally
        {
            manette?.Dispose();
        }
    }

    /// <summary>Inventaire des sessions (`--sessions`).</summary>
    private static int AfficherSessions()
    {
        if (!OperatingSystem.IsWindows())
        {
            Console.Error.WriteLine("Sessions Windows : seulement sous Windows.");
            return 1;
        }
        foreach (SessionBureau session in SessionsWindows.Rejoignables())
        {
            Console.WriteLine(
                $"{session.Id,5}  {(session.Genre == GenreSession.Console ? "console" : "rdp    ")}  " +
                $"{(string.IsNullOrEmpty(session.Utilisateur) ? "(écran de connexion)" : session.Utilisateur)}" +
                $"{(session.Deconnectee ? "  déconnectée" : "")}{(session.Courante ? "  *" : "")}");
        }
        return 0;
    }

    /// <summary>
    /// Inventaire des sources de jeux d'un hôte (`--bibliotheque`) sans serveur ni session :
    /// ce que la télécommande montrera, avec les jaquettes résolues.
    /// </summary>
    private static int AfficherBibliotheque()
    {
        Lanceur.BibliothequeHote bibliotheque;
        if (OperatingSystem.IsWindows())
        {
            // Même inventaire que l'Interface, avec la réduction de jaquettes Windows.
            bibliotheque = new(
                Lanceur.InventaireWindows.Sources(),
                new Lanceur.Jaquettes(new Lanceur.ReductionJaquetteWindows()));
        }
        else if (OperatingSystem.IsLinux())
        {
            bibliotheque = new(SalonLinux.Sources(), new Lanceur.Jaquettes(new ReductionJaquetteSkia()));
        }
        else
        {
            Console.Error.WriteLine("Bibliothèque : seulement sous Windows et Linux.");
            return 1;
        }
        bibliotheque.Actualiser(forcer: true);
        foreach (Lanceur.BilanSource bilan in bibliotheque.Bilan)
        {
            Console.WriteLine(bilan.Erreur == null
                ? $"{bilan.Source} : {bilan.Jeux} entrée(s)"
                : $"{bilan.Source} : illisible ({bilan.Erreur})");
        }
        Console.WriteLine();
        foreach (Lanceur.JeuInventorie jeu in bibliotheque.Jeux)
        {
            string action = jeu.Action switch
            {
                Lanceur.LancementUri uri => uri.Uri,
                Lanceur.LancementProgramme p => (p.Executable + " " + p.Arguments).TrimEnd(),
                _ => "(affiche le bureau)",
            };
            Console.WriteLine($"{jeu.Id,-34} {jeu.Titre}");
            Console.WriteLine($"{"",-34} jaquette : {jeu.Jaquette ?? "aucune"} · lancement : {action}");
        }
        Console.WriteLine();
        Console.WriteLine($"{bibliotheque.Jeux.Count} entrée(s), version {bibliotheque.Version:x8}");
        return 0;
    }

    /// <summary>
    /// Modes d'affichage d'un écran sous Windows (`--modes-affichage [sélecteur]`) : les
    /// modes que Windows accepte réellement et, pour un écran demandé (1920x1080@60 par
    /// défaut), la résolution assortie choisie.
    /// </summary>
    private static int AfficherModesAffichage(string? ecranTexte)
    {
        if (!OperatingSystem.IsWindows())
        {
            Console.Error.WriteLine("Modes d'affichage : seulement sous Windows.");
            return 1;
        }
        Lanceur.EcranControleur controleur = new(1920, 1080, 60);
        if (ecranTexte is not null && !ecranTexte.StartsWith("--", StringComparison.Ordinal))
        {
            string[] morceaux = ecranTexte.Split('@');
            string[] dims = morceaux[0].Split('x', 'X', '×');
            if (dims.Length != 2
                || !int.TryParse(dims[0], out int largeur)
                || !int.TryParse(dims[1], out int hauteur)
                || (morceaux.Length > 1 && !int.TryParse(morceaux[1], out _)))
            {
                Console.Error.WriteLine("Écran attendu sous la forme 1920x1080 ou 1920x1080@60.");
                return 1;
            }
            controleur = new(
                largeur,
                hauteur,
                morceaux.Length > 1 ? int.Parse(morceaux[1], System.Globalization.CultureInfo.InvariantCulture) : null);
        }
        Lanceur.AffichageEcranWindows affichage = new(null);
        using WindowsScreenCapturer capture = new(null);
        foreach (MonitorInfo moniteur in capture.EnumererMoniteurs())
        {
            string? peripherique = affichage.Peripherique(moniteur);
            Console.WriteLine($"Écran #{moniteur.Index} {moniteur.Width}x{moniteur.Height} @({moniteur.X},{moniteur.Y})"
                + (moniteur.IsPrimary ? " principal" : "") + $" : {peripherique ?? "périphérique introuvable"}");
            if (peripherique is null)
            {
                continue;
            }
            Lanceur.ModeAffichage? actuel = affichage.ModeActuel(peripherique);
            IReadOnlyList<Lanceur.ModeAffichage> modes = affichage.Modes(peripherique);
            Console.WriteLine($"  actuel : {actuel?.ToString() ?? "illisible"}" + (actuel is { } m ? $" ({m.Bits} bits)" : "") + $" · {modes.Count} mode(s)");
            foreach (var groupe in modes
                .Where(m => !m.Entrelace)
                .GroupBy(m => (m.Largeur, m.Hauteur))
                .OrderByDescending(g => g.Key.Largeur * g.Key.Hauteur))
            {
                Console.WriteLine($"    {groupe.Key.Largeur}x{groupe.Key.Hauteur} : "
                    + string.Join(", ", groupe.Select(m => m.Frequence).Distinct().Order()) + " Hz");
            }
            Lanceur.ModeAffichage? cible = actuel is { } depart
                && Lanceur.ChoixModeAffichage.Choisir(modes, depart, controleur) is { } retenue
                    ? retenue
                    : null;
            string retenueTexte = cible is { } trouvee
                ? trouvee.ToString()
                : actuel is null ? "mode actuel illisible" : "rien à changer";
            Console.WriteLine($"  résolution assortie pour un écran {controleur} : {retenueTexte}");
        }
        return 0;
    }

    /// <summary>
    /// Sondage des encodeurs H.264, H.265 et AV1 (`--encodeurs`) : chacun est essayé,
    /// un refus est affiché avec sa raison.
    /// </summary>
    private static int TesterEncodeurs()
    {
        if (!FFmpegChargement.TenterChargement())
        {
            Console.WriteLine("FFmpeg introuvable : " + FFmpegChargement.DernierEchec);
            return 1;
        }
        Console.OutputEncoding = System.Text.Encoding.UTF8;
        Console.WriteLine($"FFmpeg {FFmpegChargement.Version} ({AppContext.BaseDirectory})");
        bool nvencReserveAuDriver = false;
        foreach (string codec in EncodeurH264.CodecsParPreference
            .Concat(EncodeurH264.CodecsH265ParPreference)
            .Concat(EncodeurH264.CodecsAv1ParPreference))
        {
            string? erreur = Task.Run(() => EncodeurH264.Tester(codec)).GetAwaiter().GetResult();
            Console.WriteLine(erreur == null ? $"  OK         {codec}" : $"  REFUSÉ     {codec} : {erreur}");
            nvencReserveAuDriver |= erreur != null && codec.EndsWith("_nvenc", StringComparison.Ordinal)
                && !codec.StartsWith("av1_", StringComparison.Ordinal);
        }
        if (nvencReserveAuDriver)
        {
            Console.WriteLine();
            Console.WriteLine("NVENC refusé. Pistes : « nvenc API version » / « minimum required Nvidia driver » = pilote NVIDIA trop ancien pour cette build de FFmpeg (le mettre à jour depuis nvidia.com) ; « Cannot load nvcuda.dll » = pas de pilote NVIDIA chargé ; « No capable devices found » / « OpenEncodeSessionEx failed » = carte désactivée (Gestionnaire de périphériques, BIOS en graphique intégré seul) ou sans NVENC. Version du pilote : nvidia-smi.");
        }
        return 0;
    }

    /// <summary>Bureau d'entrée courant (`--bureau`) : nom complet ou code d'erreur Win32.</summary>
    private static int AfficherBureau()
    {
        if (!OperatingSystem.IsWindows())
        {
            Console.Error.WriteLine("Bureau : seulement sous Windows.");
            return 1;
        }
        (string? nom, int ouvertureCode, int winlogonCode) = BureauWin32.NomBureauEntree();
        Console.WriteLine("Processus : " + WindowsDesktopTracker.DécrireProcessus());
        Console.WriteLine(nom != null
            ? $"Bureau d'entrée : « {nom} »"
            : $"Bureau d'entrée : inaccessible (OpenInputDesktop code {ouvertureCode}"
              + (winlogonCode != 0 ? $", OpenDesktop(« Winlogon ») code {winlogonCode}" : "") + ")");
        return 0;
    }

    /// <summary>
    /// Sessions annoncées par `--sessions-simulees` : la console (session 1), plus, pour
    /// chaque autre identifiant donné, un bureau à distance (RDP) fictif. Sert à simuler un
    /// ordinateur avec plusieurs sessions sans ouvrir de vraies sessions Windows.
    /// </summary>
    internal static IReadOnlyList<SessionBureau> SessionsSimulees(string spec, int? sessionSecondaire)
    {
        List<SessionBureau> sessions = new() { new SessionBureau(1, GenreSession.Console, "", sessionSecondaire is null, false) };
        foreach (string element in spec.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            string[] morceaux = element.Split(':', 2);
            if (RoutesRelais.TryLireSession(morceaux[0], out int id) && id != 1)
            {
                sessions.Add(new SessionBureau((uint)id, GenreSession.BureauADistance, morceaux.Length > 1 ? morceaux[1] : "simule", sessionSecondaire == id, false));
            }
        }
        return sessions;
    }

    private static int Simuler(string[] args)
    {
        string? motDePasseArg = LireValeurOption(args, "--password") ?? Environment.GetEnvironmentVariable("RALNERO_SIMUL_MOT_DE_PASSE");
        int port = int.TryParse(LireValeurOption(args, "--port"), out int p) ? p : 5000;
        string serveurUrl = LireValeurOption(args, "--server") ?? $"http://127.0.0.1:{port}";
        double perte = double.TryParse(LireValeurOption(args, "--perte"),
            System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out double pourcent)
            ? Math.Clamp(pourcent, 0, 100) / 100d : 0d;
        string stateDir = Environment.GetEnvironmentVariable("RALNERO_STATE_DIR")
            ?? Path.Combine(Path.GetTempPath(), "RalneRo-simule");

        // `--session N` travaille sur SA route (`/agent/<N>`). Sans lui, la simulation
        // part sur `/agent`.
        int? sessionSecondaire = SessionsWindows.LireArgument(args);
        // `--sessions-simulees` fournit les autres sessions annoncées, comme SessionsWindows
        // pour un véritable agent.
        string? sessionsSimulees = LireValeurOption(args, "--sessions-simulees");

        HostIdentity identity = new(new HostStateStore(stateDir));
        identity.AppliquerEtEnregistrer(identity.Etat with
        {
            ServeurUrl = serveurUrl,
            MachineName = "MachineSimulee",
        });
        // Mot de passe fixe facultatif, pour la connexion depuis le Contrôleur.
        if (!string.IsNullOrEmpty(motDePasseArg)) identity.DefinirMotDePasseFixe(motDePasseArg);

        ConsoleLogger logger = new("simulate");
        StreamingEngine engine = new(identity, new StreamingOptions
        {
            // Image synthétique pour tester côté Contrôleur sans bureau réel.
            Capturer = new SyntheticScreenCapturer(1920, 1080),
            Entree = new EntreeSimulateurJournalisee(logger),
            Logger = logger,
            SessionWindows = sessionSecondaire,
            FournisseurSessions = sessionsSimulees is null ? null : () => SessionsSimulees(sessionsSimulees, sessionSecondaire),
            FabriquePriseUdp = perte > 0 ? () => new Transport.Simulation.PriseAvecPertes(
                new Transport.PriseUdp(0, true), perte, 4242) : null,
        });

        Console.WriteLine("RalneRo Host — mode simulation (aucune entrée injectée)");
        Console.WriteLine($"  Dossier d'état : {stateDir}");
        Console.WriteLine($"  ID machine     : {identity.MachineId}");
        Console.WriteLine($"  Mot de passe   : {(string.IsNullOrEmpty(motDePasseArg) ? "(aucun — posez-en un ou lancez avec --password)" : motDePasseArg)}");
        Console.WriteLine($"  Serveur        : {serveurUrl}   (Ctrl+C pour quitter)");
        if (sessionSecondaire is { } sessionDemandee)
        {
            Console.WriteLine($"  Session        : Bureau à distance {sessionDemandee} (route /agent/{sessionDemandee})");
        }
        if (perte > 0)
        {
            Console.WriteLine($"  Pertes UDP     : {perte:P0} des datagrammes émis jetés (diagnostic)");
        }

        using ManualResetEventSlim arret = new();
        Console.CancelKeyPress += (_, e) =>
        {
            e.Cancel = true;
            arret.Set();
        };

        engine.Start();
        arret.Wait();
        engine.Dispose();
        identity.Dispose();
        Console.WriteLine("Simulation arrêtée.");
        return 0;
    }

    private static string? LireValeurOption(string[] args, string option)
    {
        for (int i = 0; i < args.Length; i++)
        {
            if (args[i].Equals(option, StringComparison.OrdinalIgnoreCase) && i + 1 < args.Length)
            {
                return args[i + 1];
            }
            if (args[i].StartsWith(option + "=", StringComparison.OrdinalIgnoreCase))
            {
                return args[i][(option.Length + 1)..];
            }
        }
        return null;
    }

    // ------------------------------------------------- Interface graphique

    /// <summary>
    /// Sous Windows, l'adaptateur d'interface complète la configuration d'Avalonia ;
    /// ailleurs, le constructeur reste tel quel.
    /// </summary>
    private static AppBuilder ChoisirAdaptateur(AppBuilder constructeur)
    {
        if (!OperatingSystem.IsWindows())
        {
            return constructeur;
        }
        return Controle.AdaptateurInterface.Configurer(constructeur);
    }

    public static AppBuilder BuildAvaloniaApp() =>
        ChoisirAdaptateur(
                AppBuilder.Configure<App>()
                    // Classe de fenêtre X11 : « ralnero », la même racine que le nom de
                    // l'application de bureau (.desktop).
                    .With(new X11PlatformOptions { WmClass = "ralnero" })
                    .UsePlatformDetect())
            .WithInterFont()
            .LogToTrace();
}
