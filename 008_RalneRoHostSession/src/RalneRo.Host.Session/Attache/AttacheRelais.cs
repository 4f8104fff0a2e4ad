namespace RalneRo.Host.Session.Attache;

using Microsoft.Extensions.Logging;
using RalneRo.Protocol;
using RalneRo.Protocol.MiseAJour;
using RalneRo.Protocol.Relais;
using System.Diagnostics;
using System.Globalization;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using System.Threading.Channels;

public sealed partial class AttacheRelais : IResolutionRelais, IContexteRelaisSession, IDisposable
{
    public static readonly TimeSpan AgeMaxVecteurSession = TimeSpan.FromHours(2);

    public static readonly TimeSpan DureeExclusion = ChoixRelais.PeriodeReevaluation;

    public static readonly TimeSpan DureeExclusionVidage = ChoixRelais.PeriodeReevaluation;

    public static readonly TimeSpan AttenteFichierApresVidage = TimeSpan.FromSeconds(10);

    public static readonly TimeSpan SurveillanceConsole = TimeSpan.FromMinutes(1);

    public static readonly TimeSpan SurveillanceSecondaire = TimeSpan.FromSeconds(5);

    private static readonly JsonSerializerOptions Json = new();

    private readonly string _dossier;
    private readonly int? _session;
    private readonly SourceListeRelais _source;
    private readonly Func<IReadOnlyList<EntreeListeRelais>, CancellationToken, Task<IReadOnlyList<MesureLatence>>> _sonder;
    private readonly ClientSondeHttp _clientSonde;
    private readonly TimeProvider _horloge;
    private readonly Func<double> _alea;
    private readonly ILogger _logger;
    private string _actuelle;
    private bool _actuelleLue;

    /// <summary>Moment depuis lequel la liste signée marque le relais courant comme refusant de nouveaux agents.</summary>
    private DateTimeOffset? _refusDepuis;

    /// <summary>
    /// Choix retenu par la surveillance en l'absence de contrôleur local, appliqué au prochain
    /// rendez-vous.
    /// </summary>
    private string _enAttente;

    /// <summary>Le relais courant a redémarré : reconnexion à lui tant qu'il n'est pas exclu.</summary>
    private bool _redemarrage;

    /// <summary>Dernière annonce de rôle, pour logguer une fois par période et non à chaque poll (5 s).</summary>
    private string _derniereAnnonce;

    /// <summary>Relais vidé signalé à l'agent secondaire, dont il attend que le fichier d'attache s'écarte.</summary>
    private string _quitteParSecondaire;

    private readonly SemaphoreSlim _evaluation = new(1, 1);
    private readonly object _etat = new();
    private readonly Dictionary<string, int> _echecs = new(StringComparer.Ordinal);
    private readonly Dictionary<string, DateTimeOffset> _exclusions = new(StringComparer.Ordinal);
    private DateTimeOffset _derniereEvaluation = DateTimeOffset.MinValue;
    private IReadOnlyDictionary<string, double> _derniersRtts = new Dictionary<string, double>();
    private DateTimeOffset _derniersRttsLe = DateTimeOffset.MinValue;

    public AttacheRelais(OptionsAttacheRelais options)
    {
        ArgumentNullException.ThrowIfNull(options);
        _dossier = options.DossierEtat;
        _session = options.SessionSecondaire;
        _horloge = options.Horloge ?? TimeProvider.System;
        _alea = options.Alea ?? Random.Shared.NextDouble;
        _logger = options.Logger ?? Microsoft.Extensions.Logging.Abstractions.NullLogger.Instance;
        _source = new SourceListeRelais(_dossier, options.Telecharger, _logger, options.Cles, _horloge);
        if (options.Sonder is { } sonder) _sonder = sonder;
        else
        {
            _clientSonde = new ClientSondeHttp();
            var sonde = new SondeRelais(
                famille => new PriseSondeUdp(famille), _clientSonde, horloge: _horloge);
            _sonder = (relais, ct) => sonde.MesurerAsync(relais, ct);
        }
        PeriodeSurveillance = options.PeriodeSurveillance ?? (_session is null ? SurveillanceConsole : SurveillanceSecondaire);
    }

    /// <summary>Période à laquelle la couche d'attache doit rappeler <see cref="SurveillerAsync"/>.</summary>
    public TimeSpan PeriodeSurveillance { get; }

    /// <summary>Attache courante, telle que livrée au transport : l'URL du relais, ou <c>null</c> tant qu'aucun n'a été retenu.</summary>
    public string Actuelle
    {
        get { lock (_etat) return _actuelle; }
    }

    // ------------------------------------------------------------ rendez-vous

    public async Task<string> ResoudreAsync(string serveurPersonnalise, MotifConnexion motif, int controleursLocaux, CancellationToken annulation)
    {
        if (Personnalise(serveurPersonnalise) is { } perso) return perso;

        // L'agent secondaire suit l'attache de l'agent console, en s'y rattachant : l'URL choisie
        // s'inscrit dans la fiche d'hôte quand l'agent console prend un contrôleur.
        if (EstSecondaire)
        {
            var fichier = UrlDuFichier();
            string quitte;
            lock (_etat)
            {
                quitte = motif == MotifConnexion.VidageRelais ? _quitteParSecondaire : null;
                _quitteParSecondaire = null;
            }
            // Un vidage arrive alors que l'agent console ferme l'hôte, avant que la prise en main
            // expire : le fichier désigne encore le relais quitté. On attend son basculement vers le
            // pool, dans la limite ; sans ce garde-fou l'agent resterait sur le relais vidé.
            var debut = Stopwatch.GetTimestamp();
            while (quitte is not null
                && ListeRelais.Cle(fichier) == quitte
                && Stopwatch.GetElapsedTime(debut) < AttenteFichierApresVidage)
            {
                await Task.Delay(TimeSpan.FromMilliseconds(200), annulation).ConfigureAwait(false);
                fichier = UrlDuFichier();
            }
            Annoncer("secondaire:" + ListeRelais.Cle(fichier), () =>
                _logger.LogInformation("Agent de session : attache au relais {Url} (choisi par l'agent console).", fichier));
            return fichier;
        }

        await _evaluation.WaitAsync(annulation).ConfigureAwait(false);
        try
        {
            lock (_etat)
            {
                LireActuelleInitiale();
                if (motif == MotifConnexion.Changement && _enAttente is { } retenu)
                {
                    _enAttente = null;
                    return retenu;
                }
                _enAttente = null;
                if (motif == MotifConnexion.RedemarrageRelais) _redemarrage = true;

                // Le relais courant s'est redémarré (DISC d'arrêt du serveur, overlay vidé ou base
                // d'un site hors ligne) : on se reconnecte à lui sans interroger la liste, tant qu'il
                // est joignable. La liste peut omettre l'attache en cours d'évènement (retrait de
                // l'overlay ou de la base officielle), ce qui ferait conclure à un relais inconnu et
                // déclencherait un basculement alors que la prise en main continue. Une attache
                // tombée en échec s'arrête au troisième essai et retombe sur le choix normal : un
                // redémarrage laisse de toute façon un étang de silence en cours de session.
                if (_redemarrage && _actuelle is { } courant
                    && !EstExclu(courant, _horloge.GetUtcNow())
                    && _echecs.GetValueOrDefault(ListeRelais.Cle(courant)) is var cumules)
                {
                    _logger.LogInformation(
                        "Relais d'attache : {Url} redémarre, reconnexion au même relais (échecs {Echecs}/{Max}).",
                        courant, cumules, ChoixRelais.EchecsAvantNouveauChoix);
                    return courant;
                }
                _redemarrage = false;
            }
            return (await EvaluerAsync(Libelle(motif), actuelle: _actuelle,
                    EnSession(controleursLocaux), annulation).ConfigureAwait(false)).Url;
        }
        finally { _evaluation.Release(); }
    }

    /// <summary>Leces, 3e et 4e paragraphes.</summary>
    public void SignalerResultat(string relais, bool connecte)
    {
        // L'agent secondaire de session ne fait que suivre l'attache de l'agent console : il
        // n'enregistre ni le choix ni ses échecs.
        if (EstSecondaire) return;
        if (string.IsNullOrEmpty(relais)) return;
        var cle = ListeRelais.Cle(relais);
        lock (_etat)
        {
            if (connecte)
            {
                _echecs.Remove(cle);
                _redemarrage = false;
                return;
            }
            if (_echecs.GetValueOrDefault(cle) + 1 is var cumules and < ChoixRelais.EchecsAvantNouveauChoix)
            {
                _echecs[cle] = cumules;
                return;
            }
            _echecs.Remove(cle);
            _exclusions[cle] = _horloge.GetUtcNow() + DureeExclusion;
            _redemarrage = false;
        }
        _logger.LogWarning(
            "Relais d'attache : {Url} injoignable après {N} essais consécutifs, nouveau choix sans lui pendant {Minutes} min.",
            relais, ChoixRelais.EchecsAvantNouveauChoix, (int)DureeExclusion.TotalMinutes);
    }

    /// <summary>
    /// Le relais d'attache est vidé par son administrateur : il est exclu pendant une période,
    /// le prochain choix se fait sans lui.
    /// </summary>
    public void SignalerVidage(string relais)
    {
        if (string.IsNullOrEmpty(relais)) return;
        var cle = ListeRelais.Cle(relais);
        lock (_etat)
        {
            // L'agent secondaire n'exclut pas : il retient le relais quitté pour attendre que le
            // fichier d'attache de l'agent console s'en écarte.
            if (EstSecondaire)
            {
                _quitteParSecondaire = cle;
                return;
            }
            _echecs.Remove(cle);
            _exclusions[cle] = _horloge.GetUtcNow() + DureeExclusionVidage;
            _redemarrage = false;
        }
        _logger.LogWarning(
            "Relais d'attache : {Url} est vidé par son administrateur, nouveau choix sans lui pendant {Minutes} min.",
            relais, (int)DureeExclusionVidage.TotalMinutes);
    }

    // ------------------------------------------------------------ surveillance

    /// <summary>
    /// Réévaluation de l'attache pendant une connexion active, avec un compte fixe de contrôleurs :
    /// délègue à <see cref="SurveillerAsync(string, string, Func{int}, CancellationToken)"/>.
    /// </summary>
    public Task<string> SurveillerAsync(string serveurPersonnalise, string relaisCourant, int controleursLocaux, CancellationToken annulation)
        => SurveillerAsync(serveurPersonnalise, relaisCourant, () => controleursLocaux, annulation);

    /// <summary>
    /// Une étape de surveillance. Renvoie l'URL d'un relais mieux placé, ou <c>null</c> quand
    /// l'attache courante est à conserver. <paramref name="controleursLocaux"/> est relu à chaque
    /// évaluation : la surveillance suspend le choix pendant une prise en main, y compris une prise
    /// en main qui arrive pendant l'évaluation d'un basculement.
    /// </summary>
    public async Task<string> SurveillerAsync(string serveurPersonnalise, string relaisCourant, Func<int> controleursLocaux, CancellationToken annulation)
    {
        ArgumentNullException.ThrowIfNull(controleursLocaux);
        if (Personnalise(serveurPersonnalise) is not null) return null;

        if (EstSecondaire)
        {
            if (controleursLocaux() > 0) return null;
            var fichier = UrlDuFichier();
            if (ListeRelais.Cle(fichier) == ListeRelais.Cle(relaisCourant)) return null;
            _logger.LogInformation(
                "Agent de session : l'agent console a changé d'attache, {Avant} → {Apres}.", relaisCourant, fichier);
            return fichier;
        }

        // Réévaluation au plus une fois par période.
        var maintenant = _horloge.GetUtcNow();
        lock (_etat)
        {
            if (maintenant - _derniereEvaluation < ChoixRelais.PeriodeReevaluation) return null;
        }
        // Pas de réévaluation pendant une prise en main.
        if (EnSession(controleursLocaux()))
        {
            return null;
        }

        await _evaluation.WaitAsync(annulation).ConfigureAwait(false);
        try
        {
            var decision = await EvaluerAsync("périodique", actuelle: relaisCourant,
                    enSession: false, annulation, enSessionAuMoment: () => EnSession(controleursLocaux())).ConfigureAwait(false);
            if (!decision.Change) return null;
            // Le choix est retenu pour le rendez-vous de reconnexion.
            lock (_etat) _enAttente = decision.Url;
            _logger.LogInformation("Relais d'attache : changement {Avant} → {Apres}, reconnexion.", relaisCourant, decision.Url);
            return decision.Url;
        }
        finally { _evaluation.Release(); }
    }

    /// <summary>Le pool de relais de l'agent, pour les agents de session embarqués.</summary>
    public ContexteRelaisSession ContexteSession()
    {
        var liste = _source.LireCache();
        if (liste is null) return null;

        // Le score mesuré de l'agent (Lecho, paragraphe 6), sans nouvelle sonde : les derniers RTT
        // s'il vient d'évaluer, sinon le vecteur de son fichier d'attache. Une mesure trop
        // ancienne n'est pas livrée.
        var maintenant = _horloge.GetUtcNow();
        IReadOnlyDictionary<string, double> mesures;
        lock (_etat)
        {
            mesures = maintenant - _derniersRttsLe <= AgeMaxVecteurSession
                ? _derniersRtts
                : new Dictionary<string, double>();
        }
        if (mesures.Count == 0 && FichierAttacheRelais.Lire(_dossier) is { Scores: { Count: > 0 } } fichier
            && maintenant - new DateTimeOffset(DateTime.SpecifyKind(fichier.EvalueLe, DateTimeKind.Utc)) <= AgeMaxVecteurSession)
            mesures = fichier.Scores
                .Where(s => s.RttMs is { } rtt && double.IsFinite(rtt) && rtt >= 0 && ListeRelais.UrlValide(s.Url))
                .GroupBy(s => ListeRelais.Cle(s.Url))
                .ToDictionary(g => g.Key, g => g.First().RttMs!.Value, StringComparer.Ordinal);
        return mesures.Count > 0 ? new ContexteRelaisSession(liste, mesures) : null;
    }

    // ------------------------------------------------------------ évaluation

    private async Task<DecisionAttache> EvaluerAsync(string raison, string actuelle, bool enSession, CancellationToken annulation, Func<bool> enSessionAuMoment = null)
    {
        var liste = await _source.ObtenirAsync(annulation).ConfigureAwait(false);
        var maintenant = _horloge.GetUtcNow();
        // L'attache courante n'est retenue que si c'est le relais officiel ou un relais de la liste.
        var valide = actuelle is not null
            && (ListeRelais.Cle(actuelle) == ListeRelais.Cle("https://relay.example") || liste?.Trouver(actuelle) is not null) ? actuelle : null;

        string[] exclus;
        DateTimeOffset? refusDepuis;
        lock (_etat)
        {
            foreach (var expiree in _exclusions.Where(e => e.Value <= maintenant).Select(e => e.Key).ToList())
                _exclusions.Remove(expiree);
            exclus = _exclusions.Keys.ToArray();
            // La prise en main ne protège l'attache que si elle est valide et non écartée.
            enSession = enSession && valide is not null && !_exclusions.ContainsKey(ListeRelais.Cle(valide));
            // Le refus du relais d'attache se lit dans la liste signée, pas sur la sonde
            // (Lecho, paragraphe 4) : la durée court depuis que ce constat vaut.
            if (valide is not null && liste?.Trouver(valide)?.Accepte == false)
                _refusDepuis ??= maintenant;
            else
                _refusDepuis = null;
            refusDepuis = _refusDepuis;
        }

        IReadOnlyList<MesureLatence> mesures = Array.Empty<MesureLatence>();
        if (liste is { AttacheDynamique: true, Relais.Count: > 0 } && !enSession)
            mesures = await _sonder(liste.Relais, annulation).ConfigureAwait(false);

        var decision = ChoixRelais.DeciderAttache(liste, SondeRelais.EnVecteur(mesures), valide,
            refusDepuis, enSession, maintenant, _alea, exclus);
        if (decision.Change && !enSession && valide is not null && !MemoryExtensions.Contains(exclus, ListeRelais.Cle(valide))
            && (enSessionAuMoment?.Invoke() ?? false))
        {
            raison += ", prise en main arrivée pendant l'évaluation";
            decision = ChoixRelais.DeciderAttache(liste, SondeRelais.EnVecteur(mesures), valide,
                refusDepuis, true, maintenant, _alea, exclus);
        }
        lock (_etat)
        {
            if (decision.Change) _refusDepuis = null;
            // Une évaluation sans mesure n'efface pas les derniers RTT.
            if (SondeRelais.EnVecteur(mesures) is { Count: > 0 } scores)
            {
                _derniersRtts = scores;
                _derniersRttsLe = maintenant;
            }
            _actuelle = decision.Url;
            _actuelleLue = true;
            _derniereEvaluation = maintenant;
        }
        var scoresFichier = Scores(liste, mesures);
        Journaliser(raison, decision, liste, scoresFichier, exclus);
        EcrireFichier(decision, scoresFichier, maintenant);
        return decision;
    }

    /// <summary>
    /// Reprend une seule fois l'attache du fichier, si elle désigne une URL valide.
    /// Appelé sous verrou.
    /// </summary>
    private void LireActuelleInitiale()
    {
        if (_actuelleLue) return;
        _actuelleLue = true;
        var depuis = FichierAttacheRelais.Lire(_dossier);
        if (depuis is not null && ListeRelais.UrlValide(depuis.Url)) _actuelle = depuis.Url;
    }

    private bool EstExclu(string relais, DateTimeOffset maintenant)
        => _exclusions.TryGetValue(ListeRelais.Cle(relais), out var jusqua) && jusqua > maintenant;

    /// <summary>
    /// <c>true</c> tant qu'un autre agent du même poste, à l'activité récente, sert au moins un contrôleur.
    /// </summary>
    private bool AutresAgentsOccupes()
    {
        try
        {
            if (!Directory.Exists(_dossier)) return false;
            var propre = ContratLocalMiseAJour.NomFichierActivite(_session);
            foreach (var chemin in Directory.EnumerateFiles(_dossier, "activite*.json"))
            {
                if (string.Equals(Path.GetFileName(chemin), propre, StringComparison.OrdinalIgnoreCase)) continue;
                if (DateTime.UtcNow - File.GetLastWriteTimeUtc(chemin) > ContratLocalMiseAJour.PeremptionActivite) continue;
                try
                {
                    var acte = JsonSerializer.Deserialize<ActiviteAgent>(File.ReadAllBytes(chemin), Json);
                    if (acte is not null && acte.Controleurs > 0) return true;
                }
                catch (JsonException) { }
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
        return false;
    }

    /// <summary>
    /// Une prise en main est-elle en cours, celle de cet agent ou celle d'un autre agent du même poste ?
    /// </summary>
    private bool EnSession(int controleursLocaux)
        => controleursLocaux > 0 || AutresAgentsOccupes();

    /// <summary>
    /// Le score (Lecho, paragraphe 6) des relais de la liste, mesurés ou non, pour le fichier et pour
    /// le diagnostic.
    /// </summary>
    private static IReadOnlyList<ScoreAttache> Scores(
        ContenuListeRelais liste, IReadOnlyList<MesureLatence> mesures)
    {
        if (liste is null || mesures.Count == 0) return [];
        var parCle = mesures.GroupBy(m => ListeRelais.Cle(m.Url))
            .ToDictionary(g => g.Key, g => g.First(), StringComparer.Ordinal);
        return liste.Relais.Select(r =>
        {
            var m = parCle.GetValueOrDefault(ListeRelais.Cle(r.Url));
            return new ScoreAttache
            {
                Url = r.Url,
                RttMs = m?.RttMs is { } rtt ? Math.Round(rtt, 1) : null,
                Methode = (m?.Methode ?? default).ToString().ToLowerInvariant(),
                Charge = r.Charge,
                Accepte = r.Accepte,
                Score = m?.RttMs is { } score ? Math.Round(ChoixRelais.Score(score, r.Charge), 1) : null,
            };
        }).ToList();
    }

    private void Journaliser(string raison, DecisionAttache decision, ContenuListeRelais liste, IReadOnlyList<ScoreAttache> scores, IReadOnlyCollection<string> exclus)
    {
        var detail = new StringBuilder();
        if (scores.Count > 0)
        {
            detail.Append(" — mesures : ");
            detail.AppendJoin(" ; ", scores.Select(s => string.Create(
                CultureInfo.InvariantCulture, $"{ListeRelais.Cle(s.Url)} {(s.RttMs is { } rtt ? $"{rtt:0.#} ms {s.Methode}" : "injoignable")}, charge {s.Charge} %{(s.Accepte ? "" : ", refuse")}{(s.Score is { } score ? $", score {score:0.#}" : "")}")));
        }
        else if (liste is null)
        {
            detail.Append(" — aucune liste signée valide");
        }
        else if (!liste.AttacheDynamique)
        {
            detail.Append(" — attache dynamique coupée par la gestion, aucune sonde");
        }
        if (exclus.Count > 0) detail.Append(" — écartés : ").AppendJoin(", ", exclus);

        _logger.LogInformation(
            "Relais d'attache ({Raison}) : {Url}, {Decision} ({Motif}){Detail}.",
            raison, decision.Url, decision.Change ? "CHANGÉ" : "inchangé", decision.Motif, detail.ToString());
    }

    /// <summary>Vecteur de choix pour les agents secondaires (Leces, paragraphe 5).</summary>
    private void EcrireFichier(DecisionAttache decision, IReadOnlyList<ScoreAttache> scores, DateTimeOffset maintenant)
    {
        var precedent = FichierAttacheRelais.Lire(_dossier);
        var fichier = new FichierAttacheRelais
        {
            Url = decision.Url,
            // Le moment du choix n'avance qu'avec un changement d'attache : un agent qui reste est
            // au même âge qu'au premier choix.
            ChoisiLe = precedent is not null && ListeRelais.Cle(precedent.Url) == ListeRelais.Cle(decision.Url)
                && precedent.ChoisiLe != default ? precedent.ChoisiLe : maintenant.UtcDateTime,
            EvalueLe = maintenant.UtcDateTime,
            Motif = decision.Motif.ToString(),
            Scores = scores,
        };
        if (!fichier.Ecrire(_dossier))
        {
            _logger.LogWarning(
                "Relais d'attache : impossible d'écrire {Fichier} (les agents de session resteront sur l'officiel).",
                "relais-attache.json");
        }
    }

    /// <summary>
    /// URL de l'attache du fichier, prise dans la liste signée en cache : jamais une URL
    /// écrite par un tiers dans ce fichier, pour ne pas rediriger les connexions hors de la
    /// liste signée du serveur.
    /// </summary>
    private string UrlDuFichier()
    {
        var fichier = FichierAttacheRelais.Lire(_dossier);
        if (fichier is null || !ListeRelais.UrlValide(fichier.Url) || ServeurRelais.EstOfficiel(fichier.Url))
            return "https://relay.example";
        if (_source.LireCache()?.Trouver(fichier.Url) is { } connu) return connu.Url;

        Annoncer("inconnu:" + ListeRelais.Cle(fichier.Url), () => _logger.LogWarning(
            "{Fichier} désigne {Url}, absent de la liste signée en cache : relais officiel.", "relais-attache.json", fichier.Url));
        return "https://relay.example";
    }

    /// <summary>
    /// URL option du serveur personnalisé, si l'option est renseignée : chemin choisi par
    /// l'installateur, le pool de relais ne sert alors à rien.
    /// </summary>
    private string Personnalise(string serveurPersonnalise)
    {
        var perso = ServeurRelais.Personnalise(serveurPersonnalise);
        if (perso.Length == 0) return null;
        Annoncer("perso:" + perso, () => _logger.LogInformation(
            "Serveur personnalisé {Url} : pool de relais désactivé, attache fixe.", perso));
        return perso;
    }

    /// <summary>Logguer une annonce de rôle une fois, et non à chaque poll.</summary>
    private void Annoncer(string cle, Action journal)
    {
        lock (_etat)
        {
            if (cle == _derniereAnnonce) return;
            _derniereAnnonce = cle;
        }
        journal();
    }

    private static string Libelle(MotifConnexion motif) => motif switch
    {
        MotifConnexion.Demarrage => "démarrage",
        MotifConnexion.RedemarrageRelais => "redémarrage du relais",
        MotifConnexion.Changement => "changement",
        MotifConnexion.VidageRelais => "relais vidé",
        _ => "reconnexion"
    };

    public void Dispose()
    {
        _clientSonde?.Dispose();
        _evaluation.Dispose();
    }
}
