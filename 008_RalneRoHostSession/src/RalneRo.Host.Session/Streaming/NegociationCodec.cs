using RalneRo.Protocol;

namespace RalneRo.Host.Session.Streaming;

/// <summary>
/// Négociation du codec vidéo côté hôte. Logique pure, sans E/S ni
/// encodeur ; l'horloge est injectable.
/// <para>
/// Règles : au démarrage → <c>jpeg</c> ; cible = meilleur codec commun à
/// l'encodeur hôte et aux décodeurs déclarés ; <c>jpeg</c> toujours
/// disponible ; descente immédiate, montée après maintien
/// <see cref="DelaiMontee"/> ; un contrôleur sans décodeurs déclarés est
/// présumé <see cref="DecodeursParDefaut"/> après <see cref="DelaiAnnonce"/> ;
/// contrôleur parti → plus de contrainte.
/// </para>
/// </summary>
public sealed class NegociationCodec
{
    /// <summary>Décodeurs présumés d'un contrôleur muet : H.264 + JPEG.</summary>
    public static readonly IReadOnlyList<string> DecodeursParDefaut = ["h264", "jpeg"];

    private readonly Func<DateTime> _horloge;
    private readonly object _verrou = new();
    private readonly HashSet<string> _encodeurs = new(StringComparer.Ordinal) { "jpeg" };
    private readonly Dictionary<string, IReadOnlyList<string>> _decodeurs = new(StringComparer.Ordinal);
    private readonly Dictionary<string, DateTime> _enAttenteAnnonce = new(StringComparer.Ordinal);
    private string? _monteeVisee;
    private DateTime _monteeDepuis;

    public NegociationCodec(Func<DateTime>? horloge = null)
    {
        _horloge = horloge ?? (() => DateTime.UtcNow);
    }

    /// <summary>Durée de maintien avant une montée du codec (anti-oscillation).</summary>
    public TimeSpan DelaiMontee { get; init; } = TimeSpan.FromSeconds(5);

    /// <summary>Temporisation avant de prendre le contrôleur en compte.</summary>
    public TimeSpan DelaiAnnonce { get; init; } = TimeSpan.FromSeconds(1);

    /// <summary>Codec en cours d'utilisation (<c>jpeg</c> au démarrage).</summary>
    public string Courant { get; private set; } = CodecsVideo.Jpeg;

    /// <summary>Encodeurs disponibles sur cet hôte, ordonnés par préférence.</summary>
    public IReadOnlyList<string> Encodeurs
    {
        get
        {
            lock (_verrou)
            {
                var liste = new List<string>();
                liste.AddRange(CodecsVideo.ParPreference.Where(_encodeurs.Contains));
                return liste;
            }
        }
    }

    /// <summary>Nombre de contrôleurs sous contrainte (décodeurs + annoncés en attente).</summary>
    public int Controleurs
    {
        get
        {
            lock (_verrou)
                return _decodeurs.Count + _enAttenteAnnonce.Count;
        }
    }

    /// <summary>
    /// Déclare les encodeurs disponibles (<c>jpeg</c> toujours
    /// présent) ; recalcule la cible.
    /// </summary>
    public void DefinirEncodeurs(IEnumerable<string> codecs)
    {
        ArgumentNullException.ThrowIfNull(codecs);
        lock (_verrou)
        {
            _encodeurs.Clear();
            _encodeurs.Add(CodecsVideo.Jpeg);
            foreach (var codec in codecs.Where(CodecsVideo.EstConnu))
                _encodeurs.Add(codec);
            Courant = Cible();
            _monteeVisee = null;
        }
    }

    /// <summary>
    /// Retire un encodeur ; jamais <c>jpeg</c>.
    /// </summary>
    public void RetirerEncodeur(string codec)
    {
        lock (_verrou)
        {
            if (codec != CodecsVideo.Jpeg)
                _encodeurs.Remove(codec);
        }
    }

    /// <summary>
    /// Un contrôleur vient d'ouvrir la session : contrainte différée
    /// <see cref="DelaiAnnonce"/> faute de décodeurs déclarés.
    /// </summary>
    public void ControleurArrive(string viewerId)
    {
        ArgumentNullException.ThrowIfNull(viewerId);
        lock (_verrou)
        {
            if (!_decodeurs.ContainsKey(viewerId))
                _enAttenteAnnonce.TryAdd(viewerId, _horloge());
        }
    }

    /// <summary>Décodeurs annoncés par un contrôleur.</summary>
    public void DefinirDecodeurs(string viewerId, IEnumerable<string> decodeurs)
    {
        ArgumentNullException.ThrowIfNull(viewerId);
        ArgumentNullException.ThrowIfNull(decodeurs);
        var liste = decodeurs.Where(CodecsVideo.EstConnu).Distinct(StringComparer.Ordinal).ToList();
        liste.Remove(CodecsVideo.Jpeg);
        liste.Add(CodecsVideo.Jpeg); // jpeg toujours présent, dernier
        lock (_verrou)
        {
            _enAttenteAnnonce.Remove(viewerId);
            _decodeurs[viewerId] = liste;
        }
    }

    /// <summary>Contrôleur parti : plus de contrainte de sa part.</summary>
    public void ControleurParti(string viewerId)
    {
        ArgumentNullException.ThrowIfNull(viewerId);
        lock (_verrou)
        {
            _decodeurs.Remove(viewerId);
            _enAttenteAnnonce.Remove(viewerId);
        }
    }

    /// <summary>Oublie tous les contrôleurs (arrêt de session).</summary>
    public void OublierControleurs()
    {
        lock (_verrou)
        {
            _decodeurs.Clear();
            _enAttenteAnnonce.Clear();
        }
    }

    /// <summary>
    /// Évalue la cible. Retourne le nouveau codec si un changement est à
    /// appliquer, <c>null</c> sinon. Descendre prend effet aussitôt ; monter
    /// exige que la montée visée se soit maintenue pendant
    /// <see cref="DelaiMontee"/>.
    /// </summary>
    public string? Evaluer()
    {
        lock (_verrou)
        {
            ExpirerAnnonces();
            var cible = Cible();
            if (cible == Courant)
            {
                _monteeVisee = null;
                return null;
            }

            if (Rang(cible) < Rang(Courant) && _decodeurs.Count > 0)
            {
                var maintenant = _horloge();
                if (_monteeVisee != cible)
                {
                    _monteeVisee = cible;
                    _monteeDepuis = maintenant;
                    return null;
                }

                if (maintenant - _monteeDepuis < DelaiMontee)
                    return null;
            }

            Courant = cible;
            _monteeVisee = null;
            return cible;
        }
    }

    /// <summary>
    /// Meilleur codec commun aux encodeurs et à tous les décodeurs.
    /// </summary>
    private string Cible()
    {
        return CodecsVideo.Choisir(_encodeurs, _decodeurs.Values);
    }

    private void ExpirerAnnonces()
    {
        if (_enAttenteAnnonce.Count == 0)
            return;
        var maintenant = _horloge();
        foreach (var (viewerId, depuis) in _enAttenteAnnonce.ToArray())
        {
            if (maintenant - depuis >= DelaiAnnonce)
            {
                _enAttenteAnnonce.Remove(viewerId);
                _decodeurs[viewerId] = DecodeursParDefaut;
            }
        }
    }

    private static int Rang(string codec) => Array.IndexOf(CodecsVideo.ParPreference, codec);
}
