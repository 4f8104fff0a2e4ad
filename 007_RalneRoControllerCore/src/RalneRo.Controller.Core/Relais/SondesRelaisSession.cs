using RalneRo.Protocol.Control;
using RalneRo.Protocol.Relais;

namespace RalneRo.Controller.Core.Relais;

/// <summary>
/// Mesure les relais conserves pour l'ouverture de connexion et ne garde que le cache courant.
/// </summary>
public sealed class SondesRelaisSession
{
    private readonly Func<IReadOnlyList<EntreeListeRelais>, CancellationToken, Task<IReadOnlyList<MesureLatence>>> _sonder;
    private readonly Func<DateTimeOffset> _maintenant;
    private readonly object _verrou = new();

    /// <summary>
    /// The first three fields describe the last non-empty measurement. The last two describe the
    /// shared probe in flight. All five are read and written only under _verrou.
    /// </summary>
    private string? _cle;
    private IReadOnlyList<RttRelaisInfo> _vecteur = Array.Empty<RttRelaisInfo>();
    private DateTimeOffset _mesureLe = DateTimeOffset.MinValue;
    private Task<IReadOnlyList<RttRelaisInfo>>? _enCours;
    private string? _cleEnCours;

    /// <summary>Cache applicatif unique pour plusieurs carnets ouverts dans la meme session.</summary>
    public static SondesRelaisSession Courante => Instance.Value;

    /// <param name="sonder">Substitutable en test pour ne jamais toucher le reseau.</param>
    public SondesRelaisSession(
        Func<IReadOnlyList<EntreeListeRelais>, CancellationToken, Task<IReadOnlyList<MesureLatence>>> sonder,
        Func<DateTimeOffset>? maintenant = null)
    {
        _sonder = sonder ?? throw new ArgumentNullException(nameof(sonder));
        // An injectable clock lets tests control cache expiry. The default clock is UTC.
        _maintenant = maintenant ?? (() => DateTimeOffset.UtcNow);
    }

    /// <summary>
    /// Mesure la liste ou retourne immediatement le cache tant que celui-ci est frais.
    /// </summary>
    /// <param name="liste">Relais conserves du carnet, ordre preserve pour le choix en cas d'egalite.</param>
    /// <param name="budget">
    /// Temps maximal accepte dans le chemin critique du bouton Connecter. Si une mesure est deja en cours,
    /// les appelants partagent cette meme attente au lieu de demarrer une seconde salve.
    /// </param>
    /// <param name="attache">Relais ou l'agent est actuellement attache, si disponible.</param>
    /// <param name="ct">Abandon lie a la fermeture de la fenetre ou au demontage de la page.</param>
    /// <returns>Relais mesures, selectionnes pour l'ouverture.</returns>
    public async Task<IReadOnlyList<RttRelaisInfo>> MesuresAsync(
        ContenuListeRelais liste,
        TimeSpan budget,
        CancellationToken ct,
        string? attache = null)
    {
        ArgumentNullException.ThrowIfNull(liste);

        // Relay order does not change the key, so the same relays in another order reuse the
        // cache.
        var cle = Cle(liste);
        Task<IReadOnlyList<RttRelaisInfo>> attente;
        lock (_verrou)
        {
            var maintenant = _maintenant();
            // A cache hit needs the same key and an age under DureeCache (5 minutes). Selection is
            // redone on each hit because attache can differ between callers.
            if (_cle == cle && maintenant - _mesureLe < DureeCache)
                return RttRelaisInfo.Selectionner(_vecteur, attache);

            // Une mesure en cours pour une autre liste est remplacee ; elle ne publie plus son etat ici.
            if (_enCours is null || _cleEnCours != cle)
            {
                _cleEnCours = cle;
                _enCours = SonderAsync(liste.Relais, cle);
            }
            attente = _enCours;
        }

        try
        {
            // WaitAsync bounds only this caller's wait; the probe itself keeps running. Cancelling
            // ct raises OperationCanceledException to the caller, since it is not caught here.
            var mesures = await attente.WaitAsync(budget, ct).ConfigureAwait(false);
            return RttRelaisInfo.Selectionner(mesures, attache);
        }
        catch (TimeoutException)
        {
            // L'attente se borne a l'ouverture. La salve peut alimenter le cache plus tard.
            return Array.Empty<RttRelaisInfo>();
        }
    }

    private async Task<IReadOnlyList<RttRelaisInfo>> SonderAsync(IReadOnlyList<EntreeListeRelais> relais, string cle)
    {
        IReadOnlyList<RttRelaisInfo> vecteur;
        try
        {
            await Task.Yield();
            // Une annulation de l'appelant ne doit jamais interrompre la mesure partagee.
            var mesures = await _sonder(relais, CancellationToken.None).ConfigureAwait(false);
            vecteur = RttRelaisInfo.DepuisMesures(mesures);
        }
        catch (Exception)
        {
            // Any failure yields an empty vector, which never replaces the cache, so the previous
            // good measurement survives.
            vecteur = Array.Empty<RttRelaisInfo>();
        }

        lock (_verrou)
        {
            // Clear only if this probe is still the in-flight one, so a replaced probe does not
            // erase the newer task.
            if (_cleEnCours == cle)
            {
                _enCours = null;
                _cleEnCours = null;
            }

            // An empty result leaves the cache untouched, and the next call starts a new probe.
            if (vecteur.Count > 0)
            {
                _cle = cle;
                _vecteur = vecteur;
                // The age counts from the end of the probe, not its start.
                _mesureLe = _maintenant();
            }
        }

        return vecteur;
    }

    /// <summary>
    /// Each relay becomes "canonical URL:Udp". The parts are sorted ordinally and joined with '|'.
    /// </summary>
    private static string Cle(ContenuListeRelais liste) => string.Join('|', liste.Relais
        .Select(r => $"{ListeRelais.Cle(r.Url)}:{r.Udp}")
        .Order(StringComparer.Ordinal));

    // ----- service partage par toutes les fenetres de la session -----

    /// <summary>Fenetre pendant laquelle deux connexions reutilisent la meme mesure.</summary>
    public static readonly TimeSpan DureeCache = TimeSpan.FromMinutes(5);

    /// <summary>Borne le temps que l'ouverture d'une connexion accepte d'attendre la mesure.</summary>
    public static readonly TimeSpan Budget = TimeSpan.FromMilliseconds(1_500);

    /// <summary>
    /// Built on first access to Courante. Lazy's default mode builds it only once even under
    /// concurrent access, so every window shares one probe and one cache.
    /// </summary>
    private static readonly Lazy<SondesRelaisSession> Instance = new(() =>
    {
        var http = new ClientSondeHttp();
        var sonde = new SondeRelais(famille => new PriseSondeUdp(famille), http);
        return new SondesRelaisSession(
            (relais, ct) => sonde.MesurerAsync(relais, ct));
    });
}
