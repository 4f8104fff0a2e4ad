namespace RalneRo.Protocol.Control;

/// <summary>
/// Reconnexion après fermeture d'une connexion relais. Politique partagée entre
/// la machine et les viewers.
/// </summary>
public sealed class PolitiqueReconnexion
{
    /// <summary>Plafond des redémarrages 1012 sur la fenêtre glissante.</summary>
    public const int RedemarragesMax = 3;

    /// <summary>Amplitude maximale de la dispersion aléatoire (0 à 1 s).</summary>
    public static readonly TimeSpan AleaMax = TimeSpan.FromSeconds(1);

    public static readonly TimeSpan FenetreRedemarrages = TimeSpan.FromSeconds(30);

    /// <summary>
    /// Fenêtre des 404 immédiats tolérés après un redémarrage du relais, avant de retomber
    /// sur le backoff normal.
    /// </summary>
    public static readonly TimeSpan FenetreEssais404 = TimeSpan.FromSeconds(5);
    public static readonly TimeSpan PauseEssai404 = TimeSpan.FromMilliseconds(500);

    private readonly Random _aleatoire;
    private readonly Queue<DateTimeOffset> _redemarrages;
    private DateTimeOffset? _redemarrageEnAttente;
    private DateTimeOffset? _premier404;

    /// <summary>
    /// Random.Shared is the default. A seeded instance makes the jitter reproducible.
    /// </summary>
    public PolitiqueReconnexion(Random? aleatoire = null)
    {
        _aleatoire = aleatoire ?? Random.Shared;
        _redemarrages = new Queue<DateTimeOffset>();
    }

    /// <summary>
    /// Délai avant la prochaine tentative. Renvoie null pour les fermetures non
    /// reconductibles (éviction, limite de durée), ou quand le plafond de redémarrages sur
    /// la fenêtre est atteint : il faut alors rendre la main à l'appelant.
    /// </summary>
    public TimeSpan? SurFermeture(TypeFermetureRelais type, DateTimeOffset maintenant)
    {
        if (type != TypeFermetureRelais.RedemarrageRelais)
        {
            return null;
        }

        // Restarts older than 30 s are dropped before counting. The current one is enqueued even
        // when it is refused. Restarts at t=0, 10, 20 and 25 s make a count of 4, which is above
        // 3, so the result is null.
        while (_redemarrages.Count > 0 && maintenant - _redemarrages.Peek() > FenetreRedemarrages)
        {
            _redemarrages.Dequeue();
        }

        _redemarrages.Enqueue(maintenant);
        // Every restart, even a refused one, opens a new 404 tolerance and resets its start.
        _redemarrageEnAttente = maintenant;
        _premier404 = null;
        if (_redemarrages.Count > RedemarragesMax)
        {
            return null;
        }

        // Uniform jitter in [0, 1000) ms, so clients closed by the same restart do not all retry
        // at the same instant.
        return TimeSpan.FromMilliseconds(_aleatoire.NextDouble() * AleaMax.TotalMilliseconds);
    }

    /// <summary>
    /// Pendant une fenêtre courte après un redémarrage, le 404 d'accostage est toléré.
    /// Renvoie true pour réessayer après <see cref="PauseEssai404"/>, false pour rejoindre
    /// le backoff normal.
    /// </summary>
    public bool Reessayer404(DateTimeOffset maintenant)
    {
        if (_redemarrageEnAttente is null)
        {
            return false;
        }

        // The 5 s window starts at the first 404, not at the restart. A first 404 at t=0 allows
        // retries up to t=5 s inclusive. The first 404 after that ends the tolerance.
        _premier404 ??= maintenant;
        if (maintenant - _premier404.Value <= FenetreEssais404)
        {
            return true;
        }

        _redemarrageEnAttente = null;
        _premier404 = null;
        return false;
    }

    /// <summary>
    /// This clears only the 404 state. The restart history is kept, so the cap still counts
    /// restarts across successful reconnections.
    /// </summary>
    public void SurConnexionEtablie()
    {
        _redemarrageEnAttente = null;
        _premier404 = null;
    }
}
