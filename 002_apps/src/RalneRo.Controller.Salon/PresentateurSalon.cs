using Avalonia.Threading;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using RalneRo.Controller.Client.Lanceur;
using RalneRo.Controller.Core.Salon;
using RalneRo.Controller.Core.Session;
using RalneRo.Protocol;

namespace RalneRo.Controller.Salon;

/// <summary>
/// Pilote la racine du Mode Salon : accueil → connexion → bibliothèque →
/// jeu. <b>Aggregate root</b> du contexte Salon : le seul à connaître le hôte.
/// Les pages (<see cref="RacineSalon"/>) sont passives — elles savent
/// s'afficher et remonter des événements.
///
/// <para>Deux façons d'y arriver, une seule logique derrière : poste par poste
/// depuis l'accueil — <see cref="SurPosteChoisi"/> — ou directement sur une
/// session déjà ouverte (<see cref="AttacherSession"/>), où le menu ne propose
/// pas <see cref="IHoteSalon.QuitterSalon"/>.</para>
/// </summary>
public sealed class PresentateurSalon : IDisposable
{
    /// <summary>Identifiants des entrées du menu et des boutons du pied.</summary>
    public static class Actions
    {
        public const string Reprendre = "reprendre";
        public const string Bibliotheque = "bibliotheque";
        public const string QuitterJeu = "quitter-jeu";
        public const string Bureau = "bureau";
        public const string ChangerPoste = "changer-poste";
        public const string Actualiser = "actualiser";
        public const string QuitterSalon = "quitter-salon";
    }

    /// <summary>
    /// Délai laissé à la session pour confirmer sa disponibilité. L'ouverture
    /// d'un service distant peut demander un délai d'affaires sans marquer
    /// une coupure permanente.
    /// </summary>
    public static readonly TimeSpan DelaiDisponibilite = TimeSpan.FromSeconds(12);

    private const string IdBureau = "special:bureau";

    /// <summary>
    /// Plafond de l'attente du jeu après le <c>Lancer</c> : passé ce
    /// délai le bureau distant s'affiche.
    /// </summary>
    public static readonly TimeSpan DelaiLancementMax = TimeSpan.FromMinutes(3.25);

    private readonly RacineSalon _vue;
    private readonly IHoteSalon _hote;
    private readonly ILogger _logger;
    private ISessionSalon? _session;
    private PosteSalon? _poste;
    private CacheBibliotheque? _cache;
    private CancellationTokenSource? _jeton;
    private uint _version;
    private bool _bibliothequeOuverte;
    private bool _chargement;
    private bool _manetteAuJeu;
    private bool _sessionImposee;
    private DispatcherTimer? _minuteurDisponibilite;
    private IDisposable? _minuteurLancement;
    private JeuSalon? _lancementAttendu;
    private IReadOnlyList<JeuSalon> _jeux = Array.Empty<JeuSalon>();

    public PresentateurSalon(RacineSalon vue, IHoteSalon hote, ILogger? logger = null)
    {
        _vue = vue;
        _hote = hote;
        _logger = logger ?? NullLogger.Instance;
        vue.Accueil.PosteChoisi += SurPosteChoisi;
        vue.Accueil.MenuDemande += OuvrirMenu;
        vue.Bibliotheque.JeuChoisi += jeu => _ = LancerAsync(jeu);
        vue.Bibliotheque.RetourDemande += OuvrirMenu;
        vue.Bibliotheque.ActualisationDemandee += () => _ = ChargerCatalogueAsync();
        vue.Menu.ElementChoisi += element => _ = ExecuterAsync(element.Cle);
        vue.Menu.Ferme += MAJManette;
    }

    /// <summary>
    /// Vrai tant que la vue reçoit le jeu au premier plan (page jeu, sans menu
    /// ni fenêtre de message) — l'hôte maintient le routage du pavé dessus
    /// (<see cref="IHoteSalon.DefinirJeuAuPremierPlan"/>) sans se fier aux
    /// actions qu'il suppose avoir passées.
    /// </summary>
    public bool ManetteAuJeu => _manetteAuJeu;

    /// <summary>Le jeu passe au premier plan ou en sort.</summary>
    public event Action<bool>? ManetteAuJeuChange;

    /// <summary>Le poste dont la session est ouverte, le cas échéant.</summary>
    public PosteSalon? Poste => _poste;

    /// <summary>Affiche l'accueil, à l'ouverture du Mode Salon.</summary>
    public void Demarrer()
    {
        _vue.Accueil.Remplir(_hote.Postes());
        // Licence qui ne comprend pas le Mode Salon : l'accueil le dit.
        _vue.Accueil.DefinirMessage(_hote.LicencePermetSalon
            ? null
            : "Le Mode Salon n'est pas compris dans votre licence RalneRo (bouton « Compte » de la fenêtre principale).");
        Afficher(PageSalon.Accueil);
    }

    /// <summary>
    /// Entrée des commandes de navigation. Le routage vit dans la vue
    /// (<see cref="RacineSalon.Router"/>) ; ce point d'entrée ne fournit que
    /// l'action « ouvrir le menu », puis republie la transparence.
    /// </summary>
    public void Commande(CommandeSalon commande)
    {
        _vue.Router(commande, OuvrirMenu);
        MAJManette();
    }

    /// <summary>Ouvre un poste comme s'il était choisi à l'accueil.</summary>
    public void OuvrirPoste(PosteSalon poste) => SurPosteChoisi(poste);

    /// <summary>
    /// Vrai quand la session a été ouverte par le point d'entrée et que le
    /// présentateur s'y est attaché (<see cref="AttacherSession"/>).
    /// </summary>
    public bool EstAttache => _sessionImposee;

    /// <summary>
    /// Attache une session déjà ouverte par le point d'entrée : la page jeu
    /// s'affiche d'emblée, la bibliothèque dès que le lanceur du poste est
    /// disponible.
    /// </summary>
    public void AttacherSession(PosteSalon poste, ISessionSalon session)
    {
        FermerSession();
        _sessionImposee = true;
        _poste = poste;
        _jeton = new CancellationTokenSource();
        _session = session;
        Afficher(PageSalon.Jeu);
        session.Lanceur.DisponibleChange += () =>
            Dispatcher.UIThread.Post(() => SurDisponibilite(session));
        session.Lanceur.EtatDiffuse += etat =>
            Dispatcher.UIThread.Post(() => SurEtatJeu(session, etat));
        if (session.Lanceur.Disponible) OuvrirBibliotheque();
    }

    private void SurPosteChoisi(PosteSalon poste)
    {
        // Licence sans Mode Salon : rien à connecter.
        if (!_hote.LicencePermetSalon)
        {
            _vue.Message.Afficher("Mode Salon non compris dans votre licence",
                "Connectez-vous à un compte dont l'offre comprend le Mode Jeu (bouton « Compte » de la fenêtre principale).",
                b: ("Retour", () => { }),
                attente: false);
            MAJManette();
            return;
        }
        var memorise = _hote.MotDePasseMemorise(poste.MachineId);
        if (memorise is null) DemanderMotDePasse(poste, "Mot de passe de « " + poste.Nom + " »");
        else Connecter(poste, memorise);
    }

    private void DemanderMotDePasse(PosteSalon poste, string titre)
    {
        void Recu(string mdp) { Retirer(); Connecter(poste, mdp); }
        void Abandon() => Retirer();
        void Retirer() { _vue.Pave.Valide -= Recu; _vue.Pave.Annule -= Abandon; MAJManette(); }
        _vue.Pave.Valide += Recu;
        _vue.Pave.Annule += Abandon;
        _vue.Pave.Ouvrir(titre);
        MAJManette();
    }

    private void Connecter(PosteSalon poste, string motDePasse)
    {
        FermerSession();
        _poste = poste;
        _jeton = new CancellationTokenSource();
        _vue.Message.Afficher("Connexion à « " + poste.Nom + " »…", poste.IdFormate,
            b: ("Annuler", RetourAccueil),
            attente: true);
        _logger.LogInformation("Salon : connexion à {Poste}.", poste.MachineId);
        var session = _hote.OuvrirSession(poste, motDePasse);
        _session = session;
        session.MotDePasseRefuse += () => Dispatcher.UIThread.Post(() =>
        {
            if (!ReferenceEquals(_session, session)) return;
            FermerSession();
            _poste = poste;
            DemanderMotDePasse(poste, "Mot de passe refusé — nouveau mot de passe de « " + poste.Nom + " »");
        });
        session.EtatChange += etat => Dispatcher.UIThread.Post(() => SurEtatSession(session, etat));
        session.Lanceur.DisponibleChange += () => Dispatcher.UIThread.Post(() => SurDisponibilite(session));
        session.Lanceur.EtatDiffuse += etat => Dispatcher.UIThread.Post(() => SurEtatJeu(session, etat));
        // Délai avant de conclure à une panne du lanceur : l'ouverture d'un
        // service distant peut dépasser quelques secondes sans
        // qu'il soit absent.
        _minuteurDisponibilite = new DispatcherTimer { Interval = DelaiDisponibilite };
        _minuteurDisponibilite.Tick += (_, _) =>
        {
            _minuteurDisponibilite?.Stop();
            // Lanceur qui se rétablit après le délai : la bibliothèque prend
            // le relais (un seul message d'explication à la fois — SurDisponibilite).
            if (!ReferenceEquals(_session, session) || session.Lanceur.Disponible || _bibliothequeOuverte) return;
            _vue.Message.Afficher("Mode Salon indisponible sur « " + poste.Nom + " »",
                "Il s'active sur ce poste dans Paramètres → Mode Salon. Vous pouvez aussi ouvrir son bureau.",
                a: ("Ouvrir le bureau", AfficherJeu),
                b: ("Retour", RetourAccueil),
                attente: false);
            MAJManette();
        };
        _minuteurDisponibilite.Start();
        MAJManette();
    }

    private void SurEtatSession(ISessionSalon session, EtatSession etat)
    {
        // Une session imposée a déjà affiché la page jeu (AttacherSession) :
        // l'échec n'y est pas annoncé.
        if (!ReferenceEquals(_session, session) || etat != EtatSession.Echec || _sessionImposee) return;
        _vue.Message.Afficher("Connexion à « " + _poste?.Nom + " » impossible",
            "Le poste est peut-être hors ligne, ou son identifiant a changé.",
            b: ("Retour", RetourAccueil),
            attente: false);
        MAJManette();
    }

    private void SurDisponibilite(ISessionSalon session)
    {
        if (!ReferenceEquals(_session, session)) return;
        if (session.Lanceur.Disponible)
        {
            // Le message de connexion est remplacé par la bibliothèque.
            if (!_bibliothequeOuverte) OuvrirBibliotheque();
            return;
        }
        // Le lanceur se désactive sur une session imposée : la bibliothèque
        // disparaît et le bureau s'affiche sans intervention.
        if (_bibliothequeOuverte && _sessionImposee)
        {
            _bibliothequeOuverte = false;
            _vue.Menu.Fermer();
            _vue.Message.Masquer();
            Afficher(PageSalon.Jeu);
        }
    }

    private void OuvrirBibliotheque()
    {
        var poste = _poste!;
        _bibliothequeOuverte = true;
        _minuteurDisponibilite?.Stop();
        _vue.Message.Masquer();
        _vue.Bibliotheque.DefinirPoste(poste.Nom);
        _vue.Bibliotheque.DefinirEtat(null);
        // Cache du poste : la bibliothèque s'affiche sans attendre le
        // catalogue ; le poste fait foi dès que le catalogue est là.
        try
        {
            _cache = CacheBibliotheque.PourPoste(poste.MachineId, _hote.DossierEtat);
            if (_cache.LireCatalogue() is { } cache)
            {
                _version = cache.Version;
                _jeux = cache.Jeux;
                _vue.Bibliotheque.Remplir(_jeux);
                foreach (var j in _jeux.Where(j => j.AJaquette))
                {
                    var image = _cache.LireJaquette(j);
                    if (image is not null) _vue.Bibliotheque.PoserJaquette(j.EmpreinteJaquette, image);
                }
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException)
        {
            _logger.LogDebug("Salon : cache de {Poste} illisible ({Motif}).", poste.MachineId, ex.Message);
            _cache = null;
        }
        Afficher(PageSalon.Bibliotheque);
        _ = ChargerCatalogueAsync();
    }

    private async Task ChargerCatalogueAsync()
    {
        var session = _session;
        if (session is null || _chargement || !session.Lanceur.Disponible) return;
        _chargement = true;
        var ct = _jeton?.Token ?? CancellationToken.None;
        try
        {
            CatalogueLanceur catalogue;
            try
            {
                catalogue = await session.Lanceur.CatalogueAsync(_version, ct);
                if (!ReferenceEquals(_session, session)) return; // session fermée pendant l'échange
                // Catalogue changé : affichage, puis cache du poste.
                if (!catalogue.AJour)
                {
                    _jeux = catalogue.Jeux;
                    _version = catalogue.Version;
                    _vue.Bibliotheque.Remplir(_jeux);
                    TryCache(c => c.EcrireCatalogue(catalogue.Version, catalogue.Jeux));
                }
                MAJEtatEnCours();
                await ChargerJaquettesAsync(session, ct);
            }
            catch (LanceurException ex)
            {
                _logger.LogInformation("Salon : catalogue de {Poste} indisponible ({Motif}).", _poste?.MachineId, ex.Message);
                // Un cache déjà affiché reste à l'écran — la panne ne pèse
                // que pour les bibliothèques sans cache.
                if (_jeux.Count == 0) _vue.Bibliotheque.DefinirMessageVide(ex.Message);
            }
            catch (OperationCanceledException) { }
        }
        finally
        {
            _chargement = false;
        }
    }

    private async Task ChargerJaquettesAsync(ISessionSalon session, CancellationToken ct)
    {
        var cache = _cache;
        if (cache is null) return;
        IReadOnlyList<JeuSalon> manquantes;
        try
        {
            manquantes = cache.JaquettesManquantes(_jeux);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return; }
        foreach (var jeu in manquantes)
        {
            var jpeg = await session.Lanceur.JaquetteAsync(jeu.Id, ct);
            if (!ReferenceEquals(_session, session)) return; // session fermée pendant l'échange
            if (jpeg is null) continue;
            TryCache(c => c.EcrireJaquette(jeu.EmpreinteJaquette, jpeg));
            _vue.Bibliotheque.PoserJaquette(jeu.EmpreinteJaquette, jpeg);
        }
        TryCache(c => c.PurgerJaquettes(_jeux));
    }

    /// <summary>Le cache reste une optimisation : jamais d'erreur pour lui.</summary>
    private void TryCache(Action<CacheBibliotheque> action)
    {
        if (_cache is null) return;
        try { action(_cache); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException)
        {
            _logger.LogDebug("Salon : écriture du cache impossible ({Motif}).", ex.Message);
        }
    }

    private JeuSalon? JeuEnCours => _jeux.FirstOrDefault(j => (j.Drapeaux & DrapeauxJeu.EnCours) != 0);

    private void MAJEtatEnCours() => _vue.Bibliotheque.DefinirEtat(
        JeuEnCours is { } j ? "« " + j.Titre + " » est en cours" : null);

    private async Task LancerAsync(JeuSalon jeu)
    {
        var session = _session;
        if (session is null) return;
        // Le bureau ou le jeu déjà en cours : on revient à l'affichage distant.
        if (jeu.Id == IdBureau || (jeu.Drapeaux & DrapeauxJeu.EnCours) != 0) { AfficherJeu(); return; }
        AbandonnerAttenteLancement();
        _lancementAttendu = jeu;
        AfficherChargement(jeu, "");
        MAJManette();
        try
        {
            var ct = _jeton?.Token ?? CancellationToken.None;
            var etat = await session.Lanceur.LancerAsync(jeu.Id, ct);
            if (!ReferenceEquals(_session, session) || !ReferenceEquals(_lancementAttendu, jeu)) return;
            _logger.LogInformation("Salon : « {Titre} » lancé ({Etat}).", jeu.Titre, etat.Etat);
            // Lancement non suivi : le bureau prend l'écran tout de suite.
            if (etat.Etat != EtatJeuSalon.Lancement)
            {
                AfficherJeu();
                return;
            }
            // Lancement accepté : l'état de l'hôte dit si le jeu est déjà
            // affiché ou s'il faut l'attendre.
            var etatHote = await session.Lanceur.EtatAsync(ct);
            if (!ReferenceEquals(_session, session) || !ReferenceEquals(_lancementAttendu, jeu)) return;
            if (etatHote.Etat == EtatJeuSalon.EnCours && etatHote.Id == jeu.Id)
            {
                _logger.LogInformation("Salon : « {Titre} » détecté en cours.", jeu.Titre);
                AfficherJeu();
                return;
            }
            if (etatHote.Etat != EtatJeuSalon.Lancement || etatHote.Id != jeu.Id)
            {
                _logger.LogInformation("Salon : « {Titre} » non suivi par l'hôte ({Etat}) : bureau montré sans attendre.", jeu.Titre, etatHote.Etat);
                AfficherJeu();
                return;
            }
            // Attente plafonnée : SurEtatJeu affiche le jeu dès que l'hôte le
            // dit en cours.
            AfficherChargement(jeu, "Le jeu s'affichera dès qu'il aura démarré.");
            _minuteurLancement = DispatcherTimer.RunOnce(() =>
            {
                if (!ReferenceEquals(_lancementAttendu, jeu)) return;
                _logger.LogInformation("Salon : « {Titre} » sans nouvelles de l'hôte : bureau montré.", jeu.Titre);
                AfficherJeu();
            }, DelaiLancementMax);
        }
        catch (LanceurException ex)
        {
            if (!ReferenceEquals(_lancementAttendu, jeu)) return;
            AbandonnerAttenteLancement();
            _vue.Message.Afficher("Impossible de lancer « " + jeu.Titre + " »", ex.Message,
                b: ("Retour", () => { }),
                attente: false);
            MAJManette();
        }
        catch (OperationCanceledException) { }
    }

    private void AfficherChargement(JeuSalon jeu, string detail)
    {
        var lanceur = (jeu.Drapeaux & DrapeauxJeu.LanceurTiers) != 0
            ? "Le lanceur " + ThemeSalon.Libelle(jeu.Source) + " peut afficher sa propre fenêtre."
            : "";
        var texte = string.Join(" ", new[] { detail, lanceur }.Where(t => t.Length > 0));
        _vue.Message.Afficher("Lancement de « " + jeu.Titre + " »…",
            texte, a: ("Afficher le bureau", AfficherJeu),
            b: ("Bibliothèque", () => { AbandonnerAttenteLancement(); Afficher(PageSalon.Bibliotheque); }),
            attente: true);
    }

    private void AbandonnerAttenteLancement()
    {
        _lancementAttendu = null;
        _minuteurLancement?.Dispose();
        _minuteurLancement = null;
    }

    private void SurEtatJeu(ISessionSalon session, EtatSalonMessage etat)
    {
        if (!ReferenceEquals(_session, session)) return;
        _ = ChargerCatalogueAsync();
        if (etat.Etat == EtatJeuSalon.EnCours && _lancementAttendu is { } jeu && etat.Id == jeu.Id)
        {
            _logger.LogInformation("Salon : « {Titre} » détecté en cours.", jeu.Titre);
            AfficherJeu();
            return;
        }
        if (etat.Etat is EtatJeuSalon.Termine or EtatJeuSalon.Echec) AbandonnerAttenteLancement();
        if (etat.Etat is EtatJeuSalon.Termine or EtatJeuSalon.Echec && _bibliothequeOuverte
            && (_vue.Page == PageSalon.Jeu || _vue.Message.Affiche))
        {
            _vue.Message.Masquer();
            Afficher(PageSalon.Bibliotheque);
            if (etat.Etat == EtatJeuSalon.Echec && etat.Motif.Length > 0)
            {
                _vue.Message.Afficher("Le jeu ne s'est pas ouvert", etat.Motif,
                    b: ("Retour", () => { }),
                    attente: false);
                MAJManette();
            }
        }
    }

    private void AfficherJeu()
    {
        AbandonnerAttenteLancement();
        _vue.Message.Masquer();
        _minuteurDisponibilite?.Stop();
        Afficher(PageSalon.Jeu);
    }

    private async Task QuitterJeuAsync(bool forcer)
    {
        var session = _session;
        var jeu = JeuEnCours;
        if (session is null) return;
        try
        {
            await session.Lanceur.QuitterAsync(forcer, _jeton?.Token ?? CancellationToken.None);
            if (!forcer)
                _vue.Message.Afficher("Fermeture de « " + (jeu?.Titre ?? "ce jeu") + " » demandée",
                    "Si le jeu ne se ferme pas (sauvegarde à confirmer…), revenez au jeu ou forcez sa fermeture.",
                    a: ("Forcer la fermeture", () => _ = QuitterJeuAsync(true)),
                    b: ("Retour au jeu", AfficherJeu),
                    attente: false);
        }
        catch (LanceurException ex)
        {
            _vue.Message.Afficher("Fermeture impossible", ex.Message,
                b: ("Retour", () => { }),
                attente: false);
        }
        catch (OperationCanceledException) { }
        MAJManette();
    }

    private void OuvrirMenu()
    {
        var entrees = new List<ElementMenu>();
        string titre;
        switch (_vue.Page)
        {
            case PageSalon.Bibliotheque:
                titre = _poste?.Nom ?? "";
                if (JeuEnCours is { } enCours) entrees.Add(new ElementMenu(Actions.Reprendre, "Reprendre « " + enCours.Titre + " »"));
                entrees.Add(new ElementMenu(Actions.Bureau, "Ouvrir le bureau"));
                entrees.Add(new ElementMenu(Actions.Actualiser, "Actualiser la bibliothèque"));
                entrees.Add(new ElementMenu(Actions.ChangerPoste, _sessionImposee ? "Terminer la session" : "Changer de poste"));
                break;
            case PageSalon.Jeu:
                titre = _poste?.Nom ?? "";
                entrees.Add(new ElementMenu(Actions.Reprendre, "Reprendre"));
                entrees.Add(new ElementMenu(Actions.Bibliotheque, "Retour à la bibliothèque"));
                if (JeuEnCours is { } enJeu) entrees.Add(new ElementMenu(Actions.QuitterJeu, "Quitter « " + enJeu.Titre + " »", true));
                entrees.Add(new ElementMenu(Actions.ChangerPoste, "Terminer la session"));
                break;
            default:
                titre = "Accueil";
                break;
        }
        if (!_sessionImposee) entrees.Add(new ElementMenu(Actions.QuitterSalon, "Quitter le Salon"));
        _vue.Menu.Ouvrir(titre, entrees);
        MAJManette();
    }

    private async Task ExecuterAsync(string cle)
    {
        switch (cle)
        {
            case Actions.Reprendre:
            case Actions.Bureau:
                AfficherJeu();
                break;
            case Actions.Bibliotheque:
                if (_lancementAttendu is not null)
                {
                    AbandonnerAttenteLancement();
                    _vue.Message.Masquer();
                }
                Afficher(PageSalon.Bibliotheque);
                break;
            case Actions.QuitterJeu:
                await QuitterJeuAsync(false);
                break;
            case Actions.Actualiser:
                await ChargerCatalogueAsync();
                break;
            case Actions.ChangerPoste:
                RetourAccueil();
                break;
            case Actions.QuitterSalon:
                FermerSession();
                _hote.QuitterSalon();
                break;
        }
        MAJManette();
    }

    private void RetourAccueil()
    {
        // Session imposée : terminer la session ramène à la page jeu.
        if (_sessionImposee)
        {
            FermerSession();
            Afficher(PageSalon.Jeu);
            return;
        }
        FermerSession();
        // L'accueil est re-rempli à chaque retour.
        _vue.Accueil.Remplir(_hote.Postes());
        Afficher(PageSalon.Accueil);
    }

    private void FermerSession()
    {
        _minuteurDisponibilite?.Stop();
        _minuteurDisponibilite = null;
        _jeton?.Cancel();
        _jeton?.Dispose();
        _jeton = null;
        AbandonnerAttenteLancement();
        if (_session is not null)
        {
            _session = null;   // avant l'hôte : son événement EtatChange repasse ici
            _hote.FermerSession();
        }
        _poste = null;
        _sessionImposee = false;
        _cache = null;
        _jeux = Array.Empty<JeuSalon>();
        _version = 0;
        _bibliothequeOuverte = false;
        _vue.Bibliotheque.Remplir(Array.Empty<JeuSalon>());
        _vue.Bibliotheque.DefinirMessageVide("Chargement de la bibliothèque…");
    }

    private void Afficher(PageSalon page)
    {
        _vue.Afficher(page);
        MAJManette();
    }

    private void MAJManette()
    {
        _vue.MAJTransparence();
        // Le jeu est au premier plan sur la page jeu quand rien ne capte les entrées.
        bool ajeu = _vue.Page == PageSalon.Jeu && !_vue.CapteLesEntrees;
        if (ajeu != _manetteAuJeu)
        {
            _manetteAuJeu = ajeu;
            _hote.DefinirJeuAuPremierPlan(ajeu);
            ManetteAuJeuChange?.Invoke(ajeu);
        }
    }

    public void Dispose()
    {
        FermerSession();
    }
}
