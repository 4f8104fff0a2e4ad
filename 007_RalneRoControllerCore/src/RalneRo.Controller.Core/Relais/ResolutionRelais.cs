/*
 * Picks the relay URL the controller should talk to for one machine. When no custom server is
 * configured, ResoudreAsync starts the directory lookup and, if it has not answered within 750 ms,
 * races probes of the fallback candidates against it. A directory answer wins; otherwise
 * candidates from the last relay, the official relay and the cached or refreshed list are probed
 * with PremierQuiVoitAsync. ResoudreApresVidageAsync repeats that resolution while excluding a
 * relay being left. The relay-list cache file in the state directory is read without locking,
 * refreshed in the background, and written through a temporary file under a lock.
 */
using System.Diagnostics;
using System.Net.Http;
using System.Text.Json;
using RalneRo.Controller.Core.Machines;
using RalneRo.Controller.Core.Reglages;
using RalneRo.Protocol;
using RalneRo.Protocol.Comptes;
using RalneRo.Protocol.Relais;

namespace RalneRo.Controller.Core.Relais
{
    /// <summary>
    /// Choix du relais que le contrôleur utilise. L'annuaire fait foi quand il répond. À défaut
    /// (annuaire lent ou sans relais pour la machine), le repli sonde le dernier relais connu, puis le
    /// relais officiel, puis la liste publiée. Serveur personnalisé : aucun pool, la cible configurée
    /// est utilisée telle quelle.
    /// </summary>
    public sealed partial class ResolutionRelais
    {
        public static readonly TimeSpan DelaiAnnuaire = TimeSpan.FromSeconds(4);
        public static readonly TimeSpan DelaiAvantSondeParallele = TimeSpan.FromMilliseconds(750);
        public static readonly TimeSpan DelaiSonde = TimeSpan.FromSeconds(4);
        public static readonly TimeSpan AgeRafraichissementListe = TimeSpan.FromHours(1);
        public static readonly TimeSpan DelaiRechercheApresVidage = TimeSpan.FromSeconds(30);
        public static readonly TimeSpan PauseRechercheApresVidage = TimeSpan.FromMilliseconds(1500);
        public static readonly TimeSpan DelaiPriorite = TimeSpan.FromSeconds(1.5);
        public const string NomFichierCache = "relais.json";

        /// <summary>
        /// Process-wide instance built lazily on first access to Courante, rooted in the resolved
        /// controller state directory.
        /// </summary>
        private static readonly Lazy<ResolutionRelais> Instance =
            new(() => new ResolutionRelais(ControllerStateDirectories.Resoudre()));

        private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);

        private readonly string _dossier;
        private readonly HttpClient _http;
        private readonly MachineListClient _relais;
        /// <summary>
        /// Resolved once in the constructor; when null, ServeurComptes follows the shared current
        /// value on each read.
        /// </summary>
        private readonly string? _serveurComptesFixe;
        /// <summary>
        /// Injectable clock, used both to check the cached list and to measure its age.
        /// </summary>
        private readonly Func<DateTimeOffset> _maintenant;
        private readonly object _verrouFichier = new();
        /// <summary>
        /// Flag set to 0 or 1 with Interlocked so that at most one background list refresh runs at
        /// a time.
        /// </summary>
        private int _rafraichissementEnCours;
        /// <summary>
        /// Keys passed to ListeRelais.Verifier; the official keys when the caller supplies none.
        /// </summary>
        private readonly IReadOnlyDictionary<string, string>? _cles;

        public static ResolutionRelais Courante => Instance.Value;

        public ResolutionRelais(
            string dossier, HttpClient? http = null, string? serveurComptes = null,
            Func<DateTimeOffset>? maintenant = null,
            IReadOnlyDictionary<string, string>? cles = null)
        {
            ArgumentException.ThrowIfNullOrWhiteSpace(dossier);
            _dossier = dossier;
            // The default client keeps a 10 s timeout, but probes are cut sooner by the 4 s
            // DelaiSonde token.
            _http = http ?? new HttpClient { Timeout = TimeSpan.FromSeconds(10) };
            _relais = new MachineListClient(_http);
            _serveurComptesFixe = serveurComptes is null
                ? null
                : RalneRo.Protocol.Comptes.ServeurComptes.Resoudre(serveurComptes);
            _maintenant = maintenant ?? (() => DateTimeOffset.UtcNow);
            _cles = cles ?? JetonSigne.ClesOfficielles;
        }

        public string ServeurComptes => _serveurComptesFixe ?? RalneRo.Protocol.Comptes.ServeurComptes.Courant;

        public string CheminCache => Path.Combine(_dossier, NomFichierCache);

        /// <summary>Pool de relais actif : aucun serveur personnalisé n'est configuré.</summary>
        public static bool PoolActif(string? serveurConfigure) =>
            !ServeurRelais.EstPersonnalise(serveurConfigure);

        public async Task<RelaisResolu> ResoudreAsync(
            string machineId, string? serveurConfigure, string? dernierRelais, CancellationToken ct,
            string? exclu = null)
        {
            // A custom server bypasses the directory and every probe, and its resolved target is
            // returned as is.
            if (!PoolActif(serveurConfigure))
                return new RelaisResolu(
                    ServeurRelais.Resoudre(serveurConfigure), OrigineRelais.Personnalise);
            var annuaire = AnnuaireAsync(machineId, ct);
            if (await Task.WhenAny(annuaire, Task.Delay(DelaiAvantSondeParallele, ct)).ConfigureAwait(false) != annuaire)
            {
                // L'annuaire tarde : les premiers candidats sont sondés en parallèle de son attente.
                var premiers = CandidatsRepli(dernierRelais, null, exclu);
                using var arret = CancellationTokenSource.CreateLinkedTokenSource(ct);
                var sonde = PremierQuiVoitAsync(machineId, premiers, arret.Token);
                // Early return only when the probe finishes first and actually found the machine;
                // a null probe result or a faster directory falls through to wait for the
                // directory.
                if (await Task.WhenAny(annuaire, sonde).ConfigureAwait(false) == sonde &&
                    sonde.IsCompletedSuccessfully && sonde.Result is not null)
                    return new RelaisResolu(sonde.Result, OrigineRelais.Repli);
                // Stops the early probes before waiting on the directory, so they do not keep
                // running alongside the later probe.
                await arret.CancelAsync().ConfigureAwait(false);
            }
            var reponse = await annuaire.ConfigureAwait(false);
            if (reponse.Relais is not null)
            {
                // A successful directory answer still triggers a non-blocking refresh of a stale
                // or invalid cached list.
                RafraichirListeSiAncienne();
                return new RelaisResolu(reponse.Relais, OrigineRelais.Annuaire);
            }
            // With the Joint flag set, the list is fetched again and the cache is used only if
            // that fetch returns null; otherwise only the cache is consulted.
            var liste = reponse.Joint
                ? await RafraichirListeAsync(ct).ConfigureAwait(false) ?? ListeEnCache()
                : ListeEnCache();
            var candidats = CandidatsRepli(dernierRelais, liste, exclu);
            var trouve = await PremierQuiVoitAsync(
                machineId, candidats, ct, Prioritaires(candidats, dernierRelais)).ConfigureAwait(false);
            if (trouve is not null)
                return new RelaisResolu(trouve, OrigineRelais.Repli);
            return new RelaisResolu(Normaliser(dernierRelais) ?? "https://relay.example", OrigineRelais.ParDefaut);
        }

        /// <summary>
        /// Fin d'un vidage de relais : l'annuaire est interrogé de nouveau, en excluant le relais quitté.
        /// Tant qu'il désigne encore ce relais, la recherche reprend après une pause, jusqu'au délai maximal.
        /// </summary>
        public async Task<RelaisResolu> ResoudreApresVidageAsync(
            string machineId, string? serveurConfigure, string relaisQuitte, CancellationToken ct,
            TimeSpan? delaiMax = null, TimeSpan? pause = null)
        {
            var cleQuitte = ListeRelais.Cle(relaisQuitte);
            var debut = Stopwatch.GetTimestamp();
            var limite = delaiMax ?? DelaiRechercheApresVidage;
            while (true)
            {
                // Passes no last relay and excludes the relay being left, so neither ends up at
                // the head of the candidate list.
                var resolu = await ResoudreAsync(
                    machineId, serveurConfigure, null, ct, exclu: relaisQuitte).ConfigureAwait(false);
                if (resolu.Origine == OrigineRelais.Personnalise)
                    return resolu;
                // A ParDefaut result is never accepted here, even when it differs from the relay
                // being left; the loop waits and retries instead.
                if (resolu.Origine is OrigineRelais.Annuaire or OrigineRelais.Repli &&
                    ListeRelais.Cle(resolu.Url) != cleQuitte)
                    return resolu;
                // Once the deadline has passed, a result still pointing at the relay being left is
                // replaced by the official relay, unless that is the relay being left; any other
                // result is returned as it stands.
                if (Stopwatch.GetElapsedTime(debut) >= limite)
                    return ListeRelais.Cle(resolu.Url) == cleQuitte &&
                           ListeRelais.Cle("https://relay.example") != cleQuitte
                        ? new RelaisResolu("https://relay.example", OrigineRelais.ParDefaut)
                        : resolu;
                // The delay observes ct, so cancellation ends the loop with an exception rather
                // than a result.
                await Task.Delay(pause ?? PauseRechercheApresVidage, ct).ConfigureAwait(false);
            }
        }

        /// <summary>
        /// Candidats du repli, dans l'ordre : le dernier relais connu, puis le relais officiel, puis la
        /// liste publiée, sans doublon. L'URL exclue n'y figure jamais.
        /// </summary>
        public static IReadOnlyList<string> CandidatsRepli(
            string? dernierRelais, ContenuListeRelais? liste, string? exclu = null)
        {
            var cles = new HashSet<string>(StringComparer.Ordinal);
            var exc = Normaliser(exclu);
            // Seeding the key set with the excluded URL makes the later Add calls reject it like a
            // duplicate.
            if (exc is not null) cles.Add(ListeRelais.Cle(exc));
            var candidats = new List<string>();
            foreach (var url in new[] { dernierRelais, "https://relay.example" }
                     .Concat(liste?.Relais.Select(r => r.Url) ?? Array.Empty<string>()))
            {
                var normalisee = Normaliser(url);
                // Invalid URLs are dropped, and a URL whose key is already present keeps its first
                // position, e.g. last relay equal to the official one yields it only once, first.
                if (normalisee is not null && cles.Add(ListeRelais.Cle(normalisee)))
                    candidats.Add(normalisee);
            }
            return candidats;
        }

        /// <summary>
        /// Nombre de candidats en tête de liste qui sont le dernier relais connu ou le relais officiel :
        /// ce sont eux qui bénéficient d'un délai de priorité lors de la sonde.
        /// </summary>
        public static int Prioritaires(
            IReadOnlyList<string> candidats, string? dernierRelais)
        {
            var cles = new HashSet<string>(StringComparer.Ordinal)
            {
                ListeRelais.Cle("https://relay.example"),
            };
            var dernier = Normaliser(dernierRelais);
            if (dernier is not null) cles.Add(ListeRelais.Cle(dernier));
            return candidats.TakeWhile(c => cles.Contains(ListeRelais.Cle(c))).Count();
        }

        public static string? Normaliser(string? url)
        {
            // Trims surrounding whitespace and every trailing slash before validation; null input
            // stays null.
            var normalisee = url?.Trim().TrimEnd('/');
            return ListeRelais.UrlValide(normalisee) ? normalisee : null;
        }

        /// <summary>
        /// Toutes les sondes partent ensemble, dans la limite de DelaiSonde. Le premier relais qui voit la
        /// machine en ligne gagne ; les candidats prioritaires en tête de liste disposent toutefois de
        /// DelaiPriorite pour répondre avant qu'un autre relais ne l'emporte.
        /// </summary>
        public async Task<string?> PremierQuiVoitAsync(
            string machineId, IReadOnlyList<string> candidats, CancellationToken ct,
            int prioritaires = 0)
        {
            if (candidats.Count == 0) return null;
            // A count larger than the list is capped so Take(prioritaires) stays meaningful.
            prioritaires = Math.Clamp(prioritaires, 0, candidats.Count);
            using var delai = CancellationTokenSource.CreateLinkedTokenSource(ct);
            // One linked token bounds every probe and the priority delay; when it fires, probes
            // return null and the delay ends cancelled, counting as completed.
            delai.CancelAfter(DelaiSonde);
            try
            {
                // Every probe starts at once; the index order still matters, because the first
                // positions are the priority ones.
                var sondes = candidats.Select(url => SonderAsync(url, machineId, delai.Token)).ToList();
                var delaiPriorite = prioritaires > 0
                    ? Task.Delay(DelaiPriorite, delai.Token)
                    : Task.CompletedTask;
                while (true)
                {
                    // Les prioritaires gagnent dès qu'ils répondent ; les autres seulement une fois le
                    // délai de priorité écoulé ou l'état de tous les prioritaires connu.
                    var prioritesToutEtat = delaiPriorite.IsCompleted ||
                        sondes.Take(prioritaires).All(s => s.IsCompleted);
                    for (var i = 0; i < sondes.Count; i++)
                    {
                        var s = sondes[i];
                        if (!s.IsCompletedSuccessfully || s.Result is null)
                            continue;
                        // Among eligible winners, the lowest index is returned, so a priority
                        // candidate beats a later one found in the same pass.
                        if (i < prioritaires || prioritesToutEtat)
                            return s.Result;
                    }
                    var enCours = sondes.Where(s => !s.IsCompleted).ToList<Task>();
                    if (enCours.Count == 0)
                    {
                        // All probes finished without a hit: caller cancellation becomes an
                        // exception, while the DelaiSonde timeout alone yields null.
                        ct.ThrowIfCancellationRequested();
                        return null;
                    }
                    // Un autre relais a déjà trouvé la machine : la fin du délai de priorité doit
                    // aussi réveiller l'attente.
                    if (!prioritesToutEtat && sondes.Skip(prioritaires)
                            .Any(s => s.IsCompletedSuccessfully && s.Result is not null))
                        enCours.Add(delaiPriorite);
                    // Wakes on the next probe completion or, when added, on the end of the
                    // priority delay, then re-evaluates every probe.
                    await Task.WhenAny(enCours).ConfigureAwait(false);
                }
            }
            finally { await delai.CancelAsync().ConfigureAwait(false); }
        }

        private async Task<string?> SonderAsync(string url, string machineId, CancellationToken ct)
        {
            try
            {
                var etat = await _relais.EtatMachineAsync(url, machineId, ct).ConfigureAwait(false);
                // A null state or a machine reported offline both count as not seen.
                return etat is { Online: true } ? url : null;
            }
            catch (Exception e) when (e is ApiServeurException or HttpRequestException
                or TaskCanceledException or OperationCanceledException or JsonException
                or UriFormatException or NotSupportedException)
            {
                // Network, timeout, cancellation and parse failures all mean not seen, so one
                // failing relay does not fault the race.
                return null;
            }
        }

        public ContenuListeRelais? ListeEnCache()
        {
            try
            {
                // A missing file raises FileNotFoundException, an IOException, so it also ends in
                // null.
                var cache = CacheListeRelais.Deserialiser(File.ReadAllText(CheminCache));
                // The list counts only if it passes verification against the current time and the
                // keys.
                return ListeRelais.Verifier(cache?.Liste, _maintenant(), _cles);
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException) { return null; }
        }

        /// <summary>Rafraîchissement passif de la liste : ne bloque pas l'appelant.</summary>
        private void RafraichirListeSiAncienne()
        {
            CacheListeRelais? actuel;
            try { actuel = CacheListeRelais.Deserialiser(File.Exists(CheminCache) ? File.ReadAllText(CheminCache) : null); }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException) { actuel = null; }
            // Returns without refreshing when the cached list verifies and was received less than
            // one hour ago.
            if (actuel is not null && ListeRelais.Verifier(actuel.Liste, _maintenant(), _cles) is not null &&
                _maintenant().UtcDateTime - actuel.RecueUtc < AgeRafraichissementListe)
                return;
            // Another refresh already in flight makes this call a no-op.
            if (Interlocked.Exchange(ref _rafraichissementEnCours, 1) == 1)
                return;
            _ = Task.Run(async () =>
            {
                try { await RafraichirListeAsync(CancellationToken.None).ConfigureAwait(false); }
                finally { Volatile.Write(ref _rafraichissementEnCours, 0); }
            });
        }

        private void Ecrire(CacheListeRelais cache)
        {
            // Serializes writers within this instance; readers take no lock.
            lock (_verrouFichier)
                try
                {
                    Directory.CreateDirectory(_dossier);
                    var chemin = CheminCache + ".tmp";
                    // Writes to a temporary file and then replaces the cache with File.Move, so
                    // the cache file is not rewritten in place.
                    File.WriteAllText(chemin, cache.Serialiser());
                    File.Move(chemin, CheminCache, overwrite: true);
                }
                catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
        }
    }
}
