using Microsoft.Extensions.Logging;
using RalneRo.Protocol;

namespace RalneRo.Controller.Client.Lanceur;

/// <summary>
/// Client du Mode Salon : il dialogue avec le connecteur du contrôlé pour lister les
/// jeux qu'il propose, envoyer leur jaquette, lancer l'un d'eux et en rappeler l'avancement.
/// Il est branché sur la session contrôleur (<see cref="ControllerSession"/>) et ses
/// méthodes y sont appelées depuis le thread UI, qui est aussi celui où l'on consomme les
/// messages reçus : les messages du connecteur passent donc forcément par
/// <see cref="Recevoir"/> d'abord.
/// </summary>
/// <param name="envoyer">Remet un message au contrôlé.</param>
/// <param name="logger">Journal local (erreurs et cycle de vie).</param>
public sealed class ClientLanceur(Action<DataMessage> envoyer, ILogger logger) : IDisposable
{
    public const string MotifIndisponible = "Mode Salon indisponible sur ce poste.";
    public const string MotifCanalPerdu = "Connexion à la machine distante perdue.";

    private const string MotifRetire = "Le Mode Salon n'est plus proposé par ce poste.";
    private const string MotifSansReponse = "La machine distante ne répond pas.";

    private readonly Action<DataMessage> _envoyer = envoyer ?? throw new ArgumentNullException(nameof(envoyer));
    private readonly ILogger _logger = logger ?? throw new ArgumentNullException(nameof(logger));
    private readonly Lock _verrou = new();
    private readonly Dictionary<uint, Attente> _attentes = [];
    private uint _derniereRequete;
    private bool _disponible;
    private bool _ferme;
    private EtatSalonMessage? _dernierEtat;

    /// <summary>Délai accordé à une réponse du contrôlé avant de rendre la main.</summary>
    public TimeSpan DelaiRequete { get; init; } = TimeSpan.FromSeconds(20);

    /// <summary>Le contrôlé annonce — ou retire — son service Mode Salon.</summary>
    public bool Disponible
    {
        get { lock (_verrou) return _disponible; }
    }

    /// <summary>Levé quand <see cref="Disponible"/> change, depuis le thread UI.</summary>
    public event Action? DisponibleChange;

    /// <summary>
    /// Dernière situation connue du lancement, ou <c>null</c> si le contrôlé n'a encore rien
    /// annoncé. Elle permet de retrouver l'état à l'(ré)ouverture de Mode Salon.
    /// </summary>
    public EtatSalonMessage? DernierEtat
    {
        get { lock (_verrou) return _dernierEtat; }
    }

    /// <summary>Une situation du lancement survient sans avoir été demandée.</summary>
    public event Action<EtatSalonMessage>? EtatDiffuse;

    /// <summary>
    /// Catalogue des jeux que le contrôlé propose. La jaquette n'y figure pas :
    /// s'il est déjà sur ce poste (même version), aucun octet n'est transféré.
    /// </summary>
    /// <param name="versionConnue">Version déjà en cache, 0 s'il n'y en a pas.</param>
    public async Task<CatalogueLanceur> CatalogueAsync(uint versionConnue = 0, CancellationToken ct = default)
    {
        var attente = new AttenteCatalogue(versionConnue);
        await DemanderAsync(attente, n => RequeteSalonMessage.Catalogue(n, versionConnue), ct).ConfigureAwait(false);
        return attente.Resultat!;
    }

    /// <summary>Jaquette du jeu, ou <c>null</c> si le contrôlé n'en a pas.</summary>
    public async Task<byte[]?> JaquetteAsync(string id, CancellationToken ct = default)
    {
        Exiger(id);
        var attente = new AttenteJaquette();
        await DemanderAsync(attente, n => RequeteSalonMessage.Jaquette(n, id), ct).ConfigureAwait(false);
        return attente.Resultat;
    }

    /// <summary>
    /// Lance le jeu sur la machine distante. L'appelant teste l'état rendu pour connaître
    /// la suite donnée à la demande.
    /// </summary>
    public Task<EtatSalonMessage> LancerAsync(string id, CancellationToken ct = default)
    {
        Exiger(id);
        return DemanderEtatAsync(n => RequeteSalonMessage.Lancer(n, id), ct);
    }

    public Task<EtatSalonMessage> QuitterAsync(bool forcer = false, CancellationToken ct = default)
        => DemanderEtatAsync(n => RequeteSalonMessage.Quitter(n, forcer), ct);

    public Task<EtatSalonMessage> EtatAsync(CancellationToken ct = default)
        => DemanderEtatAsync(RequeteSalonMessage.Etat, ct);

    /// <summary>Message reçu du contrôlé : réponse déroutée vers la demande en cours, ou annonce.</summary>
    public void Recevoir(DataMessage message)
    {
        ArgumentNullException.ThrowIfNull(message);

        // Requête 0 : annonce poussée par le contrôlé en dehors de toute demande.
        if (message is EtatSalonMessage annonce && annonce.Requete == 0)
        {
            NoterEtat(annonce);
            EtatDiffuse?.Invoke(annonce);
            return;
        }

        var requete = message switch
        {
            CatalogueSalonMessage m => m.Requete,
            JaquetteSalonMessage m => m.Requete,
            EtatSalonMessage m => m.Requete,
            _ => 0u,
        };
        if (requete == 0)
        {
            return;
        }

        Attente? attente;
        lock (_verrou) { _attentes.TryGetValue(requete, out attente); }
        if (attente is null)
        {
            _logger.LogDebug("Mode Salon : réponse 0x{Type:X2} à la requête {Requete}, plus attendue : ignorée.", (byte)message.Type, requete);
            return;
        }

        // La situation reçue fait foi même hors de l'ouverture du module : c'est elle que
        // l'on rappelle, sans mémoire propre, à la revenue dans Mode Salon.
        if (message is EtatSalonMessage etat)
        {
            NoterEtat(etat);
        }
        attente.Recevoir(message);
    }

    /// <summary>Le service du contrôlé apparaît ou disparaît (annonce ou service absent).</summary>
    internal void DefinirDisponible(bool disponible)
    {
        lock (_verrou)
        {
            if (_ferme || _disponible == disponible)
            {
                return;
            }
            _disponible = disponible;
        }
        if (!disponible)
        {
            // Plus de réponse possible : inutile d'attendre l'expiration des délais.
            EchouerTout(MotifRetire);
        }
        DisponibleChange?.Invoke();
    }

    /// <summary>Le canal vers le contrôlé s'est perdu : le client devient indisponible.</summary>
    public void Interrompre(string motif = MotifCanalPerdu)
    {
        bool etaitDispo;
        lock (_verrou)
        {
            etaitDispo = _disponible;
            _disponible = false;
            // Une fin de session ne devient pas l'état du poste : la revenue dans Mode Salon
            // se juge sur la dernière situation réellement observée.
            _dernierEtat = null;
        }
        EchouerTout(motif);
        if (etaitDispo)
        {
            DisponibleChange?.Invoke();
        }
    }

    public void Dispose()
    {
        lock (_verrou)
        {
            if (_ferme)
            {
                return;
            }
            _ferme = true;
            _disponible = false;
        }
        EchouerTout("Session terminée.");
    }

    // ----- moteur de demande/réponse ------------------------------------------------

    private async Task<EtatSalonMessage> DemanderEtatAsync(Func<uint, RequeteSalonMessage> fabrique, CancellationToken ct)
    {
        var attente = new AttenteEtat();
        await DemanderAsync(attente, fabrique, ct).ConfigureAwait(false);
        return attente.Resultat!;
    }

    private async Task DemanderAsync(Attente attente, Func<uint, RequeteSalonMessage> fabrique, CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        uint requete;
        lock (_verrou)
        {
            if (!_disponible)
            {
                throw new LanceurException(MotifIndisponible);
            }
            requete = NouvelleRequete();
            _attentes[requete] = attente;
        }
        try
        {
            try
            {
                _envoyer(fabrique(requete));
            }
            catch (InvalidOperationException)
            {
                throw new LanceurException(MotifCanalPerdu);
            }
            try
            {
                await attente.Fin.Task.WaitAsync(DelaiRequete, ct).ConfigureAwait(false);
            }
            catch (TimeoutException)
            {
                throw new LanceurException(MotifSansReponse);
            }
        }
        finally
        {
            lock (_verrou)
            {
                _attentes.Remove(requete);
            }
        }
    }

    /// <summary>Numéro de requête jamais nul ni déjà en vol.</summary>
    private uint NouvelleRequete()
    {
        do
        {
            _derniereRequete++;
        } while (_derniereRequete == 0 || _attentes.ContainsKey(_derniereRequete));
        return _derniereRequete;
    }

    private void EchouerTout(string motif)
    {
        Attente[] encours;
        lock (_verrou)
        {
            encours = [.. _attentes.Values];
            _attentes.Clear();
        }
        foreach (var attente in encours)
        {
            attente.Fin.TrySetException(new LanceurException(motif));
        }
    }

    /// <summary>
    /// Garde la dernière situation du poste : les refus (<see cref="EtatJeuSalon.Refuse"/>,
    /// <see cref="EtatJeuSalon.Echec"/>) ne décrivent pas son état et ne sont pas retenus.
    /// </summary>
    private void NoterEtat(EtatSalonMessage etat)
    {
        if (etat.Etat is EtatJeuSalon.Refuse or EtatJeuSalon.Echec)
        {
            return;
        }
        lock (_verrou)
        {
            _dernierEtat = etat;
        }
    }

    private static void Exiger(string id)
    {
        if (!IdJeuSalon.EstValide(id))
        {
            throw new ArgumentException("Identifiant de jeu invalide.", nameof(id));
        }
    }

    // ----- requêtes en vol ----------------------------------------------------------

    /// <summary>Une requête envoyée au contrôlé dont on attend la réponse, ou l'échec.</summary>
    private abstract class Attente
    {
        public TaskCompletionSource Fin { get; } = new(TaskCreationOptions.RunContinuationsAsynchronously);

        public void Recevoir(DataMessage message)
        {
            if (Fin.Task.IsCompleted)
            {
                return;
            }
            // Refus codé au lieu du message attendu : le motif lisible remonte tel quel.
            // Les requêtes d'état font exception : le refus est alors la réponse rendue à l'appelant.
            if (message is EtatSalonMessage { Etat: EtatJeuSalon.Refuse or EtatJeuSalon.Echec } refus && this is not AttenteEtat)
            {
                Echouer(string.IsNullOrWhiteSpace(refus.Motif) ? "La machine distante a refusé la demande." : refus.Motif);
                return;
            }
            if (!Traiter(message))
            {
                Echouer("Réponse du Mode Salon mal formée.");
            }
        }

        /// <summary>Intègre le message reçu pour le type de requête.</summary>
        /// <returns><c>false</c> si la réponse est mal formée (assemblage, taille, morceau).</returns>
        protected abstract bool Traiter(DataMessage message);

        protected void Echouer(string motif) => Fin.TrySetException(new LanceurException(motif));
    }

    private sealed class AttenteCatalogue(uint versionConnue) : Attente
    {
        private readonly List<JeuSalon> _jeux = [];
        private int _pageAttendue;
        private int _pages = -1;
        private uint _version;

        public CatalogueLanceur? Resultat { get; private set; }

        protected override bool Traiter(DataMessage message)
        {
            if (message is not CatalogueSalonMessage page
                || page.Page != _pageAttendue
                || (_pages >= 0 && (page.Pages != _pages || page.Version != _version))
                || _jeux.Count + page.Jeux.Count > ProtocolLimits.MaxJeuxSalon)
            {
                return false;
            }
            _pages = page.Pages;
            _version = page.Version;
            _jeux.AddRange(page.Jeux);
            _pageAttendue++;
            if (page.Derniere)
            {
                // Cache encore exact côté contrôlé : le catalogue local est repris.
                var inchange = versionConnue != 0 && _version == versionConnue && _pages == 1 && _jeux.Count == 0;
                Resultat = new CatalogueLanceur(_version, inchange, [.. _jeux]);
                Fin.TrySetResult();
            }
            return true;
        }
    }

    private sealed class AttenteJaquette : Attente
    {
        private MemoryStream? _image;
        private int _morceaux = -1;
        private int _morceauAttendu;

        public byte[]? Resultat { get; private set; }

        protected override bool Traiter(DataMessage message)
        {
            if (message is not JaquetteSalonMessage morceau
                || morceau.Morceau != _morceauAttendu
                || (_morceaux >= 0 && morceau.Morceaux != _morceaux))
            {
                return false;
            }
            if (morceau.EstAbsente)
            {
                // Jaquette absente : admise seulement avant tout morceau reçu.
                if (_morceaux > 0)
                {
                    return false;
                }
                Fin.TrySetResult();
                return true;
            }
            _morceaux = morceau.Morceaux;
            _image ??= new MemoryStream(Math.Min(_morceaux, ProtocolLimits.MaxMorceauxJaquette) * ProtocolLimits.MaxMorceauJaquetteBytes);
            _image.Write(morceau.Donnees);
            _morceauAttendu++;
            if (morceau.Dernier)
            {
                Resultat = _image.ToArray();
                _image = null;
                Fin.TrySetResult();
            }
            return true;
        }
    }

    private sealed class AttenteEtat : Attente
    {
        public EtatSalonMessage? Resultat { get; private set; }

        protected override bool Traiter(DataMessage message)
        {
            if (message is not EtatSalonMessage etat)
            {
                return false;
            }
            Resultat = etat;
            Fin.TrySetResult();
            return true;
        }
    }
}
