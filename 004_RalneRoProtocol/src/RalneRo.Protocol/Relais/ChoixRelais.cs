using System.Linq;

namespace RalneRo.Protocol.Relais;

/// <summary>Candidat relais avec la latence mesurée par le client et son score de sélection.</summary>
/// <param name="Url">URL canonique du relais.</param>
/// <param name="RttMs">Latence mesurée vers ce relais. Jamais absente : sans latence, pas de candidature.</param>
/// <param name="Charge">Charge annoncée par ce relais.</param>
/// <param name="Score">Score de sélection : le plus bas l'emporte. <paramref name="RttMs"/> aggravée par la charge au carré.</param>
public sealed record CandidatRelais(string Url, double RttMs, int Charge, double Score);

/// <summary>Motif de la décision d'attache : câblé avant la construction de l'interface pour permettre
/// d'expliquer le changement ou sa retenue.</summary>
public enum MotifAttache : int
{
    /// <summary>Pas encore d'attache : premier choix.</summary>
    PremierChoix = 1,
    /// <summary>Session en cours : on ne change jamais en cours de session.</summary>
    EnSession = 6,
    /// <summary>Fonction coupée à la racine par le gardien de la liste.</summary>
    AttacheDynamiqueCoupee = 7,
    /// <summary>L'attache actuelle hors liste : on revient sur l'officiel.</summary>
    AttacheAbsente = 2,
    /// <summary>L'attache actuelle est injoignable : on bascule.</summary>
    AttacheInjoignable = 3,
    /// <summary>L'attache actuelle refuse depuis trop longtemps : on bascule.</summary>
    AttacheRefuseDepuisLongtemps = 4,
    /// <summary>Aucun candidat accepté disponible : on revient sur l'officiel, qui sait inscrire et orienter.</summary>
    RepliOfficiel = 8,
    /// <summary>L'attache actuelle reste : pas de meilleur candidat accepté.</summary>
    Conservee = 0,
    /// <summary>Bascule justifiée : gain absolu ≥ 20 ms et relatif ≥ 30 %.</summary>
    MeilleurScore = 5,
}

/// <summary>Décision d'attache, câblée avant la construction de l'interface pour permettre d'expliquer
/// le changement ou sa retenue.</summary>
/// <param name="Url">Relais retenu.</param>
/// <param name="Change">Vrai si l'attache change (ou se fixe pour la première fois).</param>
/// <param name="Motif">Cause de la décision.</param>
/// <param name="Tire">Candidat tiré, ou null si aucun tirage n'a eu lieu.</param>
public sealed record DecisionAttache(string Url, bool Change, MotifAttache Motif, CandidatRelais? Tire);

/// <summary>
/// Sélection du relais de signalisation. Tout le choix du client est pur :
/// il reçoit des relevés, rend une décision, et le temps ressort comme paramètre, de sorte que
/// l'ensemble se teste sans réseau ni horloge.
/// <para>
/// Score : <c>rtt × (1 + 3 × charge²)</c>, charge ramenée dans 0–100. Un relais vide prime un relais
/// proche mais chargé, et le facteur croît vite au-delà de 50 % de charge. Le score dépend du relais
/// seul, non du poste : ce que le poste mesure, c'est <c>rtt</c>.
/// </para>
/// <para>
/// Hystérésis en deux temps. On retient les candidats à 1,2 fois le meilleur score ; on tire dans
/// l'ensemble retenu avec une probabilité proportionnelle à l'inverse du score, de sorte que deux
/// postes voisins ne choisissent plus mécaniquement le même relais. On ne change d'attache faute de
/// mieux qu'à un gain de score d'au moins 30 % et d'au moins 20 ms absolus.
/// </para>
/// </summary>
public static class ChoixRelais
{
    /// <summary>Durée de refus tolérée avant de changer d'attache faute de mieux.</summary>
    public static readonly TimeSpan RefusProlonge = TimeSpan.FromMinutes(5);

    /// <summary>Période minimale entre deux évaluations de l'attache, et garde anti-battement après une bascule.</summary>
    public static readonly TimeSpan PeriodeReevaluation = TimeSpan.FromMinutes(30);

    /// <summary>Facteur retenant les candidats au score égal ou un peu moins bon que le meilleur.</summary>
    public const double FacteurRetenus = 1.2;

    /// <summary>Gain relatif exigé pour changer d'attache faute de mieux.</summary>
    public const double GainRelatifMin = 0.3;

    /// <summary>Gain absolu exigé pour changer d'attache faute de mieux.</summary>
    public const double GainAbsoluMinMs = 20;

    /// <summary>Nombre d'échecs consécutifs avant de tirer un nouveau relais, dans l'orchestrateur.</summary>
    public const int EchecsAvantNouveauChoix = 3;

    /// <summary>Score de sélection d'un relais. Le plus bas l'emporte.</summary>
    public static double Score(double rttMs, int charge)
    {
        var c = Math.Clamp(charge, 0, 100) / 100.0;
        return Math.Max(0, rttMs) * (1 + 3 * c * c);
    }

    /// <summary>
    /// Candidats d'une liste pour un poste : les acceptés, ceux que le poste sait mesurer, avec latence
    /// et score. Le classement est trié par score puis par URL canonique, pour que l'affichage et les
    /// tests soient déterministes.
    /// </summary>
    /// <param name="rtts">Latences mesurées par le poste, par URL canonique.</param>
    public static IReadOnlyList<CandidatRelais> Candidats(
        IEnumerable<EntreeListeRelais> relais,
        IReadOnlyDictionary<string, double> rtts)
    {
        ArgumentNullException.ThrowIfNull(relais);
        ArgumentNullException.ThrowIfNull(rtts);

        return relais
            .Where(r => r.Accepte)
            .Select(r =>
            {
                var rtt = RttConnu(rtts, r.Url);
                return rtt is { } ms ? new CandidatRelais(r.Url, ms, r.Charge, Score(ms, r.Charge)) : null;
            })
            .OfType<CandidatRelais>()
            .OrderBy(c => c.Score)
            .ThenBy(c => ListeRelais.Cle(c.Url), StringComparer.Ordinal)
            .ToList();
    }

    /// <summary>Entrée de tirage : les candidats au score au plus 1,2 fois le meilleur.</summary>
    public static IReadOnlyList<CandidatRelais> Retenus(IReadOnlyList<CandidatRelais> candidats)
    {
        ArgumentNullException.ThrowIfNull(candidats);
        if (candidats.Count == 0)
            return [];

        var meilleur = candidats.Min(c => c.Score);
        return candidats.Where(c => c.Score <= meilleur * FacteurRetenus).OrderBy(c => c.Score).ToList();
    }

    /// <summary>
    /// Tire un relais parmi les retenus, probabilité proportionnelle à l'inverse du score.
    /// <paramref name="alea"/> rend un nombre dans [0, 1[ : le client passe son générateur, les tests
    /// une valeur fixe. Rend null sur liste vide.
    /// </summary>
    public static CandidatRelais? Tirer(IReadOnlyList<CandidatRelais> retenus, Func<double> alea)
    {
        ArgumentNullException.ThrowIfNull(retenus);
        ArgumentNullException.ThrowIfNull(alea);

        if (retenus.Count == 0)
            return null;

        // Score nul : le candidat l'emporte d'office.
        if (retenus.FirstOrDefault(c => c.Score <= 0) is { } nul)
            return nul;

        var total = retenus.Sum(c => 1 / c.Score);
        var graine = Math.Clamp(alea(), 0, BitConverter.Int64BitsToDouble(
            BitConverter.DoubleToInt64Bits(1) - 1)) * total;

        var cumulatif = 0.0;
        foreach (var candidat in retenus)
        {
            cumulatif += 1 / candidat.Score;
            if (graine < cumulatif)
                return candidat;
        }

        return retenus[^1];
    }

    /// <summary>Sélection bout en bout : candidatures puis tirage.</summary>
    /// <param name="rtts">Latences mesurées par le poste, par URL canonique.</param>
    public static CandidatRelais? Choisir(
        IEnumerable<EntreeListeRelais> relais,
        IReadOnlyDictionary<string, double> rtts,
        Func<double> alea)
    {
        return Tirer(Retenus(Candidats(relais, rtts)), alea);
    }

    /// <summary>
    /// Décision d'attache : où se connecter maintenant. Ne vaut que hors session : en session, le
    /// poste reste où il est.
    /// </summary>
    /// <param name="rtts">Latences mesurées par le poste vers les relais atteignables, par URL canonique.</param>
    /// <param name="attacheActuelle">Relais d'attache actuel, null si premier choix.</param>
    /// <param name="refusDepuis">Instant à partir duquel l'attache actuelle refuse, null si elle accepte.</param>
    /// <param name="maintenant">Instant de la décision.</param>
    /// <param name="exclus">Relais à exclure des candidats pour cette décision seulement : la valeur de
    /// l'attache courante dans <paramref name="liste"/> n'est pas modifiée. Comparaison en clé canonique.
    /// Null ou vide : aucun effet.</param>
    public static DecisionAttache DeciderAttache(
        ContenuListeRelais? liste,
        IReadOnlyDictionary<string, double> rtts,
        string? attacheActuelle,
        DateTimeOffset? refusDepuis,
        bool enSession,
        DateTimeOffset maintenant,
        Func<double> alea,
        IReadOnlyCollection<string>? exclus = null)
    {
        ArgumentNullException.ThrowIfNull(rtts);
        ArgumentNullException.ThrowIfNull(alea);

        var actuelle = string.IsNullOrWhiteSpace(attacheActuelle) ? null : attacheActuelle;

        // Fonction coupée : retour sur l'URL officielle, qui sait inscrire et orienter.
        if (liste is null || !liste.AttacheDynamique)
            return Decision("https://relay.example", actuelle, MotifAttache.AttacheDynamiqueCoupee, null);

        // En session : on n'y touche jamais.
        if (enSession && actuelle is not null)
            return new DecisionAttache(actuelle, false, MotifAttache.EnSession, null);

        // Relais exclus, écartés des candidats pour cette décision, sans jamais modifier l'attache
        // enregistrée.
        var clesExclues = (exclus ?? Array.Empty<string>())
            .Select(ListeRelais.Cle)
            .ToHashSet(StringComparer.Ordinal);

        var tire = Choisir(liste.Relais.Where(r => !clesExclues.Contains(ListeRelais.Cle(r.Url))), rtts, alea);
        if (tire is null)
        {
            // Rien d'acceptable autour : l'officiel prend le relais (inscription, statut), sauf si
            // l'attache actuelle existe et n'est pas exclue.
            if (actuelle is not null && !clesExclues.Contains(ListeRelais.Cle(actuelle)))
                return new DecisionAttache(actuelle, false, MotifAttache.Conservee, null);
            return Decision("https://relay.example", actuelle, MotifAttache.RepliOfficiel, null);
        }

        if (actuelle is null)
            return Decision(tire.Url, null, MotifAttache.PremierChoix, tire);

        var entreeActuelle = liste.Trouver(actuelle);
        if (entreeActuelle is null || clesExclues.Contains(ListeRelais.Cle(actuelle)))
        {
            // L'attache a disparu ou est exclue : bascule inconditionnelle.
            return Decision(tire.Url, actuelle, MotifAttache.AttacheAbsente, tire);
        }

        if (RttConnu(rtts, actuelle) is not { } rttActuelle)
        {
            // Injoignable depuis ce poste : un relais qu'on ne voit pas ne sert à rien.
            return Decision(tire.Url, actuelle, MotifAttache.AttacheInjoignable, tire);
        }

        if (!entreeActuelle.Accepte && refusDepuis is { } depuis && maintenant - depuis > RefusProlonge)
        {
            return Decision(tire.Url, actuelle, MotifAttache.AttacheRefuseDepuisLongtemps, tire);
        }

        var scoreActuel = Score(rttActuelle, entreeActuelle.Charge);
        if (!NettementMeilleur(tire.Score, scoreActuel))
        {
            return new DecisionAttache(actuelle, false, MotifAttache.Conservee, tire);
        }

        return Decision(tire.Url, actuelle, MotifAttache.MeilleurScore, tire);
    }

    /// <summary>Gain acceptable : ≥ 30 % relatif et ≥ 20 ms absolu.</summary>
    public static bool NettementMeilleur(double nouveau, double actuel)
    {
        return nouveau <= actuel * (1 - GainRelatifMin) && actuel - nouveau >= GainAbsoluMinMs;
    }

    /// <summary>Relais de session : même règle sur le chemin hôte + contrôleur entre candidats
    /// communs. Un relais n'est commun que s'il est mesuré des deux côtés et qu'il accepte. Le relais
    /// d'attache n'est gardé que si le choix n'est pas nettement meilleur hors de lui.</summary>
    public static CandidatRelais? ChoisirSession(
        ContenuListeRelais? liste,
        IReadOnlyDictionary<string, double> rttsHote,
        IReadOnlyDictionary<string, double> rttsControleur,
        string? attache,
        Func<double> alea)
    {
        ArgumentNullException.ThrowIfNull(rttsHote);
        ArgumentNullException.ThrowIfNull(rttsControleur);
        ArgumentNullException.ThrowIfNull(alea);

        if (liste is null)
            return null;

        var cleAttache = ListeRelais.Cle(attache);
        CandidatRelais? gardeAttache = null;
        var communs = new List<CandidatRelais>();
        foreach (var r in liste.Relais)
        {
            if (RttConnu(rttsHote, r.Url) is not { } rttHote
                || RttConnu(rttsControleur, r.Url) is not { } rttControleur)
            {
                continue;
            }

            var candidat = new CandidatRelais(r.Url, rttHote + rttControleur, r.Charge,
                Score(rttHote + rttControleur, r.Charge));
            if (ListeRelais.Cle(r.Url) == cleAttache)
                gardeAttache = candidat;
            else if (r.Accepte)
                communs.Add(candidat);
        }

        if (communs.Count == 0)
            return null;

        var tire = Tirer(Retenus(communs.OrderBy(x => x.Score).ToList()), alea);
        if (tire is null)
            return null;
        if (gardeAttache is not null && !NettementMeilleur(tire.Score, gardeAttache.Score))
            return null;
        return tire;
    }

    private static DecisionAttache Decision(
        string url, string? actuelle, MotifAttache motif, CandidatRelais? tire) =>
        new(url, actuelle is null || ListeRelais.Cle(url) != ListeRelais.Cle(actuelle), motif, tire);

    private static double? RttConnu(IReadOnlyDictionary<string, double> rtts, string url)
    {
        if (!rtts.TryGetValue(ListeRelais.Cle(url), out var rtt) || !double.IsFinite(rtt) || rtt < 0)
            return null;
        return rtt;
    }
}
