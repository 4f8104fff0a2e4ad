using System.Net;
using System.Security.Cryptography;
using System.Threading.Channels;
using RalneRo.Protocol.E2E;
using RalneRo.Protocol.Transport;
using RalneRo.Transport.Internes;

namespace RalneRo.Transport;

/// <summary>
/// Une connexion UDP fiable et chiffrée au-dessus d'un chemin de datagrammes interchangeable :
/// une boucle d'envoi qui dort quand il n'y a rien à envoyer, une boucle d'entretien (battement,
/// mesure de perte, accusés, détection de mort), et la réception traitée à l'arrivée du datagramme.
/// Thread-safe : Enfiler d'un côté, chemin courant mutable de l'autre, réception libre.
/// </summary>
public sealed class ConnexionTransport : ITransportPair, IAsyncDisposable
{
    /// <summary>File des paquets de contrôle : petite, vidée en priorité par l'envoi.</summary>
    const int MaxFileControle = 256;
    /// <summary>
    /// Fenêtre annoncée pour la charge d'entrées : 128 messages. Les entrées y sont acquittées
    /// à part de la voie fiable, avec leur propre fenêtre.
    /// </summary>
    internal const int FenetreEntrees = 128;
    /// <summary>
    /// Plafond d'octets en file pour les entrées, sélectivement acquittées c.-à-d. à éviction
    /// impossible : 1 Mio de charge suffit à des milliers d'entrées par seconde.
    /// </summary>
    internal const long MaxOctetsFileEntrees = 1024 * 1024;

    readonly OptionsTransport _options;
    readonly ChiffreurTransport _chiffreur;
    readonly EmetteurFiable _emetteurFiable;
    readonly RecepteurFiable _recepteurFiable;
    /// <summary>Flux des entrées : file isolée (jamais éviction), fenêtre propre, accusés propres.</summary>
    readonly EmetteurFiable _emetteurEntrees;
    readonly RecepteurFiable _recepteurEntrees;
    readonly Channel<byte[]> _receptionEntrees;
    readonly ReassembleurVideo _reassVideo;
    readonly ReassembleurNonFiable _reassNonFiable;
    readonly Channel<MessageVideo> _receptionVideo;
    readonly Channel<byte[]> _receptionNonFiable;
    readonly Channel<byte[]> _receptionFiable;
    readonly long _delaiAccuse;
    readonly long _delaiMort;
    readonly long _intervalleBattement;
    readonly object _verrou = new();

    ICheminDatagrammes _chemin;
    Task _boucleEnvoi, _boucleEntretien;

    bool _demarree, _arretee, _fermeeParPair;

    readonly EstimateurRtt _rtt = new();
    readonly SeauAJetons _seau = new();
    readonly Queue<(TypeDatagramme type, byte[] corps)> _fileControle = new();
    readonly Queue<MessageSortant> _fileVideo = new(), _fileNonFiable = new();
    /// <summary>
    /// With capacity 1 and DropWrite, any number of Signaler calls merge into a single pending
    /// wakeup.
    /// </summary>
    readonly Channel<bool> _signalEnvoi = Channel.CreateBounded<bool>(new BoundedChannelOptions(1)
    {
        FullMode = BoundedChannelFullMode.DropWrite
    });
    long _octetsFileVideo, _echeanceFile;
    byte[] _pariteEnAttente;       // parité du groupe qui vient de se fermer, envoyée avant le fragment suivant
    long _paritesEnvoyees;
    long _octetsFileNonFiable;
    uint _imageSuivante, _messageNonFiableSuivant;
    long _dernierRecu;
    bool _vivante, _morteSignalee;
    EndPoint _dernierPoint;
    int _trousAttaches;
    /// <summary>Accusés non encore envoyés : on n'acquitte pas chaque segment isolé.</summary>
    int _segmentsNonAccuses;
    ushort _fenetreAnnoncee;
    ushort _fenetreAnnonceeEntrees;
    long _messagesEntrees;
    /// <summary>Vaut –1 tant qu'aucun accusé n'est en attente.</summary>
    long _accuseDu = -1;
    /// <summary>
    /// Plus haute séquence reçue (moins 1) au début de la période de mesure de perte ;
    /// vaut –1 avant le premier datagramme chiffré reçu.
    /// </summary>
    long _plusHautDebutIntervalle = -1;

    /// <summary>
    /// This buffer is only used under _verrou, which lets every receive call share it.
    /// </summary>
    readonly byte[] _tamponCorps = new byte[CorpsTransport.MaxDonneesFragment + CorpsTransport.EnTeteFragmentBytes];
    readonly CancellationTokenSource _arret = new();
    long _prochainBattement;
    uint _numeroBattement;
    long _recusIntervalle;
    double _perteEntrante, _perteSortante;

    long _datagrammesEnvoyes, _datagrammesRecus, _octetsEnvoyes, _octetsRecus, _rejetes, _imagesJeteesEnvoi;
    long _imagesPerduesCanal;
    long _clairsEnvoyes, _clairsRecus;

    public ConnexionTransport(ClesTransport cles, SecureChannelRole role, uint connexion, ICheminDatagrammes chemin,
        OptionsTransport? options = null)
    {
        ArgumentNullException.ThrowIfNull(chemin);
        _options = options ?? new OptionsTransport();
        _options.Valider();
        _chemin = chemin;
        _chiffreur = new ChiffreurTransport(cles, role, connexion, 1024);

        _emetteurFiable = new EmetteurFiable(_options.FenetreFiable, _options.MaxOctetsFileFiable,
            _options.MaxRetransmissions);
        _recepteurFiable = new RecepteurFiable(_options.FenetreFiable, DatagrammeTransport.MaxMessageBytes);
        // The full window is advertised until the first ack is written.
        _fenetreAnnoncee = (ushort)_options.FenetreFiable;
        _emetteurEntrees = new EmetteurFiable(FenetreEntrees, MaxOctetsFileEntrees,
            _options.MaxRetransmissions, interactif: true);
        _recepteurEntrees = new RecepteurFiable(FenetreEntrees, DatagrammeTransport.MaxMessageBytes);
        _fenetreAnnonceeEntrees = FenetreEntrees;

        _reassVideo = new ReassembleurVideo(
            Horloge.Micro(_options.DelaiImageIncomplete),
            _options.MaxImagesEnCours, _options.MaxOctetsReassemblageVideo);
        _reassNonFiable = new ReassembleurNonFiable(Horloge.Micro(_options.DelaiMessageNonFiable),
            64, 1024 * 1024);
        _delaiAccuse = Horloge.Micro(_options.DelaiAccuse);
        _delaiMort = Horloge.Micro(_options.DelaiMort);
        _intervalleBattement = Horloge.Micro(_options.IntervalleBattement);
        _seau.Debit = _options.DebitLissage;

        _receptionVideo = Channel.CreateBounded<MessageVideo>(new BoundedChannelOptions(_options.CapaciteReceptionVideo)
        {
            // L'écriture se fait par TryWrite : au-delà de la capacité l'image est sautée
            // et son trou reporté sur l'image suivante.
            FullMode = BoundedChannelFullMode.Wait,
            SingleWriter = true
        });
        _receptionNonFiable = Channel.CreateBounded<byte[]>(new BoundedChannelOptions(_options.CapaciteReceptionNonFiable)
        {
            // Les messages non fiables valent surtout par leur fraîcheur : au plafond, on
            // jette l'ancien au lieu de bloquer la boucle de réception et de garder un retard.
            FullMode = BoundedChannelFullMode.DropOldest,
            SingleWriter = true
        });
        _receptionFiable = Channel.CreateBounded<byte[]>(new BoundedChannelOptions(_options.CapaciteReceptionFiable)
        {
            // Un message fiable ne se jette jamais : à plafond, on retient la boucle de réception,
            // qui retient l'accusé, qui retient l'émetteur. C'est l'embouteillage voulu.
            FullMode = BoundedChannelFullMode.Wait,
            SingleWriter = true
        });
        _receptionEntrees = Channel.CreateBounded<byte[]>(new BoundedChannelOptions(_options.CapaciteReceptionFiable)
        {
            FullMode = BoundedChannelFullMode.Wait,
            SingleWriter = true
        });
    }

    public uint Connexion => _chiffreur.Connexion;
    public SecureChannelRole Role => _chiffreur.Role;
    public bool EstVivante { get { lock (_verrou) return _vivante; } }
    public EndPoint DernierPointRecu { get { lock (_verrou) return _dernierPoint; } }
    public ICheminDatagrammes Chemin => Volatile.Read(in _chemin);
    public long DebitLissage
    {
        get { lock (_verrou) return _seau.Debit; }
        // Signaling wakes a send loop that is asleep on the signal, so the new rate takes effect.
        set { lock (_verrou) _seau.Debit = value; Signaler(); }
    }

    public ChannelReader<MessageVideo> ReceptionVideo => _receptionVideo.Reader;
    public ChannelReader<byte[]> ReceptionNonFiable => _receptionNonFiable.Reader;
    public ChannelReader<byte[]> ReceptionFiable => _receptionFiable.Reader;
    public ChannelReader<byte[]> ReceptionEntrees => _receptionEntrees.Reader;

    public event Action<int>? TrouVideo;
    public event Action? RouteVivante;
    public event Action<RaisonFinRoute>? RouteMorte;

    /// <summary>Instantané des compteurs, sous le verrou principal pour être cohérent.</summary>
    public StatistiquesTransport Statistiques
    {
        get
        {
            lock (_verrou)
            {
                return new StatistiquesTransport(
                    _rtt.Srtt is { } srtt ? TimeSpan.FromMicroseconds(srtt) : null,
                    _perteEntrante, _perteSortante,
                    _datagrammesEnvoyes, _datagrammesRecus,
                    _octetsEnvoyes, _octetsRecus, _rejetes,
                    _emetteurFiable.Retransmissions,
                    _reassVideo.ImagesPerdues + _imagesPerduesCanal, _imagesJeteesEnvoi,
                    _reassNonFiable.Perdus,
                    _reassVideo.FragmentsRepares, _paritesEnvoyees,
                    _clairsEnvoyes, _clairsRecus,
                    _emetteurEntrees.Retransmissions, _messagesEntrees);
            }
        }
    }

    /// <summary>
    /// Voie claire facultative : admet ou non un pair pour le flux vidéo. Null (défaut) : la voie
    /// claire est refusée à tous.
    /// </summary>
    public Func<EndPoint, bool>? AccepteurVideoClaire { get; set; }

    /// <summary>
    /// Traduit le débit d'une voie vidéo en budget de lissage : en octets par seconde, le seau
    /// autorise 1,5 fois le débit binaire (3/16 = 1,5/8), marge pour en-têtes et parité.
    /// </summary>
    public void ReglerDebitVideo(long bitsParSeconde) =>
        DebitLissage = bitsParSeconde <= 0 ? 0 : bitsParSeconde * 3 / 16;

    /// <summary>
    /// Passe au chemin de secours sans changer la clé ni les numéros de séquence.
    /// </summary>
    public void ChangerChemin(ICheminDatagrammes chemin)
    {
        ArgumentNullException.ThrowIfNull(chemin);
        // A datagram already being sent may still go out on the old path. Later sends read the new
        // one.
        Volatile.Write(ref _chemin, chemin);
    }

    public void Demarrer()
    {
        lock (_verrou)
        {
            ObjectDisposedException.ThrowIf(_arretee, this);
            // A second call does nothing. Calling after disposal throws.
            if (_demarree) return;
            _demarree = true;
            // The silence timer starts at Demarrer rather than at construction. The first
            // heartbeat goes out on the first maintenance tick.
            _dernierRecu = _prochainBattement = Horloge.MaintenantMicro();
        }
        _boucleEnvoi = Task.Run(() => BoucleEnvoiAsync(_arret.Token));
        _boucleEntretien = Task.Run(() => BoucleEntretienAsync(_arret.Token));
    }

    public bool Envoyer(ReadOnlySpan<byte> charge, VoieTransport voie)
    {
        lock (_verrou)
        {
            // An empty payload is refused on every lane.
            if (_arretee || _fermeeParPair || charge.IsEmpty) return false;
            switch (voie)
            {
                case VoieTransport.Fiable:
                    if (!_emetteurFiable.Ajouter(charge)) return false;
                    break;
                case VoieTransport.Entrees:
                    if (!_emetteurEntrees.Ajouter(charge)) return false;
                    // Only input messages that were accepted are counted.
                    _messagesEntrees++;
                    break;
                case VoieTransport.Video:
                    if (!EnfilerVideoSousVerrou(charge, enClair: false)) return false;
                    break;
                case VoieTransport.NonFiable:
                    if (charge.Length > DatagrammeTransport.MaxMessageNonFiableBytes ||
                        _octetsFileNonFiable + charge.Length > _options.MaxOctetsFileNonFiable)
                        return false;
                    _fileNonFiable.Enqueue(new MessageSortant(charge.ToArray(), _messageNonFiableSuivant++));
                    _octetsFileNonFiable += charge.Length;
                    // Each enqueue resets the deadline that the video and unreliable queues share.
                    _echeanceFile = Horloge.MaintenantMicro() + SeauAJetons.DelaiFileMicro; // échéance à 8 ms
                    break;
                default:
                    throw new ArgumentOutOfRangeException(nameof(voie));
            }
        }
        Signaler();
        return true;
    }

    /// <summary>Enfile une image pour la voie claire : fragments non chiffrés, admis seulement par un pair accepté.</summary>
    public bool EnvoyerVideoClaire(ReadOnlySpan<byte> image)
    {
        lock (_verrou)
        {
            // Thanks to short-circuiting, no image number is used once the connection is stopped
            // or closed by the peer.
            if (_arretee || _fermeeParPair || image.IsEmpty || !EnfilerVideoSousVerrou(image, enClair: true))
                return false;
        }
        Signaler();
        return true;
    }

    bool EnfilerVideoSousVerrou(ReadOnlySpan<byte> charge, bool enClair)
    {
        // An oversized image is refused before it takes a number.
        if (charge.Length > DatagrammeTransport.MaxMessageBytes) return false;
        var numero = _imageSuivante++;  // consommé même hors file : l'image jetée compte comme perdue
        if (_octetsFileVideo + charge.Length > _options.MaxOctetsFileVideo)
        { _imagesJeteesEnvoi++; return false; }
        _fileVideo.Enqueue(new MessageSortant(charge.ToArray(), numero, GroupeParite(charge.Length), enClair));
        _octetsFileVideo += charge.Length;
        _echeanceFile = Horloge.MaintenantMicro() + SeauAJetons.DelaiFileMicro;
        return true;
    }

    public bool Recevoir(ReadOnlySpan<byte> datagramme, EndPoint? origine = null)
    {
        var ev = new Evenements();
        bool aAccuser;
        // Chemin de l'image en voie claire : pas de déchiffrement préalable, ouverture directe.
        if (!datagramme.IsEmpty && DatagrammeTransport.EstVideoClaire(datagramme[0]))
        {
            bool recu;
            lock (_verrou)
            {
                recu = !_arretee && !_fermeeParPair &&
                    _chiffreur.TryLireClair(datagramme, _tamponCorps, out var n, out var numeroClair) &&
                    RecevoirClairSousVerrou(_tamponCorps.AsSpan(0, n), numeroClair, datagramme.Length, origine, ref ev);
                if (!recu) _rejetes++;
            }
            // Events are raised outside the lock, so handlers may call back into the connection.
            Declencher(ev);
            return recu;
        }
        lock (_verrou)
        {
            if (_arretee || _fermeeParPair) return false;
            if (!_chiffreur.TryOuvrir(datagramme, _tamponCorps, out var type, out var n, out var numero))
            { _rejetes++; return false; }
            aAccuser = ApresOuvertureSousVerrou(type, _tamponCorps.AsSpan(0, n), numero, datagramme.Length, origine, ref ev);
        }
        // A wakeup is only needed when an ack or reply was queued.
        if (aAccuser) Signaler();
        Declencher(ev);
        return true;
    }

    /// <summary>
    /// Variante éclatée de <see cref="Recevoir"/> : déchiffre sans prendre le verrou ni toucher
    /// à l'état de la connexion ; <see cref="RecevoirDechiffre"/> fait ensuite le reste sous le verrou.
    /// </summary>
    internal bool TryDechiffrer(int ouvreur, ReadOnlySpan<byte> datagramme, Span<byte> corps,
        out TypeDatagramme type, out int longueurCorps, out ulong numero)
    {
        // Trafic en voie claire : le numéro vit dans l'en-tête, sans ouvreur.
        if (!datagramme.IsEmpty && DatagrammeTransport.EstVideoClaire(datagramme[0]))
        {
            type = TypeDatagramme.VideoClaire;
            return _chiffreur.TryLireClair(datagramme, corps, out longueurCorps, out numero);
        }
        return _chiffreur.TryDechiffrer(ouvreur, datagramme, corps, out type, out longueurCorps, out numero);
    }

    /// <summary>Datagramme déchiffré mais mal formé en aval : compté comme un rejet de <see cref="Recevoir"/>.</summary>
    internal void SignalerRejet()
    { lock (_verrou) _rejetes++; }

    /// <summary>Datagramme déjà déchiffré par <see cref="TryDechiffrer"/>. Vrai si un ACK est à émettre.</summary>
    internal bool RecevoirDechiffre(TypeDatagramme type, ReadOnlySpan<byte> corps, ulong numero,
        int longueurDatagramme, EndPoint origine)
    {
        var ev = new Evenements();
        bool aAccuser;
        // Trafic en voie claire : contrôlé par son propre anti-rejeu, jamais suivi d'un accusé.
        // Trafic chiffré : le numéro n'est accepté qu'ici, sous le verrou.
        lock (_verrou)
        {
            if (_arretee || _fermeeParPair) return false;
            if (type == TypeDatagramme.VideoClaire)
            {
                if (!RecevoirClairSousVerrou(corps, numero, longueurDatagramme, origine, ref ev))
                { _rejetes++; return false; }
                aAccuser = false;
            }
            else
            {
                // TryDechiffrer runs without the lock, so the replay check has to happen here. Two
                // copies of one datagram decrypted at the same time can pass Accepter only once,
                // because it is called under the lock.
                if (!_chiffreur.Accepter(numero)) { _rejetes++; return false; }
                aAccuser = ApresOuvertureSousVerrou(type, corps, numero, longueurDatagramme, origine, ref ev);
            }
        }
        if (aAccuser) Signaler();
        Declencher(ev);
        return true;
    }

    /// <summary>Compte, contact, accusé en retard et traitement : le suffixe commun des deux chemins.</summary>
    bool ApresOuvertureSousVerrou(TypeDatagramme type, ReadOnlySpan<byte> corps, ulong numero,
        int longueurDatagramme, EndPoint origine, ref Evenements ev)
    {
        long maintenant = Horloge.MaintenantMicro();
        _datagrammesRecus++;
        _octetsRecus += longueurDatagramme;
        _recusIntervalle++;
        // Only the first encrypted datagram sets the baseline, and it sets it one below its own
        // number so that datagram counts as expected. If the first number is 10, the baseline
        // becomes 9.
        _plusHautDebutIntervalle = _plusHautDebutIntervalle < 0 ? (long)numero - 1 : _plusHautDebutIntervalle;
        _dernierRecu = maintenant;
        if (origine != null) _dernierPoint = origine;
        if (!_vivante)
        {
            // Clearing _morteSignalee lets a later death be reported again after the route
            // recovers.
            _vivante = true;
            _morteSignalee = false;
            ev.Vivante = true;
        }
        return TraiterCorps(type, corps, maintenant, ref ev);
    }

    /// <summary>Image en voie claire : mêmes compte et trou que la voie chiffrée.</summary>
    bool RecevoirClairSousVerrou(ReadOnlySpan<byte> corps, ulong numero, int longueurDatagramme,
        EndPoint origine, ref Evenements ev)
    {
        // Un pair non admis en voie claire est rejeté sans autre signal.
        if (AccepteurVideoClaire is not { } accepte || !accepte(origine) ||
            !_chiffreur.AccepterClair(numero) ||
            !CorpsTransport.TryLireFragment(corps, out var image, out var premier,
                out var compte, out var charge))
            return false;
        // Unlike the encrypted path, clear traffic does not touch _dernierRecu, _dernierPoint,
        // liveness or the loss baseline. It only adds to the receive counters.
        _datagrammesRecus++;
        _clairsRecus++;
        _octetsRecus += longueurDatagramme;
        _recusIntervalle++;
        long maintenant = Horloge.MaintenantMicro();
        _reassVideo.Fragment(image, premier, compte, charge, maintenant);
        DrainerVideo(ref ev);
        return true;
    }

    /// <summary>Traite un corps déjà déchiffré. Ne transmet pas : se contente d'enfiler des accusés.</summary>
    bool TraiterCorps(TypeDatagramme type, ReadOnlySpan<byte> corps, long maintenant, ref Evenements ev)
    {
        switch (type)
        {
            case TypeDatagramme.Video:
                if (CorpsTransport.TryLireFragment(corps, out var image, out var premier, out var compte,
                        out var charge))
                {
                    _reassVideo.Fragment(image, premier, compte, charge, maintenant);
                    DrainerVideo(ref ev);
                }
                // Video, parity and unreliable datagrams never trigger an ack.
                return false;
            case TypeDatagramme.PariteVideo:
                if (CorpsTransport.TryLireParite(corps, out var pImage, out var debutGroupe,
                        out var taille, out var dernier, out var xor))
                {
                    _reassVideo.Parite(pImage, debutGroupe, taille, dernier, xor, maintenant);
                    DrainerVideo(ref ev);
                }
                return false;
            case TypeDatagramme.NonFiable:
                if (CorpsTransport.TryLireFragment(corps, out var message, out var premierN, out var compteN,
                        out var chargeN))
                {
                    _reassNonFiable.Fragment(message, premierN, compteN, chargeN, maintenant);
                    DrainerNonFiable();
                }
                return false;
            case TypeDatagramme.Fiable:
            {
                if (!CorpsTransport.TryLireFiable(corps, out var seq, out var drapeaux, out var donnees))
                    return false;
                var r = _recepteurFiable.Recevoir(seq, drapeaux, donnees);
                LivrerFiable(ref ev);
                // Accusé amorti : un segment reçu dans l'ordre n'est pas acquitté tout de suite,
                // l'accusé part au bout de DelaiAccuse ou au deuxième segment. Tout autre résultat
                // est acquitté aussitôt.
                if (r == RecepteurFiable.Resultat.DansLOrdre && ++_segmentsNonAccuses < 2)
                {
                    // The deadline is only set when no ack is pending, so it counts from the first
                    // unacknowledged segment.
                    if (_accuseDu < 0) _accuseDu = maintenant + _delaiAccuse;
                    return false;
                }
                EnfilerAccuse();
                return true;
            }
            case TypeDatagramme.Accuse:
                if (CorpsTransport.TryLireAccuse(corps, out var cum, out var rwnd, out var bitmap))
                {
                    _emetteurFiable.Accuse(cum, rwnd, bitmap, maintenant, _rtt);
                    // The return value is true when the ack freed room to send, which wakes the
                    // send loop.
                    return _emetteurFiable.APret;
                }
                return false;
            case TypeDatagramme.FiableEntrees:
            {
                if (!CorpsTransport.TryLireFiable(corps, out var seq, out var drapeaux, out var donnees))
                    return false;
                _recepteurEntrees.Recevoir(seq, drapeaux, donnees);
                LivrerEntrees(ref ev);
                // Les entrées acquittent sitôt reçues, sans l'amortissement de la voie fiable :
                // leur latence ne doit pas subir le DelaiAccuse.
                EnfilerAccuseEntrees();
                return true;
            }
            case TypeDatagramme.AccuseEntrees:
                if (CorpsTransport.TryLireAccuse(corps, out var cumE, out var rwndE, out var bitmapE))
                {
                    _emetteurEntrees.Accuse(cumE, rwndE, bitmapE, maintenant, _rtt);
                    return _emetteurEntrees.APret;
                }
                return false;
            case TypeDatagramme.Battement:
                if (CorpsTransport.TryLireBattement(corps, out var num, out var emis, out var perte))
                {
                    // Perte vue du descendant = notre émission.
                    _perteSortante = perte / 1000.0;
                    var rep = new byte[CorpsTransport.ReponseBattementBytes];
                    CorpsTransport.EcrireReponseBattement(rep, num, emis);
                    // The reply echoes the peer's number and timestamp, so the RTT is measured
                    // against the peer's own clock.
                    return EnfilerControle(TypeDatagramme.ReponseBattement, rep);
                }
                return false;
            case TypeDatagramme.ReponseBattement:
                if (CorpsTransport.TryLireReponseBattement(corps, out var numR, out var emisR))
                {
                    // Aller-retour réel seulement : l'émission est la nôtre, la réception aussi.
                    if (emisR > 0 && emisR <= maintenant)
                        _rtt.Echantillon(maintenant - emisR);
                }
                return false;
            case TypeDatagramme.Fermeture:
                // From here on, Envoyer and Recevoir refuse everything, and DisposeAsync does not
                // send a closing packet back. The reliable queues are left as they are.
                _fermeeParPair = true;
                _vivante = false;
                ev.Vivante = false;
                if (!_morteSignalee)
                {
                    _morteSignalee = true;
                    ev.Morte = RaisonFinRoute.FermetureDistante;
                }
                // La fermeture remplace tout pendant : pas de parité ni de message jetable à réémettre.
                _fileVideo.Clear();
                _pariteEnAttente = null;
                _fileNonFiable.Clear();
                return false;
            default:
                return false;
        }
    }

    void DrainerVideo(ref Evenements ev)
    {
        // Trous perçus par le réassembleur, signalés hors verrou.
        ev.Trous += _reassVideo.PrendreNouveauxTrous();
        foreach (var (donnees, trous) in _reassVideo.Sortie)
        {
            var total = trous + _trousAttaches;
            if (_receptionVideo.Writer.TryWrite(new MessageVideo(donnees, total)))
                _trousAttaches = 0;
            else
            {
                // Canal plein (consommateur peu fluide) : on saute l'image mais on transmet
                // quand même son trou — sans quoi la perte resterait silencieuse.
                _trousAttaches = total + 1;
                _imagesPerduesCanal++;
                ev.Trous++;
            }
        }
        // Images refused by the channel are not kept. Only their gap is carried over in
        // _trousAttaches.
        _reassVideo.Sortie.Clear();
    }

    void DrainerNonFiable()
    {
        foreach (var message in _reassNonFiable.Sortie)
            _receptionNonFiable.Writer.TryWrite(message);   // DropOldest : ne bloque jamais
        _reassNonFiable.Sortie.Clear();
    }

    void LivrerFiable(ref Evenements ev)
    {
        // TryWrite keeps the lock from being held across a wait. Entretien calls this again on
        // every period.
        _recepteurFiable.Livrer(_receptionFiable.Writer.TryWrite);
        // A violation is reported once, as Saturation.
        if (_recepteurFiable.Violation && !_morteSignalee)
        {
            _morteSignalee = true;
            _vivante = false;
            ev.Morte = RaisonFinRoute.Saturation;
        }
    }

    void LivrerEntrees(ref Evenements ev)
    {
        _recepteurEntrees.Livrer(_receptionEntrees.Writer.TryWrite);
        if (_recepteurEntrees.Violation && !_morteSignalee)
        {
            _morteSignalee = true;
            _vivante = false;
            ev.Morte = RaisonFinRoute.Saturation;
        }
    }

    void EnfilerAccuseEntrees()
    {
        var accuse = new byte[71];
        var n = _recepteurEntrees.EcrireAccuse(accuse);
        // The advertised window is recorded so Entretien can tell when it has grown enough to
        // announce again.
        _fenetreAnnonceeEntrees = _recepteurEntrees.FenetreDisponible;
        var corps = accuse.AsSpan(0, n).ToArray();
        EnfilerControle(TypeDatagramme.AccuseEntrees, corps);
    }

    void EnfilerAccuse()
    {
        var accuse = new byte[71];
        var n = _recepteurFiable.EcrireAccuse(accuse);
        _fenetreAnnoncee = _recepteurFiable.FenetreDisponible;
        // Any ack sent for any reason satisfies the pending delayed one, so both counters are
        // reset here.
        _segmentsNonAccuses = 0;
        _accuseDu = -1;
        var corps = accuse.AsSpan(0, n).ToArray();
        EnfilerControle(TypeDatagramme.Accuse, corps);
    }

    /// <summary>Bornée : sous pression on préfère abandonner que donner à la mémoire.</summary>
    bool EnfilerControle(TypeDatagramme type, byte[] corps)
    {
        // A dropped control packet is not retried. The next heartbeat sends fresh acks for both
        // receivers.
        if (_fileControle.Count >= MaxFileControle) return false;
        _fileControle.Enqueue((type, corps));
        return true;
    }

    /// <summary>Réveille la boucle d'envoi ; sans effet si un signal attend déjà.</summary>
    void Signaler() => _signalEnvoi.Writer.TryWrite(true);

    /// <summary>
    /// Notifications appelées sans le verrou, dans l'ordre [vivante, trou, morte],
    /// et seulement s'il y a quelque chose à dire.
    /// </summary>
    void Declencher(Evenements ev)
    {
        if (ev.Vivante) RouteVivante?.Invoke();
        // The gap count includes images dropped on a full channel as well as gaps from the
        // reassembler.
        if (ev.Trous > 0) TrouVideo?.Invoke(ev.Trous);
        if (ev.Morte is { } raison) RouteMorte?.Invoke(raison);
    }

    /// <summary>
    /// Prochain paquet sortable ; sinon Faux + attente recommandée (0 = sommeil jusqu'au dépôt).
    /// À appeler sous _verrou.
    /// </summary>
    bool TryPreparer(Span<byte> corps, out TypeDatagramme type, out int longueur, out long attenteMicro)
    {
        long maintenant = Horloge.MaintenantMicro();
        attenteMicro = 0;
        // Control packets and input segments skip the PeutEnvoyer check and leave attenteMicro at
        // 0, but they still draw tokens from the bucket.
        if (_fileControle.TryDequeue(out var c))
        {
            type = c.type;
            c.corps.AsSpan().CopyTo(corps);
            longueur = c.corps.Length;
            _seau.Consommer(longueur + DatagrammeTransport.SurcoutBytes, maintenant);
            return true;
        }
        if (_emetteurEntrees.TryProchain(maintenant, out var segE, out var retransmissionE))
        {
            type = TypeDatagramme.FiableEntrees;
            longueur = CorpsTransport.EcrireFiable(corps, segE.Seq, segE.Drapeaux, segE.Donnees);
            _seau.Consommer(longueur + DatagrammeTransport.SurcoutBytes, maintenant);
            return true;
        }
        type = default;
        longueur = 0;
        // When no queue has anything ready, the wait of 0 sends the loop to sleep until Signaler
        // is called.
        if (_pariteEnAttente == null && !_emetteurFiable.APret && _fileNonFiable.Count == 0 && _fileVideo.Count == 0)
            return false;
        // Parité, fiable, non fiable puis vidéo : tous soumis au lissage du seau.
        if (!_seau.PeutEnvoyer(maintenant, _octetsFileVideo + _octetsFileNonFiable,
                _echeanceFile - maintenant, out attenteMicro))
            return false;
        if (_pariteEnAttente is { } attendue)
        {
            type = TypeDatagramme.PariteVideo;
            attendue.AsSpan().CopyTo(corps);
            longueur = attendue.Length;
            _pariteEnAttente = null;
            _paritesEnvoyees++;
        }
        else if (_emetteurFiable.TryProchain(maintenant, out var fiable, out var retransmissionFiable))
        {
            type = TypeDatagramme.Fiable;
            longueur = CorpsTransport.EcrireFiable(corps, fiable.Seq, fiable.Drapeaux, fiable.Donnees);
        }
        else if (_fileNonFiable.Count > 0)
        {
            type = TypeDatagramme.NonFiable;
            longueur = EcrireFragmentSuivant(_fileNonFiable, corps, ref _octetsFileNonFiable);
        }
        else if (_fileVideo.Count > 0)
        {
            type = _fileVideo.Peek().EnClair ? TypeDatagramme.VideoClaire : TypeDatagramme.Video;
            longueur = EcrireFragmentVideoSuivant(corps);
        }
        else return false;
        // Clear datagrams are charged only the header size, while all other datagrams are charged
        // the full overhead.
        _seau.Consommer(longueur + (type == TypeDatagramme.VideoClaire ? DatagrammeTransport.EnTeteBytes : DatagrammeTransport.SurcoutBytes), maintenant);
        return true;
    }

    /// <summary>Fragment vidéo suivant ; prépare la parité quand il ferme un groupe ou l'image.</summary>
    int EcrireFragmentVideoSuivant(Span<byte> corps)
    {
        var tete = _fileVideo.Peek();
        int index = tete.Index;
        int debut = index * CorpsTransport.MaxDonneesFragment;
        int longueur = Math.Min(CorpsTransport.MaxDonneesFragment, tete.Donnees.Length - debut);
        if (tete.GroupeParite > 0)
        {
            // Xor du groupe : chaque fragment y entre à sa longueur, le plus long fixe celle de
            // la parité ; un nouveau groupe repart d'un tampon vidé.
            if (tete.Xor is null || index == tete.DebutGroupe + tete.GroupeParite)
            { (tete.Xor ??= new byte[CorpsTransport.MaxDonneesFragment]).AsSpan().Clear(); tete.XorLongueur = 0; tete.DebutGroupe = index; }
            var donnees = tete.Donnees.AsSpan(debut, longueur);
            for (int i = 0; i < longueur; i++) tete.Xor[i] ^= donnees[i];
            tete.XorLongueur = Math.Max(tete.XorLongueur, longueur);
            int taille = index - tete.DebutGroupe + 1;
            bool dernierImage = index == tete.Compte - 1;
            // The last group of an image can be short. In the example above, the group starting at
            // 8 closes with size 2.
            if (taille == tete.GroupeParite || dernierImage)
            {
                // The parity is as long as the longest fragment folded into the group.
                var p = new byte[CorpsTransport.EnTetePariteBytes + tete.XorLongueur];
                // The last field carries the length of the final fragment only when this group
                // ends the image, and is 0 otherwise.
                CorpsTransport.EcrireParite(p, tete.Numero, tete.DebutGroupe, taille,
                    dernierImage ? (ushort)longueur : (ushort)0, tete.Xor.AsSpan(0, tete.XorLongueur));
                _pariteEnAttente = p;
            }
        }
        // The fragment is written after its parity is prepared. The pending parity goes out on the
        // next call, right after this fragment.
        return EcrireFragmentSuivant(_fileVideo, corps, ref _octetsFileVideo);
    }

    /// <summary>
    /// Taille de groupe de parité pour une image : forcée par les options, sinon selon la perte
    /// sortante mesurée ; aucune parité au-delà de 4096 fragments.
    /// </summary>
    int GroupeParite(int longueur)
    {
        // This is a ceiling division. For example, 4097 full fragments or more means no parity at
        // all.
        if ((longueur + CorpsTransport.MaxDonneesFragment - 1) / CorpsTransport.MaxDonneesFragment > 4096)
            return 0;
        // The group size is decided at enqueue time from the current loss. At 6% it is 4, at 2% it
        // is 8, at 0.3% it is 16, and below 0.2% there is no parity.
        return _options.GroupeParite is { } forcee ? Math.Clamp(forcee, 0, CorpsTransport.MaxGroupeParite)
            : _perteSortante >= 0.05 ? 4
            : _perteSortante >= 0.01 ? 8
            : _perteSortante >= 0.002 ? 16
            : 0;
    }

    static int EcrireFragmentSuivant(Queue<MessageSortant> file, Span<byte> corps, ref long octetsFile)
    {
        var tete = file.Peek();
        int debut = tete.Index * CorpsTransport.MaxDonneesFragment;
        int longueur = Math.Min(CorpsTransport.MaxDonneesFragment, tete.Donnees.Length - debut);
        int r = CorpsTransport.EcrireFragment(corps, tete.Numero, tete.Index, tete.Compte,
            tete.Donnees.AsSpan(debut, longueur));
        tete.Index++;
        // The message and its bytes leave the queue only after its last fragment is written. Until
        // then the byte cap counts the whole message.
        if (tete.Index == tete.Compte)
        {
            file.Dequeue();
            octetsFile -= tete.Donnees.Length;
        }
        return r;
    }

    async Task BoucleEnvoiAsync(CancellationToken annulation)
    {
        // Un tampon de corps et un de datagramme, réutilisés d'un paquet à l'autre.
        byte[] corps = new byte[CorpsTransport.MaxDonneesFragment + CorpsTransport.EnTeteFragmentBytes];
        byte[] datagramme = new byte[DatagrammeTransport.MaxDatagramBytes];
        using var attentePrecise = new AttentePrecise();
        try
        {
            while (!annulation.IsCancellationRequested)
            {
                bool aEnvoyer;
                TypeDatagramme type;
                int longueur;
                long attente;
                // Preparation happens under the lock, while sealing and the socket call happen
                // outside it.
                lock (_verrou)
                    aEnvoyer = TryPreparer(corps, out type, out longueur, out attente);
                if (!aEnvoyer)
                {
                    if (attente > 0)
                        await attentePrecise.AttendreAsync(TimeSpan.FromMicroseconds(attente), annulation).ConfigureAwait(false);
                    else
                    {
                        _ = await _signalEnvoi.Reader.WaitToReadAsync(annulation).ConfigureAwait(false);
                        // Only the token is consumed here. Signals that arrive while a packet is
                        // being sent leave at most one more wakeup pending.
                        _signalEnvoi.Reader.TryRead(out _);  // vide le signal ; le drainage se fait au tour suivant
                    }
                    continue;
                }
                bool enClair = type == TypeDatagramme.VideoClaire;
                var n = enClair
                    ? _chiffreur.EcrireClair(corps.AsSpan(0, longueur), datagramme)
                    : _chiffreur.Sceller(type, corps.AsSpan(0, longueur), datagramme);
                // Send failures are ignored while running, and the counters below still record the
                // datagram as sent.
                try { Volatile.Read(in _chemin).Envoyer(datagramme.AsSpan(0, n)); }
                catch (Exception) when (!annulation.IsCancellationRequested) { }
                lock (_verrou)
                {
                    _datagrammesEnvoyes++;
                    _octetsEnvoyes += n;
                    if (enClair) _clairsEnvoyes++;
                }
            }
        }
        catch (OperationCanceledException) { }
        catch (CryptographicException)
        {
            lock (_verrou) { _morteSignalee = true; _vivante = false; }
            RouteMorte?.Invoke(RaisonFinRoute.Saturation);
        }
    }

    async Task BoucleEntretienAsync(CancellationToken annulation)
    {
        using var timer = new PeriodicTimer(_options.PeriodeEntretien);
        try
        {
            // The do-while runs maintenance once as soon as the loop starts, before the first
            // timer tick.
            do
                Entretien();
            while (await timer.WaitForNextTickAsync(annulation).ConfigureAwait(false));
        }
        catch (OperationCanceledException) { }
    }

    internal void Entretien()
    {
        var ev = new Evenements();
        bool aEnvoyer = false;
        lock (_verrou)
        {
            if (_arretee) return;
            long maintenant = Horloge.MaintenantMicro();
            _reassVideo.Entretien(maintenant);
            DrainerVideo(ref ev);
            _reassNonFiable.Entretien(maintenant);
            LivrerFiable(ref ev);
            LivrerEntrees(ref ev);
            // The single | is deliberate: both emitters run their maintenance on every tick, even
            // when the first one already reports a failure.
            if (_emetteurFiable.Entretien(maintenant, _rtt) | _emetteurEntrees.Entretien(maintenant, _rtt)
                && !_morteSignalee)
            {
                _morteSignalee = true;
                _vivante = false;
                ev.Morte = RaisonFinRoute.Saturation;
            }
            aEnvoyer |= _emetteurFiable.APret || _emetteurEntrees.APret;
            // Mise à jour de fenêtre sur vidage : un accusé perdu ou repoussé laisserait
            // l'émetteur croire la fenêtre close et s'y perdre.
            if (_recepteurEntrees.ATrafic && _recepteurEntrees.FenetreDisponible > _fenetreAnnonceeEntrees
                && (_fenetreAnnonceeEntrees == 0
                    || _recepteurEntrees.FenetreDisponible - _fenetreAnnonceeEntrees >= FenetreEntrees / 4)) { EnfilerAccuseEntrees(); aEnvoyer = true; }
            // A due delayed ack already carries the current window, so the window-growth check is
            // only needed when no ack is due.
            if (_accuseDu >= 0 && maintenant >= _accuseDu)
            {
                EnfilerAccuse();
                aEnvoyer = true;
            }
            else if (_recepteurFiable.ATrafic && _recepteurFiable.FenetreDisponible > _fenetreAnnoncee
                && (_fenetreAnnoncee == 0
                    || _recepteurFiable.FenetreDisponible - _fenetreAnnoncee >= _options.FenetreFiable / 4))
            {
                EnfilerAccuse();
                aEnvoyer = true;
            }
            if (_demarree && maintenant >= _prochainBattement)
            {
                _prochainBattement = maintenant + _intervalleBattement;
                // Loss is measured before the heartbeat is written, so the heartbeat carries the
                // figure for the period that just ended.
                MesurerPerteEntrante();
                var corps = new byte[CorpsTransport.BattementBytes];
                // Perte entrante en pour mille, arrondie.
                CorpsTransport.EcrireBattement(corps, _numeroBattement++, maintenant,
                    (ushort)Math.Round(_perteEntrante * 1000));
                EnfilerControle(TypeDatagramme.Battement, corps);
                // Un accusé joint à chaque battement relance un émetteur dont l'accusé se serait perdu.
                if (_recepteurFiable.ATrafic) EnfilerAccuse();
                if (_recepteurEntrees.ATrafic) EnfilerAccuseEntrees();
                aEnvoyer = true;
            }
            // Only encrypted datagrams refresh _dernierRecu, so clear video alone does not keep
            // the route alive.
            if (_demarree && !_morteSignalee && maintenant - _dernierRecu >= _delaiMort)
            {
                _morteSignalee = true;
                _vivante = false;
                ev.Morte = RaisonFinRoute.Silence;
            }
        }
        if (aEnvoyer) Signaler();
        Declencher(ev);
    }

    void MesurerPerteEntrante()
    {
        if (_plusHautDebutIntervalle < 0) return;  // aucun datagramme chiffré reçu jusqu'ici
        // Received datagrams include clear ones, so the top of the range takes the higher of the
        // two counters. Example: baseline 99, highest 199 and 90 received gives 100 expected and a
        // loss of 0.10.
        long plusHaut = Math.Max((long)_chiffreur.PlusHautRecu, (long)_chiffreur.PlusHautRecuClair);
        long attendus = plusHaut - _plusHautDebutIntervalle;
        // When nothing newer has arrived, the previous loss figure stands and the period keeps
        // running.
        if (attendus > 0)
        {
            _perteEntrante = Math.Clamp(1.0 - _recusIntervalle / (double)attendus, 0.0, 1.0);
            _plusHautDebutIntervalle = plusHaut;
            _recusIntervalle = 0;
        }
    }

    public async ValueTask DisposeAsync()
    {
        lock (_verrou)
        {
            if (_arretee) return;
            _arretee = true;
        }
        // The loops are stopped and awaited first, so nothing is being sent while Fermeture is
        // sealed and the cipher is disposed.
        _arret.Cancel();
        foreach (var t in new[] { _boucleEnvoi, _boucleEntretien })
            if (t != null) { try { await t.ConfigureAwait(false); } catch (OperationCanceledException) { } }
        lock (_verrou)
        {
            if (!_fermeeParPair)
            {
                try
                {
                    var datagramme = _chiffreur.Sceller(TypeDatagramme.Fermeture, new byte[] { 0 });
                    Volatile.Read(in _chemin).Envoyer(datagramme);
                }
                catch (Exception) { }
            }
            // Recevoir checks _arretee under this same lock, so no decryption can follow disposal.
            _chiffreur.Dispose();
        }
        // Readers are completed last, once nothing can write to the channels anymore.
        _receptionVideo.Writer.TryComplete();
        _receptionNonFiable.Writer.TryComplete();
        _receptionFiable.Writer.TryComplete();
        _receptionEntrees.Writer.TryComplete();
        _arret.Dispose();
    }

    /// <summary>Message sortant en cours de découpage : un compteur de fragments restants.</summary>
    sealed class MessageSortant(byte[] donnees, uint numero, int groupeParite = 0, bool enClair = false)
    {
        public byte[] Donnees { get; } = donnees;
        public bool EnClair { get; } = enClair;
        public uint Numero { get; } = numero;
        /// <summary>
        /// This is a ceiling division, so a message of 1 byte has Compte 1.
        /// </summary>
        public ushort Compte { get; } = (ushort)((donnees.Length + CorpsTransport.MaxDonneesFragment - 1)
            / CorpsTransport.MaxDonneesFragment);
        public ushort Index { get; set; }
        public int GroupeParite { get; } = groupeParite;
        public byte[] Xor { get; set; }
        public int XorLongueur { get; set; }
        public int DebutGroupe { get; set; }
    }

    /// <summary>
    /// Événements de réception à notifier hors verrou : la valeur par défaut vaut « rien à signaler ».
    /// </summary>
    struct Evenements
    {
        public int Trous;
        public bool Vivante;
        public RaisonFinRoute? Morte;
    }
}
