namespace RalneRo.Host.Session.Lanceur;

/// <summary>
/// Fournit la vignette d'un jeu : la réduit dans le format du salon et la
/// garde en mémoire, pour que le rafraîchissement de la bibliothèque ne la
/// relise pas sur disque.
///
/// La réduction est confiée au moteur fourni par la plateforme ; le salon
/// n'a rien à décoder.
/// </summary>
public sealed class Jaquettes
{
    /// <summary>Largeur de la vignette servie au salon.</summary>
    public const int Largeur = 300;
    /// <summary>Hauteur de la vignette servie au salon.</summary>
    public const int Hauteur = 450;
    /// <summary>Nombre d'affiches gardées en mémoire.</summary>
    public const int TailleCache = 128;

    private readonly IReductionJaquette _reduction;
    private readonly Dictionary<uint, byte[]> _cache = [];
    private readonly Lock _verrou = new();

    /// <summary>Crée le service autour d'un moteur de réduction fourni par la plateforme.</summary>
    public Jaquettes(IReductionJaquette reduction)
    {
        ArgumentNullException.ThrowIfNull(reduction);
        _reduction = reduction;
    }

    /// <summary>
    /// Empreinte du fichier source : change dès qu'il est remplacé, de sorte
    /// que l'icône récupérée après l'inventaire est reprise sans vider le
    /// cache. <c>0</c> quand il n'y a pas de fichier à relire.
    /// </summary>
    public static uint Empreinte(string? chemin)
    {
        if (string.IsNullOrEmpty(chemin))
        {
            return 0;
        }
        try
        {
            var fichier = new FileInfo(chemin);
            if (!fichier.Exists)
            {
                return 0;
            }
            // Upper-casing makes two spellings of the same path differing only in case give the
            // same fingerprint.
            uint h = Fnv.Ajouter(Fnv.Depart, chemin.ToUpperInvariant());
            h = Fnv.Ajouter(h, fichier.Length);
            // Size and last write time change when the file is replaced, so a new file gets a new
            // cache key.
            h = Fnv.Ajouter(h, fichier.LastWriteTimeUtc.Ticks);
            // 0 means "no file", so a real hash of 0 is shifted to 1 to keep the two apart.
            return h == 0 ? 1u : h;
        }
        catch (Exception e)
            when (e is IOException or UnauthorizedAccessException
                                       or ArgumentException or NotSupportedException)
        {
            return 0;
        }
    }

    /// <summary>
    /// La vignette du fichier, réduite. <c>null</c> quand le fichier manque ou
    /// n'est pas une image — le salon passe alors à l'initiale.
    /// </summary>
    public byte[]? Lire(string chemin, uint empreinte)
    {
        using (_verrou.EnterScope())
        {
            // Lookup is by fingerprint alone; the path is not compared.
            if (_cache.TryGetValue(empreinte, out var memorisee))
            {
                return memorisee;
            }
        }

        // La réduction se fait hors du verrou : deux demandes simultanées du
        // même jeu produisent les mêmes octets, sans dommage.
        var octets = _reduction.Reduire(chemin);
        // Failures are not cached, so a missing or non-image file is reduced again on every call.
        if (octets is null || octets.Length == 0)
        {
            return null;
        }

        using (_verrou.EnterScope())
        {
            // When full, the whole cache is emptied rather than one entry evicted, capping it at
            // 128 entries.
            if (_cache.Count >= TailleCache)
            {
                _cache.Clear();
            }
            _cache[empreinte] = octets;
        }
        return octets;
    }
}
