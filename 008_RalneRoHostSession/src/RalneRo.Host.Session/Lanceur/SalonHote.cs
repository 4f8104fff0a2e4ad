using System.Threading.Channels;
using RalneRo.Media;
using RalneRo.Protocol;
using RalneRo.Protocol.E2E;
using Microsoft.Extensions.Logging;

namespace RalneRo.Host.Session.Lanceur;

/// <summary>
/// Lanceur du mode Salon, côté machine gérée : répond aux demandes de
/// catalogue et de jaquettes, lance le jeu demandé par un contrôleur, ferme
/// celui qui tourne et diffuse son état aux contrôleurs abonnés.
/// </summary>
/// <remarks>
/// <para>
/// Les messages reçus rejoignent une unique file bornée (<see cref="Recevoir"/>
/// n'est jamais bloquant) traitée séquentiellement par une tâche de fond ; la
/// sonde des instances tourne sur le <see cref="TimeProvider"/> des dépendances.
/// </para>
/// <para>
/// Seules les requêtes arrivées par le flux <see cref="FluxE2E.Salon"/> sont
/// traitées ; une requête amenée par un autre flux est ignorée.
/// </para>
/// </remarks>
internal sealed class SalonHote : IDisposable
{
    /// <summary>Période de la sonde des instances des jeux lancés.</summary>
    public static readonly TimeSpan PeriodeSonde = TimeSpan.FromSeconds(2);

    /// <summary>
    /// Messages du Salon en attente de traitement. Au-delà, le message en trop
    /// est écarté.
    /// </summary>
    public const int FileMax = 64;

    /// <summary>
    /// Motif rendu quand le Salon est fermé sur le poste (<see cref="Actif"/> à
    /// <c>false</c>), en réponse à chaque requête reçue.
    /// </summary>
    public const string MotifDesactive = "Mode Salon désactivé sur ce poste (Paramètres → Mode Salon).";

    private readonly System.Threading.Channels.Channel<(string Viewer, RequeteSalonMessage Requete)> _file =
        System.Threading.Channels.Channel.CreateBounded<(string, RequeteSalonMessage)>(
            new BoundedChannelOptions(FileMax) { FullMode = BoundedChannelFullMode.DropWrite, SingleReader = true });

    private readonly Action<string, DataMessage> _emettre;
    private readonly Func<DependancesSalon> _fabrique;
    private readonly ILogger _logger;
    private readonly Lock _verrou = new();
    private readonly HashSet<string> _abonnes = new(StringComparer.Ordinal);
    private readonly HashSet<string> _refusJournalises = new(StringComparer.Ordinal);
    private readonly CancellationTokenSource _arret = new();

    volatile bool _actif;
    private readonly Lock _verrouAffichage = new();
    private Task _affichage = Task.CompletedTask;
    private Task? _traitement;
    private ITimer? _sonde;
    private DependancesSalon? _dependances;
    private BibliothequeHote? _bibliotheque;
    private SuiviJeu? _suivi;
    private int _fileSatureeJournalisee;
    private readonly ResolutionAssortie _resolution;
    private readonly Func<MonitorInfo> _moniteurCapture;

    /// <param name="resolutionAssortie">
    /// État initial de la résolution assortie ; <c>false</c> par défaut.
    /// </param>
    public SalonHote(Action<string, DataMessage> emettre, Func<DependancesSalon> fabrique, ILogger logger,
        bool actif, bool resolutionAssortie = false, Func<MonitorInfo>? moniteurCapture = null,
        Action? modeChange = null)
    {
        _emettre = emettre;
        _fabrique = fabrique;
        _logger = logger;
        _actif = actif;
        _moniteurCapture = moniteurCapture ?? (static () => default);
        _resolution = new ResolutionAssortie(() => Affichage(), logger, resolutionAssortie, modeChange);
    }

    /// <summary>État courant de la résolution assortie.</summary>
    public bool ResolutionAssortieActive => _resolution.Actif;

    /// <summary>Résolution assortie du poste (tests).</summary>
    internal ResolutionAssortie Resolution => _resolution;

    /// <summary>L'affichage du poste, construit à la première demande seulement.</summary>
    private IAffichageEcran Affichage()
    {
        lock (_verrou)
            _dependances ??= _fabrique();
        return _dependances.Affichage;
    }

    /// <summary>
    /// Bascule la résolution assortie. L'appelant peut se brancher depuis
    /// n'importe quel fil.
    /// </summary>
    /// <remarks>
    /// Le changement d'affichage peut durer : il est porté hors du fil appelant.
    /// </remarks>
    public void DefinirResolutionAssortie(bool actif)
    {
        if (_resolution.Actif == actif)
            return;
        HorsBoucle(() => _resolution.Definir(actif));
    }

    /// <summary>
    /// L'écran réclamé par un contrôleur, transmis à la résolution
    /// assortie pour ce visionneur.
    /// </summary>
    public void DefinirEcran(string viewerId, EcranControleur? ecran)
        => _resolution.DefinirEcran(viewerId, ecran);

    /// <summary>
    /// Porte un verbe d'affichage hors du fil appelant, dans l'ordre reçu et
    /// jamais deux en parallèle.
    /// </summary>
    private void HorsBoucle(Action action)
    {
        lock (_verrouAffichage)
            _affichage = _affichage.ContinueWith(
                _ =>
                {
                    try { action(); }
                    catch (Exception ex) when (ex is not OutOfMemoryException)
                    {
                        _logger.LogWarning("Résolution assortie : opération en échec ({Type} : {Message}).",
                            ex.GetType().Name, ex.Message);
                    }
                },
                CancellationToken.None, TaskContinuationOptions.None, TaskScheduler.Default);
    }

    /// <summary>Attend que les verbes d'affichage engagés jusque-là aient abouti (tests).</summary>
    internal Task AttendreAffichageAsync()
    {
        lock (_verrouAffichage)
            return _affichage;
    }

    /// <summary>Mode activé sur ce poste (Paramètres → Mode Salon).</summary>
    public bool Actif => _actif;

    /// <summary>Bibliothèque du poste, une fois préparée par une première requête.</summary>
    internal BibliothequeHote? Bibliotheque => _bibliotheque;

    /// <summary>
    /// Bascule le Mode Salon côté machine : désactivé, l'hôte refuse les
    /// requêtes du Salon, arrête la sonde et rend la résolution assortie.
    /// </summary>
    public void Definir(bool actif)
    {
        if (_actif == actif)
            return;
        _actif = actif;
        _logger.LogInformation("Mode Salon {Etat}.", actif ? "activé" : "désactivé");
        lock (_verrou)
        {
            // Réarmé à chaque bascule : un poste resté refusé est de nouveau
            // journalisé une fois.
            _refusJournalises.Clear();
            if (!actif)
            {
                _sonde?.Dispose();
                _sonde = null;
                _suivi = null;
                _bibliotheque?.DefinirEnCours(null);
            }
        }
        // Désactiver le Mode Salon rend la résolution assortie, sur le fil
        // d'affichage, jamais sur celui d'appel.
        if (!actif)
            HorsBoucle(() => _resolution.Rendre("Mode Salon coupé"));
    }

    /// <summary>
    /// Reçoit un message du flux Salon d'un contrôleur. L'appel n'est jamais
    /// bloquant : le message rejoint la file bornée et sera traité hors du fil
    /// d'appel.
    /// </summary>
    /// <remarks>
    /// Seule une <see cref="RequeteSalonMessage"/> arrivée par le flux
    /// <see cref="FluxE2E.Salon"/>, avec une identité de contrôleur, est
    /// acceptée ; tout autre message est journalisé et ignoré.
    /// </remarks>
    public void Recevoir(string? viewerId, DataMessage message, FluxE2E flux)
    {
        if (flux != FluxE2E.Salon || viewerId is null || message is not RequeteSalonMessage requete)
        {
            _logger.LogDebug("Mode Salon : message 0x{Type:X2} hors du flux salon, sans identité ou dans le mauvais sens, ignoré.",
                (byte)message.Type);
            return;
        }

        if (!_file.Writer.TryWrite((viewerId, requete)))
        {
            if (Interlocked.Exchange(ref _fileSatureeJournalisee, 1) == 0)
                _logger.LogWarning("Mode Salon : plus de {Max} requêtes en attente, les suivantes sont jetées.", FileMax);
            return;
        }

        lock (_verrou)
            _traitement ??= Task.Run(BoucleAsync);
    }

    /// <summary>Retire un contrôleur de la diffusion.</summary>
    public void Fermer(string viewerId)
    {
        lock (_verrou)
        {
            _abonnes.Remove(viewerId);
            _refusJournalises.Remove(viewerId);
        }

        // Son départ est signalé à la résolution assortie.
        HorsBoucle(() => _resolution.ControleurParti(viewerId));
    }

    /// <inheritdoc />
    public void Dispose()
    {
        _file.Writer.TryComplete();
        _arret.Cancel();
        lock (_verrou)
        {
            _sonde?.Dispose();
            _sonde = null;
        }
        // Les verbes d'affichage engagés ont au plus cinq secondes pour aboutir.
        try
        {
            AttendreAffichageAsync().Wait(TimeSpan.FromSeconds(5));
        }
        catch (AggregateException)
        {
        }
        _resolution.Dispose();
        _arret.Dispose();
    }

    /// <summary>
    /// Oublie tous les contrôleurs quand plus aucun n'est branché et rend
    /// la résolution assortie.
    /// </summary>
    public void FermerTout()
    {
        lock (_verrou)
        {
            _abonnes.Clear();
            _refusJournalises.Clear();
        }

        HorsBoucle(() => _resolution.OublierTout("plus aucun contrôleur"));
    }

    private async Task BoucleAsync()
    {
        try
        {
            await foreach (var (viewer, requete) in _file.Reader.ReadAllAsync(_arret.Token))
            {
                Interlocked.Exchange(ref _fileSatureeJournalisee, 0);
                try
                {
                    Traiter(viewer, requete);
                }
                catch (Exception ex) when (ex is not OutOfMemoryException)
                {
                    _logger.LogWarning(ex, "Mode Salon : requête {Operation} de {Viewer} en échec.",
                        requete.Operation, viewer);
                    Emettre(viewer, EtatSalonMessage.Create(requete.Requete, EtatJeuSalon.Echec, "",
                        "Erreur de l'hôte : " + ex.Message));
                }
            }
        }
        catch (OperationCanceledException)
        {
            // Fermeture du poste.
        }
    }

    /// <summary>
    /// Traite une requête du Salon (exposé pour les tests).
    /// </summary>
    internal void Traiter(string viewer, RequeteSalonMessage requete)
    {
        lock (_verrou)
            _abonnes.Add(viewer);

        // L'état du mode est relu à chaque requête. Les refus ne sont
        // journalisés qu'une fois par contrôleur.
        if (!_actif)
        {
            bool premierRefus;
            lock (_verrou)
                premierRefus = _refusJournalises.Add(viewer);
            if (premierRefus)
                _logger.LogInformation("Mode Salon : demande de {Viewer} refusée (Mode Salon désactivé).", viewer);
            Emettre(viewer, EtatSalonMessage.Create(requete.Requete, EtatJeuSalon.Refuse, "", MotifDesactive));
            return;
        }

        var (bibliotheque, suivi, lancement) = Preparer();

        switch (requete.Operation)
        {
            case OperationSalon.Catalogue:
                foreach (var reponse in bibliotheque.RepondreCatalogue(requete))
                    Emettre(viewer, reponse);
                break;

            case OperationSalon.Jaquette:
                foreach (var reponse in bibliotheque.RepondreJaquette(requete))
                    Emettre(viewer, reponse);
                break;

            case OperationSalon.Lancer:
                Lancer(viewer, requete, bibliotheque, suivi, lancement);
                break;

            case OperationSalon.Quitter:
                if (suivi.Quitter(requete.Forcer) is { } arret)
                {
                    _logger.LogInformation("Mode Salon : fermeture{Forcee} demandée par {Viewer}.",
                        requete.Forcer ? " forcée" : "", viewer);
                    Repondre(viewer, requete.Requete, arret);
                }
                else
                {
                    // Aucun jeu lancé depuis le Salon : le poste ne prétend pas
                    // avoir arrêté un jeu.
                    Emettre(viewer, EtatSalonMessage.Create(requete.Requete, EtatJeuSalon.Refuse, "",
                        "Aucun jeu lancé depuis le Salon n'est en cours."));
                }
                break;

            case OperationSalon.Etat:
                Emettre(viewer, Message(requete.Requete, suivi.Etat));
                break;
        }
    }

    private void Lancer(string viewer, RequeteSalonMessage requete, BibliothequeHote bibliotheque,
        SuiviJeu suivi, ILancementUtilisateur lancement)
    {
        // On relit l'inventaire au moment du lancement : il s'est peut-être
        // désinstallé depuis le dernier catalogue.
        bibliotheque.Actualiser(forcer: false);
        if (bibliotheque.Resoudre(requete.Id) is not { } jeu)
        {
            _logger.LogWarning("Mode Salon : {Viewer} demande « {Id} », absent de l'inventaire : refusé.",
                viewer, requete.Id);
            Emettre(viewer, EtatSalonMessage.Create(requete.Requete, EtatJeuSalon.Refuse, requete.Id,
                "Ce jeu n'est pas (ou plus) installé sur ce poste."));
            return;
        }

        if (jeu.Action is AffichageBureau)
        {
            // Retour au bureau : rien à lancer, on renvoie l'état du jeu en
            // cours sans toucher au suivi.
            Emettre(viewer, Message(requete.Requete, suivi.Etat));
            return;
        }

        if (suivi.Jeu is { } enCours)
        {
            // Un seul jeu à la fois : un second lancement n'a pas lieu.
            Emettre(viewer, enCours.Id == jeu.Id
                ? Message(requete.Requete, suivi.Etat)
                : EtatSalonMessage.Create(requete.Requete, EtatJeuSalon.Refuse, jeu.Id,
                    "« " + enCours.Titre + " » est déjà en cours sur ce poste : quittez-le d'abord."));
            return;
        }

        _logger.LogInformation("Mode Salon : {Viewer} lance « {Titre} » ({Id}).", viewer, jeu.Titre, jeu.Id);
        // Assortie AVANT de lancer : le jeu et le visionnage du contrôleur
        // voient des pixels assortis dès les premières images. Un lancement en
        // échec rend la résolution assortie.
        var assorti = _resolution.Assortir(viewer, _moniteurCapture());
        if (!lancement.Lancer(jeu.Action, out var erreur))
        {
            if (assorti)
                _resolution.Rendre("lancement en échec");
            _logger.LogWarning("Mode Salon : lancement de « {Titre} » impossible : {Erreur}", jeu.Titre, erreur);
            Emettre(viewer, EtatSalonMessage.Create(requete.Requete, EtatJeuSalon.Echec, jeu.Id,
                "Lancement impossible : " + erreur));
            return;
        }

        var etat = suivi.Demarrer(jeu);
        bibliotheque.DefinirEnCours(suivi.Jeu?.Id);
        Repondre(viewer, requete.Requete, etat);
    }

    /// <summary>
    /// Construit au besoin les dépendances, la bibliothèque et le suivi (avec
    /// sa sonde).
    /// </summary>
    private (BibliothequeHote Bibliotheque, SuiviJeu Suivi, ILancementUtilisateur Lancement) Preparer()
    {
        lock (_verrou)
        {
            _dependances ??= _fabrique();
            if (_bibliotheque is null)
            {
                _bibliotheque = new BibliothequeHote(_dependances.Sources(), new Jaquettes(_dependances.Reduction),
                    _logger, _dependances.Temps, _dependances.JaquettesEnLigne);
                if (_dependances.JaquettesEnLigne is { } enLigne)
                    enLigne.JaquettesArrivees += SurJaquettesArrivees;
            }
            if (_suivi is null)
            {
                _suivi = new SuiviJeu(_dependances.Processus, _logger, _dependances.Temps);
                var temps = _dependances.Temps ?? TimeProvider.System;
                _sonde = temps.CreateTimer(_ => Sonder(), null, PeriodeSonde, PeriodeSonde);
            }
            return (_bibliotheque, _suivi, _dependances.Lancement);
        }
    }

    /// <summary>
    /// L'annuaire des jaquettes a changé : les échecs des jaquettes en
    /// ligne sont oubliés.
    /// </summary>
    public void SourcesJaquettesChangees()
    {
        CacheJaquettesEnLigne? enLigne;
        lock (_verrou)
            enLigne = _dependances?.JaquettesEnLigne;
        enLigne?.OublierEchecs();
    }

    /// <summary>
    /// Des jaquettes en ligne sont arrivées : la bibliothèque est
    /// actualisée et l'état courant diffusé aux contrôleurs abonnés.
    /// </summary>
    private void SurJaquettesArrivees()
    {
        BibliothequeHote? bibliotheque;
        SuiviJeu? suivi;
        lock (_verrou)
            (bibliotheque, suivi) = (_bibliotheque, _suivi);
        if (bibliotheque is null || !_actif)
            return;

        bibliotheque.Actualiser(forcer: true);
        Diffuser(suivi?.Etat ?? EtatJeu.Pret, null);
    }

    /// <summary>
    /// Relève l'instance du jeu lancé depuis le Salon et diffuse ses changements.
    /// </summary>
    internal void Sonder()
    {
        SuiviJeu? suivi;
        lock (_verrou)
            suivi = _suivi;
        if (suivi is null || !suivi.Occupe)
            return;

        try
        {
            var changements = suivi.Sonder();
            if (changements.Count > 0)
                _bibliotheque?.DefinirEnCours(suivi.Jeu?.Id);

            // Le jeu ferme (ou plante) : la résolution assortie est rendue
            // avant la diffusion.
            if (changements.Any(c => c.Etat is EtatJeuSalon.Termine or EtatJeuSalon.Echec))
                _resolution.Rendre("fin du jeu");

            foreach (var etat in changements)
                Diffuser(etat, sauf: null);
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            _logger.LogDebug("Mode Salon : sonde en échec ({Motif}).", ex.Message);
        }
    }

    private void Repondre(string viewer, uint requete, EtatJeu etat)
    {
        Emettre(viewer, Message(requete, etat));
        Diffuser(etat, sauf: viewer);
    }

    private void Diffuser(EtatJeu etat, string? sauf)
    {
        string[] destinataires;
        lock (_verrou)
            destinataires = _abonnes.Where(a => a != sauf).ToArray();
        foreach (var destinataire in destinataires)
            Emettre(destinataire, Message(0, etat));
    }

    private static EtatSalonMessage Message(uint requete, EtatJeu etat)
        => EtatSalonMessage.Create(requete, etat.Etat, etat.Id, etat.Motif);

    /// <summary>
    /// Émet un message vers un contrôleur. Un contrôleur déjà parti n'est pas
    /// une erreur : l'échec est journalisé et le suivi continue.
    /// </summary>
    private void Emettre(string viewer, DataMessage message)
    {
        try
        {
            _emettre(viewer, message);
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            _logger.LogDebug("Mode Salon : message 0x{Type:X2} non émis vers {Viewer} : {Motif}",
                (byte)message.Type, viewer, ex.Message);
        }
    }
}
