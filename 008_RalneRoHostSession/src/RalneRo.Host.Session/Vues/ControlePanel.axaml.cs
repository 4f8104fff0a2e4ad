using System.Collections.ObjectModel;
using RalneRo.Controller.Client;
using RalneRo.Controller.Core.Carnet;
using RalneRo.Controller.Core.Comptes;
using RalneRo.Controller.Core.Machines;
using RalneRo.Controller.Core.Reglages;
using RalneRo.Controller.Core.Session;
using RalneRo.Host.Session.Controle;
using RalneRo.Host.Session.Identity;
using RalneRo.Protocol;
using RalneRo.Protocol.Comptes;
using RalneRo.Protocol.Decouverte;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Threading;

namespace RalneRo.Host.Session.Vues;

/// <summary>
/// Panneau de connexion : saisie d'un identifiant ou d'une adresse IP du réseau local, choix
/// d'un serveur personnalisé et carnet de machines (récents, favoris, carnet, machines).
/// </summary>
public partial class ControlePanel : UserControl
{
    /// <summary>
    /// Durée pendant laquelle une liste locale reste prise en compte avant de laisser place aux
    /// seuls résultats du serveur.
    /// </summary>
    private static readonly TimeSpan DureeVieLocaux = TimeSpan.FromSeconds(90);

    /// <summary>
    /// Délai minimal avant qu'un retour sur l'onglet Machines ne relance une recherche.
    /// </summary>
    private static readonly TimeSpan DelaiNouvelleRecherche = TimeSpan.FromSeconds(10);

    /// <summary>
    /// Intervalle de relecture des présences pendant que le panneau reste affiché.
    /// </summary>
    private static readonly TimeSpan PeriodePresences = TimeSpan.FromSeconds(30);

    /// <summary>
    /// Intervalle minimal laissé avant qu'une relecture déclenchée par la seule <i>réactivation</i>
    /// de la fenêtre ne soit accordée.
    /// </summary>
    private static readonly TimeSpan DelaiRelectureActivation = TimeSpan.FromSeconds(5);

    private readonly ReglagesStore _reglages = new();
    private readonly CarnetStore _carnet = new();
    private readonly MachineListClient _api = new();
    private readonly ObservableCollection<CarteMachine> _cartes = new();

    private List<ProfilMachine> _machinesServeur = [];
    private IReadOnlyList<PosteDecouvert> _postesLocaux = [];
    private DateTime _rechercheLocaleUtc = DateTime.MinValue;
    private Onglet _onglet = Onglet.Recents;
    private CancellationTokenSource? _jetonListe;
    private bool _synchronisationEnCours;
    /// <summary>Compte dont les fiches sont déjà synchronisées.</summary>
    private int? _compteSynchronise;
    private DateTime _dernierePresenceUtc = DateTime.MinValue;

    public ControlePanel()
    {
        InitializeComponent();
        CartesList.ItemsSource = _cartes;

        // The controller setting takes precedence. The host's stored server is only the fallback.
        var pref = _reglages.Charger().ServeurUrl ?? new HostStateStore().ChargerSansCreer()?.ServeurUrl;
        var perso = ServeurRelais.Personnalise(pref);
        ServeurBox.Text = perso;
        ServeurPersonnaliseCheck.IsChecked = perso.Length > 0;
        AfficherServeurPersonnalise();
        // Subscribed after the initial `IsChecked` is set, so loading the panel never saves an
        // empty server or starts a reload.
        ServeurPersonnaliseCheck.IsCheckedChanged += SurBasculeServeurPersonnalise;

        ConnecterButton.Click += async (_, _) => await ConnecterAsync(IdBox.Text, null);
        BrancherSalon();

        IdBox.KeyDown += async (_, e) =>
        {
            if (e.Key == Key.Enter)
            {
                await ConnecterAsync(IdBox.Text, null);
            }
        };

        EnregistrerServeurButton.Click += SurEnregistrerServeur;

        BrancherPresences();

        OngletRecents.Click += (_, _) => ChoisirOnglet(Onglet.Recents);
        OngletFavoris.Click += (_, _) => ChoisirOnglet(Onglet.Favoris);
        OngletCarnet.Click += (_, _) => ChoisirOnglet(Onglet.Carnet);
        OngletMachines.Click += (_, _) => ChoisirOnglet(Onglet.Machines);
        RechercheBox.TextChanged += (_, _) => Remplir();
        AjouterButton.Click += async (_, _) => await FicheAsync(null, null);
        EtatVideButton.Click += async (_, _) => await FicheAsync(null, null);
        RafraichirButton.Click += async (_, _) => await RechargerMachinesAsync();

        Loaded += async (_, _) =>
        {
            // Selecting the tab first shows the carnet right away. The silent reload and the
            // account sync then follow in sequence.
            ChoisirOnglet(Onglet.Recents);
            await RechargerMachinesAsync(silencieux: true);
            await SynchroniserCarnetAsync();
        };

        // Account changes are replayed through the UI dispatcher before touching controls. The
        // subscription is dropped on Unloaded.
        Action surCompte = () => Dispatcher.UIThread.Post(() => _ = SynchroniserCarnetAsync());
        GestionCompte.Courant.Change += surCompte;
        Unloaded += (_, _) => GestionCompte.Courant.Change -= surCompte;
    }

    /// <summary>
    /// Vrai tant que la découverte sur le réseau local est autorisée.
    /// </summary>
    public Func<bool>? DecouverteLocaleActive { get; set; }

    /// <summary>Identifiant attribué à <i>ce</i> poste hôte.</summary>
    public Func<string>? IdPropre { get; set; }

    /// <summary>
    /// Liste à afficher : la réponse du serveur, complétée des postes trouvés sur le réseau
    /// local. Une recherche locale trop ancienne est oubliée au lieu d'être présentée comme fiable.
    /// </summary>
    private IReadOnlyList<ProfilMachine> MachinesConnues()
    {
        // A local list older than 90 seconds is dropped here, so it is no longer merged. Example:
        // found at 12:00:00, ignored from 12:01:30 on.
        if (_postesLocaux.Count > 0 && DateTime.UtcNow - _rechercheLocaleUtc > DureeVieLocaux)
        {
            _postesLocaux = Array.Empty<PosteDecouvert>();
        }

        return SelectionMachines.FusionnerLocaux(_machinesServeur, _postesLocaux, IdPropre?.Invoke());
    }

    /// <summary>
    /// Découverte sur le réseau local, exécutée hors du thread d'interface. Une annulation ou une
    /// erreur réseau laisse simplement la liste serveur seule.
    /// </summary>
    private async Task<IReadOnlyList<PosteDecouvert>?> RechercherLocauxAsync(bool chercher, CancellationToken ct)
    {
        // Null means "no search made": `PoserLocaux` then keeps the old list and timestamp. An
        // empty array replaces the list and restarts the 90-second window.
        if (!chercher)
        {
            return null;
        }

        // Only an explicit false disables discovery. A null delegate counts as allowed.
        if (DecouverteLocaleActive?.Invoke() == false)
        {
            return Array.Empty<PosteDecouvert>();
        }

        try
        {
            return await Task.Run(() => RechercheReseauLocal.RechercherAsync(null, null, ct), ct);
        }
        catch (Exception ex) when (ex is OperationCanceledException or System.Net.Sockets.SocketException)
        {
            // Cancellation or a socket error returns null, so the previously discovered posts stay
            // in place.
            return null;
        }
    }

    private string ServeurCourant =>
        ServeurRelais.Resoudre(ServeurPersonnaliseCheck.IsChecked == true ? ServeurBox.Text : null);

    /// <summary>
    /// Serveur enregistré dans les réglages du contrôleur, à défaut celui de l'hôte.
    /// </summary>
    public static string ServeurDuControleur()
    {
        var url = new ReglagesStore().Charger().ServeurUrl ?? new HostStateStore().ChargerSansCreer()?.ServeurUrl;
        return ServeurRelais.Resoudre(url);
    }

    /// <summary>
    /// Récupère les fiches conservées côté serveur pour le compte ouvert.
    /// </summary>
    private async Task SynchroniserCarnetAsync()
    {
        var gestion = GestionCompte.Courant;
        // Re-entry guard. With no account open, `_compteSynchronise` becomes null, so the next
        // login shows the sync message again.
        if (_synchronisationEnCours || gestion.Compte is not { } compte)
        {
            _compteSynchronise = gestion.Compte?.Id;
            return;
        }

        _synchronisationEnCours = true;
        try
        {
            // The whole synchronisation is capped at 30 seconds.
            using var annulation = new CancellationTokenSource(TimeSpan.FromSeconds(30));
            // A null result refreshes nothing and leaves `_compteSynchronise` unchanged.
            if (await gestion.SynchroniserCarnetAsync(_carnet, annulation.Token) is { } total)
            {
                Remplir();
                // The message is shown only on the first successful sync for a given account.
                if (_compteSynchronise != compte.Id)
                {
                    Info(gestion.CoffreOuvert
                        ? $"Carnet synchronisé avec votre compte ({total} poste(s)), mots de passe compris."
                        : $"Carnet synchronisé avec votre compte ({total} poste(s)). Reconnectez-vous "
                        + "au compte pour synchroniser aussi les mots de passe.");
                }
                _compteSynchronise = compte.Id;
            }
        }
        finally
        {
            // Reset in `finally` so that a failed sync does not block every later one.
            _synchronisationEnCours = false;
        }
    }

    // Le chiffrement et l'envoi au serveur vivent dans GestionCompte.
    private Task PousserFicheAsync(string machineId, bool motDePasseChange = false) =>
        GestionCompte.Courant.PousserFicheAsync(_carnet, machineId, motDePasseChange);

    private void ChoisirOnglet(Onglet onglet)
    {
        _onglet = onglet;
        foreach (var bouton in new[] { OngletRecents, OngletFavoris, OngletCarnet, OngletMachines })
        {
            bouton.Classes.Set("actif", bouton == (onglet switch
            {
                Onglet.Recents => OngletRecents,
                Onglet.Favoris => OngletFavoris,
                Onglet.Carnet => OngletCarnet,
                _ => OngletMachines,
            }));
        }
        RafraichirButton.IsVisible = onglet == Onglet.Machines;
        Remplir();

        // L'onglet Machines relance la recherche si la précédente date de plus de
        // DelaiNouvelleRecherche et qu'aucune n'est en cours.
        if (onglet == Onglet.Machines
            && _jetonListe is null
            && DateTime.UtcNow - _rechercheLocaleUtc > DelaiNouvelleRecherche)
        {
            RechargerMachinesAsync(silencieux: true);
        }
    }

    private List<CarteMachine> CalculerCartes()
    {
        var machines = MachinesConnues();
        var online = machines
            .GroupBy(m => m.MachineId, StringComparer.Ordinal)
            .ToDictionary(g => g.Key, g => g.Any(m => m.Online), StringComparer.Ordinal);

        IEnumerable<CarteMachine> cartes = _onglet switch
        {
            Onglet.Recents => _carnet.Recents().Select(e => CarteMachine.DepuisCarnet(e, online)),
            Onglet.Favoris => _carnet.Favoris().Select(e => CarteMachine.DepuisCarnet(e, online)),
            Onglet.Carnet => _carnet.Tous().Select(e => CarteMachine.DepuisCarnet(e, online)),
            Onglet.Machines => CartesMachines(machines, online),
            _ => [],
        };

        var recherche = RechercheBox.Text?.Trim() ?? "";
        if (recherche.Length > 0)
        {
            // The search matches the id or the name, case-insensitively, after trimming.
            cartes = cartes.Where(c => c.MachineId.Contains(recherche, StringComparison.OrdinalIgnoreCase)
                                       || c.Nom.Contains(recherche, StringComparison.OrdinalIgnoreCase));
        }

        return cartes.ToList();
    }

    /// <summary>
    /// Reporte l'état en ligne sur les cartes déjà affichées quand l'ensemble reste le même ;
    /// sinon la liste est reconstruite.
    /// </summary>
    private void AppliquerPresences()
    {
        var nouvelles = CalculerCartes();
        // Same count with the same id and name in the same order: the existing card objects are
        // kept and only their state is copied. Anything else rebuilds the list.
        if (nouvelles.Count != _cartes.Count
            || !nouvelles.Zip(_cartes).All(p => p.First.MachineId == p.Second.MachineId && p.First.Nom == p.Second.Nom))
        {
            Remplir();
            return;
        }
        for (int i = 0; i < nouvelles.Count; i++)
        {
            _cartes[i].ReprendreEtat(nouvelles[i]);
        }
    }

    private void Remplir()
    {
        var cartes = CalculerCartes();
        var recherche = RechercheBox.Text?.Trim() ?? "";

        _cartes.Clear();
        foreach (var c in cartes)
        {
            _cartes.Add(c);
        }

        EtatVidePanel.IsVisible = _cartes.Count == 0;
        EtatVideText.Text = recherche.Length > 0
            ? $"Aucun résultat pour « {recherche} »."
            : _onglet switch
            {
                Onglet.Favoris => "Aucun favori. Épinglez une machine depuis le menu ⋮ de sa carte.",
                Onglet.Machines => DecouverteLocaleActive?.Invoke() == false
                    ? "Aucune machine découverte sur votre réseau ni mémorisée. La découverte sur "
                        + "le réseau local est désactivée (Paramètres → Sécurité → Réseau local)."
                    : "Aucune machine découverte sur votre réseau ni mémorisée. Vérifiez l'adresse "
                        + "du serveur et qu'il est démarré.",
                _ => "Aucune machine mémorisée. Connectez-vous par identifiant ou ajoutez une "
                     + "fiche au carnet.",
            };
        // The add button is hidden while searching and on the Machines tab.
        EtatVideButton.IsVisible = recherche.Length == 0 && _onglet != Onglet.Machines;
    }

    /// <summary>
    /// Onglet Machines : les machines connues, en ligne d'abord, un seul poste par identifiant
    /// (choix partagé via SelectionMachines), puis les fiches du carnet restées seules.
    /// </summary>
    private IEnumerable<CarteMachine> CartesMachines(
        IReadOnlyList<ProfilMachine> machines, IReadOnlyDictionary<string, bool> enLigne)
    {
        // Lu une seule fois : sert au regroupement et aux fiches restées seules.
        var carnet = _carnet.Tous().ToList();
        var (uniques, seuls) = SelectionMachines.Choisir(
            machines.OrderByDescending(m => m.Online).ThenBy(m => m.MachineId, StringComparer.Ordinal),
            carnet.Select(e => e.MachineId));
        // Ids of carnet entries that no server machine covered, compared ordinally.
        var carnetSeul = new HashSet<string>(seuls, StringComparer.Ordinal);

        return uniques.Select(m => CarteMachine.DepuisMachine(m, true))
            .Concat(carnet.Where(e => carnetSeul.Contains(e.MachineId))
                .Select(e => CarteMachine.DepuisCarnet(e, enLigne)));
    }

    /// <summary>
    /// Relit périodiquement les présences tant que le panneau est affiché, ainsi qu'à chaque
    /// réactivation de la fenêtre, au plus une fois par <see cref="DelaiRelectureActivation"/>.
    /// </summary>
    private void BrancherPresences()
    {
        var minuteur = new DispatcherTimer { Interval = PeriodePresences };
        // The timer passes `MinValue`, so only a running reload or a hidden window stops it.
        minuteur.Tick += (_, _) => RelirePresencesSiVisible(DateTime.MinValue);

        void SurActivation(object? sender, EventArgs e) =>
            RelirePresencesSiVisible(DateTime.UtcNow - DelaiRelectureActivation);

        Window? fenetre = null;
        AttachedToVisualTree += (_, _) =>
        {
            minuteur.Start();
            // The window is kept so that detaching unsubscribes from the same window it subscribed
            // to.
            fenetre = TopLevel.GetTopLevel(this) as Window;
            if (fenetre is not null)
            {
                fenetre.Activated += SurActivation;
            }
        };
        DetachedFromVisualTree += (_, _) =>
        {
            minuteur.Stop();
            if (fenetre is not null)
            {
                fenetre.Activated -= SurActivation;
                fenetre = null;
            }
        };
    }

    /// <summary>
    /// Rechargement silencieux quand aucune liste n'est en cours et que la fenêtre est visible et
    /// non réduite. <see cref="DateTime.MinValue"/> veut dire « sans garde » ; sinon la relecture
    /// est écartée si une lecture plus récente que <paramref name="avantUtc"/> a eu lieu.
    /// </summary>
    private void RelirePresencesSiVisible(DateTime avantUtc)
    {
        // `DateTime.MinValue` skips the time guard. Otherwise a read newer than `avantUtc` wins.
        // Example: last read at 12:00:03, activation at 12:00:06, so `avantUtc` is 12:00:01 and
        // the relecture is skipped. A reload already running always wins.
        if (_jetonListe is not null || (avantUtc != DateTime.MinValue && _dernierePresenceUtc > avantUtc))
        {
            return;
        }

        var fenetre = TopLevel.GetTopLevel(this);
        // Only a visible, non-minimised `Window` qualifies; any other top level skips the read.
        if (fenetre is not Window { IsVisible: true, WindowState: not WindowState.Minimized })
        {
            return;
        }

        RechargerMachinesAsync(silencieux: true, periodique: true);
    }

    /// <summary>
    /// Relit les machines du serveur (fiches du carnet comprises) et, en parallèle, les postes du
    /// réseau local. Une relecture en cours cède la place à la nouvelle. <paramref name="periodique"/>
    /// reporte seulement l'état en ligne sur les cartes affichées ; <paramref name="silencieux"/>
    /// tait le bilan.
    /// </summary>
    private async Task RechargerMachinesAsync(bool silencieux = false, bool periodique = false)
    {
        // Cancelling the earlier reload is enough to retire it. Its own `finally` sees a different
        // token in the field and leaves it alone.
        _jetonListe?.Cancel();
        // The 15-second limit covers both the server call and the local search, since both run
        // under this token.
        var jeton = new CancellationTokenSource(TimeSpan.FromSeconds(15));
        _jetonListe = jeton;
        if (!silencieux)
        {
            Info("Recherche des machines…");
        }

        try
        {
            // La relecture périodique ne sonde le réseau local que sur l'onglet Machines.
            var locaux = RechercherLocauxAsync(!periodique || _onglet == Onglet.Machines, jeton.Token);
            string? erreur = null;
            try
            {
                _machinesServeur = (await _api.ListerMachinesAsync(
                    ServeurCourant, _carnet.Tous().Select(e => e.MachineId), jeton.Token)).ToList();
            }
            catch (Exception ex) when (ex is HttpRequestException or ApiServeurException or OperationCanceledException
                                           or System.Text.Json.JsonException or UriFormatException)
            {
                // On failure `_machinesServeur` keeps its previous contents, and the list is still
                // refreshed with them.
                erreur = ex.Message;
            }

            var trouves = PoserLocaux(await locaux);
            // A newer reload has replaced this one in `_jetonListe`, so the display and the
            // summary are left to it. This check comes after `_machinesServeur` and the local list
            // have already been written.
            if (!ReferenceEquals(_jetonListe, jeton))
            {
                return;
            }

            // Set only once a reload has been applied, which is what the activation guard compares
            // against.
            _dernierePresenceUtc = DateTime.UtcNow;
            if (periodique)
            {
                AppliquerPresences();
            }
            else
            {
                Remplir();
            }

            if (!silencieux)
            {
                Info(erreur is null
                    ? $"{_machinesServeur.Count(m => m.Online)} machine(s) en ligne, {trouves} trouvée(s) sur le réseau local."
                    : $"Serveur injoignable ({erreur}). {trouves} machine(s) trouvée(s) sur le réseau local.",
                    erreur: erreur is not null);
            }
        }
        finally
        {
            // Clear the field only while it still holds this reload's token. Otherwise a newer
            // reload that is still running would lose its token, and `_jetonListe is null` would
            // then let yet another reload start alongside it.
            if (ReferenceEquals(_jetonListe, jeton))
            {
                _jetonListe = null;
            }
            jeton.Dispose();
        }
    }

    /// <summary>
    /// Adresse directe d'un poste trouvé récemment sur le réseau local et que le serveur
    /// n'annonce pas en ligne.
    /// </summary>
    private string? ServeurLocalPour(string id)
    {
        // A direct address is only offered inside the same 90-second window as the merged list.
        if (DateTime.UtcNow - _rechercheLocaleUtc > DureeVieLocaux)
        {
            return null;
        }

        var poste = _postesLocaux.FirstOrDefault(p => p.MachineId == id);
        // When the server reports the machine online, the relay is used instead of the local
        // address.
        if (poste is null || _machinesServeur.Any(m => m.MachineId == id && m.Online))
        {
            return null;
        }

        return AccesLocal.UrlServeur(poste.Adresse, AccesLocal.Port);
    }

    /// <summary>
    /// Retient les postes découverts et renvoie leur nombre, en écartant ce poste-ci.
    /// </summary>
    private int PoserLocaux(IReadOnlyList<PosteDecouvert>? postes)
    {
        if (postes is null)
        {
            return 0;
        }

        var propre = IdPropre?.Invoke();
        _postesLocaux = postes;
        // The timestamp moves only when a search actually returned, which also restarts the
        // Machines-tab delay.
        _rechercheLocaleUtc = DateTime.UtcNow;
        // The stored list still contains this post; only the returned count leaves it out.
        // `MachinesConnues` passes `IdPropre` to the merge separately.
        return postes.Count(p => p.MachineId != propre);
    }

    private void BrancherSalon()
    {
        SalonButton.Click += (_, _) => (Application.Current as App)?.OuvrirSalon();

        // The Salon button is re-evaluated every 2 seconds while the panel is attached, and once
        // right away on attach.
        var minuteur = new DispatcherTimer { Interval = TimeSpan.FromSeconds(2) };
        void ActualiserBoutonSalon()
        {
            SalonButton.IsVisible = (Application.Current as App)?.ModeSalonActif ?? false;
            var actif = GestionCompte.Courant.Droits.Permet("mode-jeu");
            SalonButton.IsEnabled = actif;
            ToolTip.SetTip(SalonButton, actif
                ? "Mode Salon : lanceur de jeux plein écran, à la manette "
                  + "(Ctrl + Alt + M pour son menu en jeu)"
                : SessionView.HorsLicence("Le Mode Salon"));
        }
        minuteur.Tick += (_, _) => ActualiserBoutonSalon();
        AttachedToVisualTree += (_, _) =>
        {
            ActualiserBoutonSalon();
            minuteur.Start();
        };
        DetachedFromVisualTree += (_, _) => minuteur.Stop();
    }

    /// <param name="idSaisi">
    /// Identifiant ou adresse IP d'un poste du réseau local.
    /// </param>
    /// <param name="nom">
    /// Nom à mémoriser dans le carnet.
    /// </param>
    private async Task ConnecterAsync(string? idSaisi, string? nom)
    {
        var id = (idSaisi ?? "").Trim();
        string? relaisLocal = null;
        // A typed IP is probed for 4 seconds. On success, `id` becomes the machine id the post
        // announces.
        if (AccesLocal.TryLireAdresse(id, out var urlLocale))
        {
            Info($"Recherche de RalneRo à l'adresse {id}…");
            using var joignable = new CancellationTokenSource(TimeSpan.FromSeconds(4));
            var info = await _api.PosteLocalAsync(urlLocale, joignable.Token);
            if (info is null)
            {
                Info($"Aucun RalneRo ne répond à l'adresse {id}. Vérifiez que le poste est allumé, "
                     + "qu'il est sur ce réseau local, que « Connexion par adresse IP » est "
                     + "activée dans ses Paramètres (Sécurité → Réseau local) et que son pare-feu "
                     + "laisse passer le port TCP 26997.", erreur: true);
                return;
            }

            id = info.MachineId;
            // Un nom fourni prime sur celui annoncé par le poste.
            nom ??= string.IsNullOrWhiteSpace(info.Nom) ? null : info.Nom;
            relaisLocal = urlLocale;
        }

        // Checked after the IP lookup, so an announced id must also be 9 ASCII digits.
        if (!EstIdValide(id))
        {
            Info("Saisissez un identifiant (9 chiffres) ou l'adresse IP d'un poste du réseau local.",
                erreur: true);
            return;
        }

        // Without a typed IP, a recently discovered local address may still take precedence over
        // the server.
        relaisLocal ??= ServeurLocalPour(id);
        var serveurUrl = relaisLocal ?? ServeurCourant;
        if (!EstUrlValide(serveurUrl))
        {
            Info("Url de serveur invalide (http:// ou https:// attendu).", erreur: true);
            return;
        }

        // La licence est vérifiée avant de demander le mot de passe.
        await GestionCompte.Courant.AssurerDroitsAsync(TimeSpan.FromSeconds(3));
        var droits = GestionCompte.Courant.Droits;
        if (!droits.PermetUnPosteDePlus(((App)Application.Current!).PostesControlesHors(id)))
        {
            Info(droits.SessionsSimultanees == 1
                ? "Votre licence permet de contrôler un seul poste à la fois. Fermez la session en "
                  + "cours, ou connectez-vous à un compte disposant d'une offre supérieure."
                : $"Votre licence permet de contrôler {droits.SessionsSimultanees} postes à la "
                  + "fois. Fermez une session, ou passez à une offre supérieure.",
                erreur: true);
            return;
        }

        // A password stored in the carnet is used without asking. The dialog only appears when
        // none is stored. Cancel or an empty answer stops here.
        var motDePasse = _carnet.Trouver(id)?.MotDePasse()
                         ?? await new PasswordDialog { MachineId = id }.ShowDialog<string?>(FenetrePrincipale());

        if (string.IsNullOrEmpty(motDePasse))
        {
            return;
        }

        var reglages = _reglages.Charger();
        var session = new ControllerSession(serveurUrl, id, [motDePasse], reglages.Utilisateur,
            relaisLocal is null ? _carnet.Trouver(id)?.DernierRelais : null)
        {
            ToujoursRelais = reglages.ToujoursRelais,
        };
        // Every session created here, on a session switch, after a refused password or at the time
        // limit gets these same four hooks. Leaving one out loses that handling for the
        // replacement.
        RetenirRelais(session);
        SuivreRefusMotDePasse(session, reglages);
        SuivreLimiteDuree(session, reglages, motDePasse);
        ArmerChangementSession(session, motDePasse, reglages);
        ((App)Application.Current!).FenetreControle().OuvrirSession(session);
        // Recorded in the carnet only once the session is open, which feeds the Recents tab.
        _carnet.Toucher(id, nom);
        _ = SynchroniserCarnetAsync();
        Remplir();
        Info(relaisLocal is null
            ? $"Session ouverte vers {id} — suivez l'onglet « {id} » de la fenêtre de contrôle."
            : $"Session ouverte vers {id} sur le réseau local ({new Uri(relaisLocal).Host}) "
              + $"— suivez l'onglet « {id} » de la fenêtre de contrôle.");
        // Not awaited: the session choice arrives later, once the remote list is known.
        _ = ProposerSessionsAsync(session, motDePasse, reglages);
    }

    /// <summary>
    /// Propose le choix d'une session de bureau du poste distant, lorsque la licence le permet,
    /// et bascule sur la session choisie.
    /// </summary>
    private async Task ProposerSessionsAsync(
        ControllerSession session, string motDePasse, ControllerState reglages)
    {
        // Waits at most `ChoixSessionBureau.DelaiListe` for the remote sessions.
        var sessions = await session.AttendreSessionsAsync(ChoixSessionBureau.DelaiListe);
        if (!ChoixSessionBureau.DoitProposer(sessions))
        {
            return;
        }

        if (!session.LicencePermet("sessions-rdp"))
        {
            if (ChoixSessionBureau.ContientBureauADistance(sessions))
            {
                Dispatcher.UIThread.Post(() => Info(session.MachineId
                    + " : Les sessions Bureau à distance de ce poste sont disponibles avec les offres "
                    + "Pro et Entreprise."));
            }
            return;
        }

        // The dialog is shown through the UI dispatcher on the session's window, or on the control
        // window if it has none.
        await Dispatcher.UIThread.InvokeAsync(async () =>
        {
            var fenetre = ((App)Application.Current!).FenetreDeSession(session)
                ?? ((App)Application.Current).FenetreControle();
            var choix = await new SessionChoixDialog { MachineId = session.MachineId, Sessions = sessions }
                .ShowDialog<SessionBureau?>(fenetre);
            if (choix is not null)
            {
                BasculerSession(session, choix, motDePasse, reglages);
            }
        });
    }

    /// <summary>
    /// Le changement de session demandé par la session est rejoué sur le fil de l'interface.
    /// </summary>
    private void ArmerChangementSession(
        ControllerSession session, string motDePasse, ControllerState reglages)
    {
        // Returns the dispatcher task so the session can await the switch.
        session.ChangerDeSession = choisie => Dispatcher.UIThread.InvokeAsync(
            () => BasculerSession(session, choisie, motDePasse, reglages)).GetTask();
    }

    /// <summary>
    /// Ouvre une nouvelle connexion vers la session choisie et la substitue à
    /// <paramref name="session"/> dans sa fenêtre de contrôle.
    /// </summary>
    private void BasculerSession(
        ControllerSession session, SessionBureau choisie,
        string motDePasse, ControllerState reglages)
    {
        if (choisie.Genre == GenreSession.BureauADistance && !session.LicencePermet("sessions-rdp"))
        {
            Info(session.MachineId + " : Les sessions Bureau à distance de ce poste sont disponibles "
                + "avec les offres Pro et Entreprise.", erreur: true);
            return;
        }

        // Choosing the session already connected does nothing.
        if (ChoixSessionBureau.EstDejaConnectee(choisie))
        {
            return;
        }

        var fenetre = ((App)Application.Current!).FenetreDeSession(session)
            ?? ((App)Application.Current).FenetreControle();
        var nouvelle = new ControllerSession(
            session.ServeurUrl, session.MachineId, [motDePasse],
            reglages.Utilisateur, session.RelaisUrl)
        {
            ToujoursRelais = reglages.ToujoursRelais,
            SessionWindows = ChoixSessionBureau.Discriminant(choisie),
        };
        RetenirRelais(nouvelle);
        SuivreRefusMotDePasse(nouvelle, reglages);
        SuivreLimiteDuree(nouvelle, reglages, motDePasse);
        ArmerChangementSession(nouvelle, motDePasse, reglages);

        fenetre.RemplacerSession(session, nouvelle, ChoixSessionBureau.Libelle(choisie));
        Info($"Session {ChoixSessionBureau.Libelle(choisie)} ouverte vers {session.MachineId}.");
    }

    /// <summary>
    /// Mémorise, dans l'entrée du carnet, le serveur de relais retenu par <i>cette</i> session.
    /// </summary>
    private void RetenirRelais(ControllerSession session)
    {
        session.RelaisRetenu += relais =>
        {
            _carnet.DefinirDernierRelais(session.MachineId, relais);
        };
    }

    /// <summary>
    /// Propose, sur un mot de passe refusé par le poste, de le corriger depuis la fenêtre de
    /// contrôle.
    /// </summary>
    private void SuivreRefusMotDePasse(ControllerSession session, ControllerState reglages)
    {
        session.MotDePasseRefuse += () => Dispatcher.UIThread.Post(
            () => _ = SurMotDePasseRefuseAsync(session, reglages));
    }

    private async Task SurMotDePasseRefuseAsync(ControllerSession session, ControllerState reglages)
    {
        var fenetre = ((App)Application.Current!).FenetreDeSession(session);
        if (fenetre is null)
        {
            return;
        }

        var corriger = await new MotDePasseRefuseDialog { MachineId = session.MachineId }
            .ShowDialog<bool>(fenetre);
        if (corriger)
        {
            var nouveau = await new PasswordDialog { MachineId = session.MachineId }
                .ShowDialog<string?>(fenetre);
            // La session refusée est remplacée dans le même onglet par une connexion avec le
            // nouveau mot de passe.
            if (!string.IsNullOrEmpty(nouveau) && fenetre.ContientSession(session))
            {
                var corrigee = new ControllerSession(
                    session.ServeurUrl, session.MachineId, [nouveau],
                    reglages.Utilisateur, session.RelaisUrl)
                {
                    ToujoursRelais = reglages.ToujoursRelais,
                    SessionWindows = session.SessionWindows,
                };
                RetenirRelais(corrigee);
                SuivreRefusMotDePasse(corrigee, reglages);
                SuivreLimiteDuree(corrigee, reglages, nouveau);
                ArmerChangementSession(corrigee, nouveau, reglages);
                fenetre.RelancerSession(session, corrigee);

                // The session choice is offered again only when the refused session targeted no
                // specific Windows session.
                if (session.SessionWindows is null)
                {
                    ProposerSessionsAsync(corrigee, nouveau, reglages);
                }

                Info($"Nouvelle tentative de connexion vers {session.MachineId}.");
                return;
            }
        }

        // Reached on refusal, on an empty password, or when the tab is gone.
        fenetre.FermerSession(session);
    }

    /// <summary>
    /// À l'atteinte de la limite de durée de la session, propose de se reconnecter.
    /// </summary>
    private void SuivreLimiteDuree(ControllerSession session, ControllerState reglages, string motDePasse)
    {
        session.LimiteDureeAtteinte += () => Dispatcher.UIThread.Post(
            () => _ = SurLimiteDureeAsync(session, reglages, motDePasse));
    }

    /// <summary>
    /// Accepté : nouvelle connexion dans le même onglet. Refusé : la session est fermée.
    /// </summary>
    private async Task SurLimiteDureeAsync(
        ControllerSession session, ControllerState reglages, string motDePasse)
    {
        var fenetre = ((App)Application.Current!).FenetreDeSession(session);
        if (fenetre is null)
        {
            return;
        }

        if (!await new LimiteSessionDialog
            {
                MachineId = session.MachineId,
                Minutes = session.MinutesLimite,
            }.ShowDialog<bool>(fenetre))
        {
            fenetre.FermerSession(session);
            return;
        }

        // L'onglet a pu se fermer pendant la question.
        if (!fenetre.ContientSession(session))
        {
            return;
        }

        var droits = GestionCompte.Courant;
        // The licence is checked again, because other sessions may have opened in the meantime.
        if (!droits.Droits.PermetUnPosteDePlus(((App)Application.Current!).PostesControlesHors(session.MachineId)))
        {
            Info("Votre licence permet de contrôler un seul poste à la fois : fermez l'autre session "
                + "avant de vous reconnecter.", erreur: true);
            return;
        }

        var connexion = new ControllerSession(
            session.ServeurUrl, session.MachineId, [motDePasse], reglages.Utilisateur, session.RelaisUrl)
        {
            ToujoursRelais = reglages.ToujoursRelais,
            SessionWindows = session.SessionWindows,
        };
        RetenirRelais(connexion);
        SuivreRefusMotDePasse(connexion, reglages);
        SuivreLimiteDuree(connexion, reglages, motDePasse);
        ArmerChangementSession(connexion, motDePasse, reglages);
        // Même fenêtre, même onglet.
        fenetre.RelancerSession(session, connexion);

        Info($"Nouvelle connexion vers {session.MachineId}.");
    }

    private async Task FicheAsync(string? machineId, string? nom)
    {
        var entree = machineId is null ? null : _carnet.Trouver(machineId);
        var dialog = new CarnetDialog
        {
            MachineId = machineId ?? "",
            Nom = entree?.Nom ?? nom ?? "",
            MotDePasseConnu = entree?.MotDePasse(),
        };
        if (await dialog.ShowDialog<CarnetFiche?>(FenetrePrincipale()) is not { } fiche)
        {
            return;
        }

        _carnet.Enregistrer(fiche.MachineId, fiche.Nom, fiche.MotDePasse, fiche.Memoriser);
        // Always pushed as a password change, whether or not the password was edited. Not awaited.
        _ = PousserFicheAsync(fiche.MachineId, motDePasseChange: true);
        Remplir();
        Info($"« {fiche.Nom} » enregistré dans le carnet.");
    }

    private async void SurCarte(object? sender, Avalonia.Input.TappedEventArgs e)
    {
        if (sender is Control { DataContext: CarteMachine carte })
        {
            await ConnecterAsync(carte.MachineId, carte.Nom);
        }
    }

    private async void MenuConnecter(object? sender, RoutedEventArgs e)
    {
        if (sender is Control { DataContext: CarteMachine carte })
        {
            await ConnecterAsync(carte.MachineId, carte.Nom);
        }
    }

    private void MenuFavori(object? sender, RoutedEventArgs e)
    {
        if (sender is Control { DataContext: CarteMachine carte })
        {
            var favori = _carnet.BasculerFavori(carte.MachineId);
            // Pushed without a password change.
            _ = PousserFicheAsync(carte.MachineId);
            Remplir();
            Info(favori
                ? $"« {carte.Nom} » épinglée en favori."
                : $"« {carte.Nom} » retirée des favoris.");
        }
    }

    private async void MenuFiche(object? sender, RoutedEventArgs e)
    {
        if (sender is Control { DataContext: CarteMachine carte })
        {
            await FicheAsync(carte.MachineId, carte.Nom);
        }
    }

    private void MenuRetirer(object? sender, RoutedEventArgs e)
    {
        if (sender is Control { DataContext: CarteMachine carte })
        {
            _carnet.Supprimer(carte.MachineId);
            // A removal goes through a full sync rather than a single push.
            _ = SynchroniserCarnetAsync();
            Remplir();
            Info($"« {carte.Nom} » retirée du carnet.");
        }
    }

    private void AfficherServeurPersonnalise()
    {
        var actif = ServeurPersonnaliseCheck.IsChecked == true;
        ServeurBox.IsVisible = actif;
        EnregistrerServeurButton.IsVisible = actif;
    }

    /// <summary>
    /// Cochée : invite à saisir l'adresse. Décochée : retour au serveur officiel et rechargement
    /// de la liste.
    /// </summary>
    private async void SurBasculeServeurPersonnalise(object? sender, RoutedEventArgs e)
    {
        AfficherServeurPersonnalise();
        if (ServeurPersonnaliseCheck.IsChecked == true)
        {
            ServeurBox.Focus();
            Info("Saisissez l'adresse du serveur personnalisé puis « Enregistrer ».");
            return;
        }

        var reglages = _reglages.Charger();
        // `with` keeps every other setting, including the saved server profiles. Only the chosen
        // server is cleared.
        _reglages.Sauvegarder(reglages with { ServeurUrl = "" });
        Info("Connexion par le serveur officiel RalneRo.");
        await RechargerMachinesAsync(silencieux: true);
    }

    private async void SurEnregistrerServeur(object? sender, RoutedEventArgs e)
    {
        var saisie = ServeurRelais.Personnalise(ServeurBox.Text);
        // An empty entry is allowed and unregisters the server below.
        if (saisie.Length > 0 && !EstUrlValide(saisie))
        {
            Info("Url de serveur invalide (http:// ou https:// attendu).", erreur: true);
            return;
        }

        // Une saisie vidée désenregistre le serveur et décoche la case.
        var reglages = _reglages.Charger();
        if (saisie.Length == 0)
        {
            _reglages.Sauvegarder(reglages with { ServeurUrl = "" });
            ServeurBox.Text = "";
            ServeurPersonnaliseCheck.IsChecked = false;
            return;
        }

        // `EstUrlValide` has already accepted `saisie`, so this constructor does not throw.
        var uri = new Uri(saisie);
        // Any profile with the same URL, compared case-insensitively, is removed, so saving again
        // moves it to the end of the list instead of duplicating it.
        var profils = reglages.Serveurs.Where(s => !string.Equals(s.Url, saisie, StringComparison.OrdinalIgnoreCase)).ToList();
        profils.Add(new ProfilServeur(uri.Host, saisie));
        _reglages.Sauvegarder(reglages with { ServeurUrl = saisie, Serveurs = profils });
        Info($"Serveur personnalisé « {uri.Host} » enregistré.");
        await RechargerMachinesAsync(silencieux: true);
    }

    private void Info(string message, bool erreur = false)
    {
        InfoText.Text = message;
        InfoText.Classes.Set("erreur", erreur);
    }

    private static Window FenetrePrincipale() =>
        ((Avalonia.Controls.ApplicationLifetimes.IClassicDesktopStyleApplicationLifetime)
            Application.Current!.ApplicationLifetime!).MainWindow!;

    public static bool EstIdValide(string? id) =>
        id is { Length: 9 } && id.All(char.IsAsciiDigit);

    private static bool EstUrlValide(string url) =>
        Uri.TryCreate(url, UriKind.Absolute, out var uri)
        && (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps);

    public void PreparerNouvelleConnexion()
    {
        IdBox.Text = string.Empty;
        IdBox.Focus();
    }

    private enum Onglet
    {
        Recents,
        Favoris,
        Carnet,
        Machines,
    }
}
