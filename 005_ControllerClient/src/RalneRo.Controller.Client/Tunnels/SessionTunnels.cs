using System.Net;
using System.Net.Sockets;
using System.Threading.Channels;
using RalneRo.Protocol;
using Microsoft.Extensions.Logging;

namespace RalneRo.Controller.Client.Tunnels;

/// <summary>
/// Les tunnels d'une session : des ports TCP (ou UDP) redirigés à
/// travers la liaison contrôle.
/// </summary>
public sealed partial class SessionTunnels : IDisposable
{
    private sealed class Statistiques
    {
        public long Envoyes;
        public long Recus;
        public long Ouvertures;
    }

    private sealed class TunnelControleur(uint id, DefinitionTunnel definition)
    {
        public uint Id { get; } = id;
        public DefinitionTunnel Definition { get; } = definition;
        public Statistiques Stats { get; } = new();
        public string Etat { get; set; } = "";
        public bool Actif { get; set; }
        public ushort PortEffectif { get; set; }
        public string? DernierIncident { get; set; }
    }

    private readonly RoleTunnels _role;
    private readonly ILogger _logger;
    private readonly object _verrou = new();
    private readonly Dictionary<uint, Flux> _flux = [];
    private readonly Dictionary<uint, Ecoute> _ecoutes = [];
    private readonly Timer _balayage;
    private readonly Dictionary<uint, TunnelControleur> _tunnels = [];
    private uint _prochainTunnel = 1;
    private Action<DataMessage, VoieTunnel>? _envoyer;
    private uint _prochainFlux;
    private volatile bool _autorises;
    private bool _dispose;

    /// <summary>Dormance UDP au-delà de laquelle un flux est oublié.</summary>
    public TimeSpan InactiviteUdp { get; init; } = TimeSpan.FromMinutes(2);

    /// <summary>Attente maximale d'une connexion TCP sortante.</summary>
    public TimeSpan DelaiConnexion { get; init; } = TimeSpan.FromSeconds(10);

    public SessionTunnels(RoleTunnels role, ILogger logger)
    {
        _role = role;
        _logger = logger;
        _prochainFlux = role == RoleTunnels.Controleur ? 1u : 2u;
        _balayage = new Timer(_ => Balayer(), null,
            TimeSpan.FromSeconds(5), TimeSpan.FromSeconds(5));
    }

    /// <summary>
    /// Côté hôte : les tunnels sont-ils permis ? Les retirer ferme
    /// les flux et les écoutes déjà ouverts.
    /// </summary>
    public bool Autorises
    {
        get => _autorises;
        set
        {
            _autorises = value;
            if (!value && _role == RoleTunnels.Hote)
                FermerTout(MotifTunnel.Interdit, signaler: true);
        }
    }

    /// <summary>Une connexion tunnel vient de s'ouvrir ou de s'achever.</summary>
    public event Action? Change;

    /// <summary>Message à montrer à l'opérateur (bandeau, fiche de session).</summary>
    public event Action<string, int>? Notification;

    /// <summary>
    /// Relie les tunnels à la liaison contrôle du moment et redemande
    /// à l'hôte les écoutes des tunnels distants.
    /// </summary>
    public void Attacher(Action<DataMessage, VoieTunnel> envoyer)
    {
        TunnelControleur[] redemandes;
        lock (_verrou)
        {
            if (_dispose) return;
            _envoyer = envoyer;
            redemandes = [.. _tunnels.Values
                .Where(t => t.Definition.Sens == SensTunnel.DistantVersLocal)];
            foreach (var t in redemandes)
            {
                t.Etat = "En attente de l'hôte…";
                t.Actif = false;
            }
        }
        foreach (var t in redemandes) DemanderEcoute(t);
        Change?.Invoke();
    }

    public void Detacher()
    {
        lock (_verrou)
        {
            _envoyer = null;
            foreach (var t in _tunnels.Values
                         .Where(t => t.Definition.Sens == SensTunnel.DistantVersLocal))
            {
                t.Etat = "En attente de la session…";
                t.Actif = false;
            }
        }
        // Une session perdue n'est pas un arrêt local : le contrôleur
        // garde ses écoutes pour la reconnexion.
        FermerTout(MotifTunnel.Normal, signaler: false,
            garderEcoutesLocales: _role == RoleTunnels.Controleur);
        Change?.Invoke();
    }

    /// <summary>
    /// La couche fiable a déclaré un message perdu : les flux TCP
    /// sont fermés des deux côtés plutôt que de se poursuivre avec
    /// des morceaux manquants.
    /// </summary>
    public void SignalerPerte(int paquets)
    {
        _logger.LogWarning("Tunnels : {N} message(s) fiable(s) perdu(s) en route, " +
                           "connexions TCP réinitialisées.", paquets);
        Flux[] aFermer;
        lock (_verrou)
            aFermer = [.. _flux.Values.Where(f => f is FluxTcp)];
        foreach (var f in aFermer)
            Reinitialiser(f, MotifTunnel.ErreurLocale, signaler: true);
    }

    public void Dispose()
    {
        lock (_verrou)
        {
            if (_dispose) return;
            _dispose = true;
            _envoyer = null;
        }
        _balayage.Dispose();
        FermerTout(MotifTunnel.Normal, signaler: false);
        lock (_verrou) _tunnels.Clear();
    }

    /// <summary>
    /// Retire un tunnel de la configuration : ses flux sont fermés,
    /// son écoute arrêtée, et l'hôte est prévenu pour un tunnel
    /// distant afin qu'il libère son port.
    /// </summary>
    public void Supprimer(uint id)
    {
        TunnelControleur? tunnel;
        Ecoute? ecoute;
        Flux[] aFermer;
        lock (_verrou)
        {
            _tunnels.Remove(id, out tunnel);
            _ecoutes.Remove(id, out ecoute);
            aFermer = [.. _flux.Values.Where(f => f.Tunnel == id)];
        }
        if (tunnel is null) return;
        ecoute?.Dispose();
        foreach (var f in aFermer)
            Reinitialiser(f, MotifTunnel.Normal, signaler: true);
        if (tunnel.Definition.Sens == SensTunnel.DistantVersLocal)
            Envoyer(new TunnelEtatMessage(id, EtatTunnel.EcouteFermee, (long)MotifTunnel.Normal));
        Change?.Invoke();
    }

    /// <summary>
    /// L'état courant des tunnels, pour les barres d'état : état,
    /// connexions en cours, trafic cumulé et dernier incident.
    /// </summary>
    public IReadOnlyList<InstantaneTunnel> Instantane()
    {
        lock (_verrou)
            return [.. _tunnels.Values.OrderBy(t => t.Id).Select(t => new InstantaneTunnel(
                t.Id, t.Definition, t.Etat, t.Actif, t.PortEffectif,
                _flux.Values.Count(f => f.Tunnel == t.Id),
                Interlocked.Read(ref t.Stats.Envoyes),
                Interlocked.Read(ref t.Stats.Recus))
            {
                ConnexionsTotales = Interlocked.Read(ref t.Stats.Ouvertures),
                DernierIncident = t.DernierIncident,
            })];
    }

    /// <summary>
    /// Demande à l'hôte d'ouvrir l'écoute d'un tunnel distant.
    /// </summary>
    private void DemanderEcoute(TunnelControleur tunnel)
    {
        var d = tunnel.Definition;
        Envoyer(TunnelEcouteMessage.Create(tunnel.Id, d.Protocole, d.PortEcoute, d.AdresseEcoute));
    }

    // ----- Réception des paquets -----

    /// <summary>
    /// Point d'entrée des messages de tunnel, appelé par la voie
    /// contrôle. Sur la voie datagramme, seules les données sont
    /// acceptées.
    /// </summary>
    public void Recevoir(DataMessage message, bool datagramme)
    {
        if (datagramme && message is not TunnelDonneesMessage) return;
        switch (message)
        {
            case TunnelEcouteMessage ecoute:
                RecevoirEcoute(ecoute);
                break;
            case TunnelOuvertureMessage ouverture:
                RecevoirOuverture(ouverture);
                break;
            case TunnelDonneesMessage donnees:
                RecevoirDonnees(donnees, datagramme);
                break;
            case TunnelEtatMessage etat:
                RecevoirEtat(etat);
                break;
        }
    }

    private void RecevoirOuverture(TunnelOuvertureMessage ouverture)
    {
        // Un flux ouvert par l'autre côté porte la parité de son rôle :
        // impair venant du contrôleur, pair venant de l'hôte.
        var sensInitial = _role == RoleTunnels.Hote
            ? ouverture.Flux % 2 == 1
            : ouverture.Flux % 2 == 0;
        string hote;
        ushort port;
        bool dejaVu;
        TunnelControleur? tunnel = null;
        MotifTunnel? refus = null;
        Flux? flux = null;
        lock (_verrou)
        {
            dejaVu = _flux.ContainsKey(ouverture.Flux);
            if (!sensInitial || dejaVu)
                refus = MotifTunnel.ErreurLocale;
            // 256 flux par sens : la mémoire des deux bouts est bornée.
            else if (_flux.Values.Count(f => !f.Initiateur) >= ProtocolLimits.MaxFluxTunnelParCanal)
                refus = MotifTunnel.Limite;
            if (_role == RoleTunnels.Hote)
            {
                hote = ouverture.Hote;
                port = ouverture.Port;
                if (refus is null && !_autorises)
                    refus = MotifTunnel.Interdit;
                else if (refus is null && port == 0)
                    refus = MotifTunnel.ErreurLocale;
            }
            else
            {
                _tunnels.TryGetValue(ouverture.Tunnel, out tunnel);
                // Le contrôleur ne relie que les tunnels distants actifs
                // et du même protocole.
                if (refus is null &&
                    (tunnel is not { Definition.Sens: SensTunnel.DistantVersLocal } ||
                     tunnel.Definition.Protocole != ouverture.Protocole || !tunnel.Actif))
                    refus = MotifTunnel.Inconnu;
                // La cible est celle de la configuration côté contrôleur.
                hote = tunnel?.Definition.HoteCible ?? "";
                port = tunnel?.Definition.PortCible ?? 0;
            }
            if (refus is null)
            {
                // Le flux cumule son trafic dans les statistiques de son
                // tunnel, quand il en a un.
                flux = ouverture.Protocole == ProtocoleTunnel.Tcp
                    ? new FluxTcp(this, ouverture.Flux, ouverture.Tunnel, false,
                        tunnel?.Stats ?? new Statistiques())
                    : new FluxUdp(this, ouverture.Flux, ouverture.Tunnel, false,
                        tunnel?.Stats ?? new Statistiques());
                flux.Description = $"{(ouverture.Protocole == ProtocoleTunnel.Tcp ? "TCP" : "UDP")} → {hote}:{port}";
                _flux[flux.Id] = flux;
            }
        }
        if (flux is not null)
        {
            _ = ConnecterAsync(flux, hote, port); // sans bloquer le lecteur des messages
            return;
        }
        if (_role == RoleTunnels.Hote)
            _logger.LogWarning("Tunnels : ouverture du flux {Flux} vers {Hote}:{Port} ({Proto}) " +
                               "REFUSÉE ({Motif}).", ouverture.Flux, ouverture.Hote, ouverture.Port,
                ouverture.Protocole, refus);
        // Une ouverture en double ne reçoit pas de refus : il fermerait
        // le flux déjà en place.
        if (!dejaVu)
            Envoyer(new TunnelEtatMessage(ouverture.Flux, EtatTunnel.Reinitialise, (long)refus!.Value));
    }

    private async Task ConnecterAsync(Flux flux, string hote, ushort port)
    {
        try
        {
            using var delai = new CancellationTokenSource(DelaiConnexion);
            using var lie = CancellationTokenSource.CreateLinkedTokenSource(delai.Token, flux.Jeton);
            await flux.ConnecterAsync(AdresseLocale.Destination(hote), port, lie.Token).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is SocketException or OperationCanceledException
                                     or IOException or ArgumentException)
        {
            if (flux.Ferme) return;
            _logger.LogInformation("Tunnels : flux {Flux} vers {Hote}:{Port} injoignable : {Motif}",
                flux.Id, hote, port, ex.Message);
            Reinitialiser(flux, MotifTunnel.Injoignable, signaler: true);
            // Côté contrôleur, l'échec est noté sur le tunnel et
            // signalé à l'opérateur.
            var motif = ex is OperationCanceledException
                ? $"aucune réponse en {DelaiConnexion.TotalSeconds:0} s"
                : ex.Message;
            if (_role == RoleTunnels.Controleur)
            {
                var incident = NoterIncident(flux.Tunnel,
                    $"connexion reçue par l'écoute distante, mais {hote}:{port} est injoignable depuis ce poste ({motif})");
                if (incident is not null)
                    Notifier("Tunnel : " + incident + ".", 1);
            }
            return;
        }
        if (_role == RoleTunnels.Controleur)
            NoterOuverture(flux.Tunnel);
        if (flux.Ferme)
        {
            flux.Liberer();
            return;
        }
        _logger.LogInformation("Tunnels : flux {Flux} ouvert ({Description}).", flux.Id, flux.Description);
        Envoyer(new TunnelEtatMessage(flux.Id, EtatTunnel.Ouvert, 0));
        flux.Demarrer();
    }

    private void RecevoirDonnees(TunnelDonneesMessage donnees, bool datagramme)
    {
        Flux? flux;
        lock (_verrou)
            _flux.TryGetValue(donnees.Flux, out flux);
        switch (flux)
        {
            case null:
                // Flux inconnu : le message est probablement parvenu
                // après la fermeture.
                return;
            case FluxTcp tcp when datagramme:
                Reinitialiser(tcp, MotifTunnel.ErreurLocale, signaler: true);
                break;
            case FluxTcp tcp:
                if (!tcp.Empiler(donnees.Donnees))
                {
                    _logger.LogWarning("Tunnels : flux {Flux} hors fenêtre ou après sa fin, réinitialisé.", tcp.Id);
                    Reinitialiser(tcp, MotifTunnel.ErreurLocale, signaler: true);
                }
                break;
            case FluxUdp udp:
                udp.Livrer(donnees.Donnees);
                break;
        }
    }

    private void RecevoirEtat(TunnelEtatMessage etat)
    {
        // Les états des écoutes portent un TUNNEL, pas un FLUX : à
        // aiguiller avant toute recherche dans la table des flux.
        if (etat.Etat is EtatTunnel.EcouteOuverte or EtatTunnel.EcouteFermee)
        {
            RecevoirEtatEcoute(etat);
            return;
        }
        Flux? flux;
        lock (_verrou)
            _flux.TryGetValue(etat.Identifiant, out flux);
        if (flux is null) return;
        switch (etat.Etat)
        {
            case EtatTunnel.Ouvert:
                if (flux.Initiateur && !flux.Demarre)
                {
                    flux.Demarrer();
                    if (_role == RoleTunnels.Controleur)
                        NoterOuverture(flux.Tunnel);
                }
                break;
            case EtatTunnel.Accuse when flux is FluxTcp tcp:
                tcp.NoterAccuse(etat.Valeur);
                break;
            case EtatTunnel.Fin when flux is FluxTcp tcp:
                tcp.FinDistante();
                break;
            case EtatTunnel.Reinitialise:
                if (flux.Initiateur && !flux.Demarre)
                {
                    var raison = etat.Motif switch
                    {
                        MotifTunnel.Interdit => "l'hôte n'autorise pas les tunnels",
                        MotifTunnel.Injoignable => "destination injoignable",
                        MotifTunnel.Limite => "trop de connexions",
                        _ => $"refus ({etat.Motif})",
                    };
                    Notifier("Connexion du tunnel refusée : " + raison + ".", 1);
                    if (_role == RoleTunnels.Controleur)
                        NoterIncident(flux.Tunnel,
                            "connexion refusée par la machine distante : " + raison);
                }
                Reinitialiser(flux, etat.Motif, signaler: false);
                break;
        }
    }

    /// <summary>
    /// Les états du canal d'écoute : côté hôte, la fermeture
    /// demandée par le contrôleur ; côté contrôleur, la réponse de
    /// l'hôte à une demande d'écoute.
    /// </summary>
    private void RecevoirEtatEcoute(TunnelEtatMessage etat)
    {
        if (_role == RoleTunnels.Hote)
        {
            if (etat.Etat != EtatTunnel.EcouteFermee) return;
            Ecoute? ecoute;
            Flux[] aFermer;
            lock (_verrou)
            {
                _ecoutes.Remove(etat.Identifiant, out ecoute);
                aFermer = [.. _flux.Values.Where(f => f.Tunnel == etat.Identifiant && f.Initiateur)];
            }
            if (ecoute is not null)
            {
                ecoute.Dispose();
                _logger.LogInformation("Tunnels : écoute du tunnel {Tunnel} fermée à la demande du contrôleur.",
                    etat.Identifiant);
            }
            foreach (var f in aFermer)
                Reinitialiser(f, MotifTunnel.Normal, signaler: true);
            return;
        }
        string? notification = null;
        lock (_verrou)
        {
            if (!_tunnels.TryGetValue(etat.Identifiant, out var tunnel) ||
                tunnel.Definition.Sens != SensTunnel.DistantVersLocal)
                return;
            if (etat.Etat == EtatTunnel.EcouteOuverte)
            {
                tunnel.Actif = true;
                tunnel.PortEffectif = (ushort)Math.Clamp(etat.Valeur, 0, 65535);
                tunnel.Etat = "Actif";
            }
            else
            {
                tunnel.Actif = false;
                tunnel.Etat = etat.Motif switch
                {
                    MotifTunnel.Interdit => "Refusé : l'hôte n'autorise pas les tunnels",
                    MotifTunnel.EcouteImpossible => "Refusé : écoute impossible sur l'hôte (port pris ?)",
                    MotifTunnel.Limite => "Refusé : trop de tunnels",
                    MotifTunnel.Normal => "Fermé par l'hôte",
                    _ => $"Refusé ({etat.Motif})",
                };
                notification = $"Tunnel {tunnel.Definition.Libelle} : {tunnel.Etat.ToLowerInvariant()}.";
            }
        }
        if (notification is not null)
            Notifier(notification, 1);
        Change?.Invoke();
    }

    // Les écoutes se lient à l'adresse demandée : chez l'hôte, celle
    // du tunnel, chez le contrôleur, celle de sa configuration.
    private Ecoute OuvrirEcoute(uint tunnelId, ProtocoleTunnel protocole, string adresse,
        ushort port, TunnelControleur? tunnel)
    {
        var ip = AdresseLocale.Resoudre(adresse)
                 ?? throw new SocketException(10049 /* EADDRNOTAVAIL */);
        // Un port déjà pris par un autre programme est signalé comme
        // tel plutôt que comme une écoute déjà ouverte.
        if (ConflitsEcoute.Occupant(protocole, ip, port) is { } occupant)
            throw new IOException($"le port {port} est déjà utilisé par un autre programme " +
                                  $"({occupant}) : un tunnel le lui prendrait");
        var point = new IPEndPoint(ip, port);
        Ecoute ecoute = protocole == ProtocoleTunnel.Tcp
            ? new EcouteTcp(this, tunnelId, point, tunnel)
            : new EcouteUdp(this, tunnelId, point, tunnel);
        bool disponible;
        lock (_verrou)
        {
            disponible = !_dispose && (_role == RoleTunnels.Controleur || _autorises);
            if (disponible) _ecoutes[tunnelId] = ecoute;
        }
        if (!disponible)
        {
            ecoute.Dispose();
            throw new IOException("Tunnels fermés.");
        }
        ecoute.Demarrer();
        return ecoute;
    }

    private void SurConnexionTcp(Ecoute ecoute, Socket socket)
    {
        FluxTcp? flux = null;
        TunnelOuvertureMessage? ouverture = null;
        lock (_verrou)
        {
            if (_envoyer is not null && _flux.Values.Count(f => f.Initiateur) < ProtocolLimits.MaxFluxTunnelParCanal)
            {
                var id = AllouerFlux();
                flux = new FluxTcp(this, id, ecoute.Tunnel, initiateur: true,
                    ecoute.TunnelControleur?.Stats ?? new Statistiques());
                flux.Attacher(socket);
                var (hote, port) = CibleOuverture(ecoute, socket.RemoteEndPoint as IPEndPoint);
                flux.Description = $"TCP {socket.RemoteEndPoint} → {hote}:{port}";
                ouverture = TunnelOuvertureMessage.Create(id, ecoute.Tunnel, ProtocoleTunnel.Tcp, port, hote);
                _flux[id] = flux;
            }
        }
        if (flux is null)
        {
            socket.Dispose(); // au-delà des 256 flux, ou liaison perdue
            return;
        }
        if (_role == RoleTunnels.Hote)
            _logger.LogInformation("Tunnels : connexion entrante {Origine} sur le tunnel {Tunnel} → flux {Flux}.",
                socket.RemoteEndPoint, ecoute.Tunnel, flux.Id);
        Envoyer(ouverture!);
    }

    private FluxUdp? NouvelleAssociation(EcouteUdp ecoute, IPEndPoint? origine)
    {
        FluxUdp? flux = null;
        TunnelOuvertureMessage? ouverture = null;
        lock (_verrou)
        {
            if (_envoyer is not null && _flux.Values.Count(f => f.Initiateur) < ProtocolLimits.MaxFluxTunnelParCanal)
            {
                var id = AllouerFlux();
                flux = new FluxUdp(this, id, ecoute.Tunnel, initiateur: true,
                    ecoute.TunnelControleur?.Stats ?? new Statistiques());
                flux.AttacherEcoute(ecoute, origine);
                var (hote, port) = CibleOuverture(ecoute, origine);
                flux.Description = $"UDP {origine} → {hote}:{port}";
                ouverture = TunnelOuvertureMessage.Create(id, ecoute.Tunnel, ProtocoleTunnel.Udp, port, hote);
                _flux[id] = flux;
            }
        }
        if (flux is not null) Envoyer(ouverture!);
        return flux;
    }

    private (string Hote, ushort Port) CibleOuverture(Ecoute ecoute, IPEndPoint? origine)
    {
        if (_role == RoleTunnels.Controleur && ecoute.TunnelControleur is { } t)
            return (t.Definition.HoteCible, t.Definition.PortCible);
        var source = origine?.Address ?? IPAddress.Loopback;
        if (source.IsIPv4MappedToIPv6) source = source.MapToIPv4();
        var texte = source.ToString();
        // L'adresse d'origine passe le filtre avant de partir.
        return (RalneRo.Protocol.AdresseTunnel.EstValide(texte, videAutorisee: false) ? texte : "inconnue",
            (ushort)(origine?.Port ?? 0));
    }

    // ----- Utilitaires -----

    private uint AllouerFlux()
    {
        uint id;
        do
        {
            id = _prochainFlux;
            _prochainFlux += 2;
            if (_prochainFlux < 3) _prochainFlux = _role == RoleTunnels.Controleur ? 1u : 2u;
        } while (_flux.ContainsKey(id));
        return id;
    }

    private void Envoyer(DataMessage message, VoieTunnel voie = VoieTunnel.Fiable)
    {
        var envoyer = _envoyer;
        if (envoyer is null) return;
        try
        {
            envoyer(message, voie);
        }
        catch (Exception ex) // liaison perdue entre-temps
        {
            _logger.LogDebug("Tunnels : message 0x{Type:X2} non émis : {Motif}", (byte)message.Type, ex.Message);
        }
    }

    /// <summary>Remonte un message à l'opérateur (cf. <c>Notification</c>).</summary>
    private void Notifier(string texte, int gravite)
    {
        Notification?.Invoke(texte, gravite);
    }

    /// <summary>
    /// Connexion établie de bout en bout (côté contrôleur) : compte
    /// une ouverture de plus pour le tunnel.
    /// </summary>
    private void NoterOuverture(uint tunnelId)
    {
        lock (_verrou)
        {
            if (_tunnels.TryGetValue(tunnelId, out var t))
                Interlocked.Increment(ref t.Stats.Ouvertures);
        }
        Change?.Invoke();
    }

    /// <summary>
    /// Note horodatée du dernier incident d'un tunnel, montrée dans
    /// les instantanés ; rend le texte si le tunnel est connu.
    /// </summary>
    private string? NoterIncident(uint tunnelId, string texte)
    {
        string? note = null;
        lock (_verrou)
            if (_tunnels.TryGetValue(tunnelId, out var t))
            {
                t.DernierIncident = $"{DateTime.Now:HH:mm:ss} · {texte}";
                note = texte;
            }
        if (note is not null)
        {
            _logger.LogInformation("Tunnels : tunnel {Tunnel} — {Incident}.", tunnelId, note);
            Change?.Invoke();
        }
        return note;
    }

    /// <summary>
    /// Ferme un flux (réinitialisation). Seul le premier des appelants
    /// concurrents le retire de la table ; les autres ne font rien.
    /// </summary>
    private void Reinitialiser(Flux flux, MotifTunnel motif, bool signaler)
    {
        if (!Retirer(flux)) return;
        flux.Liberer();
        if (signaler)
            Envoyer(new TunnelEtatMessage(flux.Id, EtatTunnel.Reinitialise, (long)motif));
        Journaliser(flux, motif == MotifTunnel.Normal ? "fermé" : $"réinitialisé ({motif})");
    }

    private void Terminer(Flux flux)
    {
        if (!Retirer(flux)) return;
        flux.Liberer();
        Journaliser(flux, "fermé");
    }

    private bool Retirer(Flux flux)
    {
        lock (_verrou)
        {
            if (!_flux.TryGetValue(flux.Id, out var actuel) || actuel != flux) return false;
            _flux.Remove(flux.Id);
            return true;
        }
    }

    private void Journaliser(Flux flux, string issue)
    {
        // Seul l'hôte journalise les flux.
        if (_role != RoleTunnels.Hote) return;
        _logger.LogInformation("Tunnels : flux {Flux} {Issue} ({Description}, {Envoyes} o envoyés, {Recus} o reçus).",
            flux.Id, issue, flux.Description, flux.Envoyes, flux.Recus);
    }

    private void FermerTout(MotifTunnel motif, bool signaler, bool garderEcoutesLocales = false)
    {
        Flux[] flux;
        Ecoute[] ecoutes;
        lock (_verrou)
        {
            flux = [.. _flux.Values];
            ecoutes = garderEcoutesLocales ? [] : [.. _ecoutes.Values];
            if (!garderEcoutesLocales) _ecoutes.Clear();
        }
        foreach (var f in flux)
            Reinitialiser(f, motif, signaler);
        foreach (var e in ecoutes)
        {
            e.Dispose();
            if (signaler && _role == RoleTunnels.Hote)
                Envoyer(new TunnelEtatMessage(e.Tunnel, EtatTunnel.EcouteFermee, (long)motif));
        }
        if (ecoutes.Length > 0 && _role == RoleTunnels.Hote)
            _logger.LogInformation("Tunnels : {N} écoute(s) fermée(s) ({Motif}).", ecoutes.Length, motif);
    }

    private void Balayer()
    {
        var limite = DateTime.UtcNow - InactiviteUdp;
        FluxUdp[] endormis;
        lock (_verrou)
            endormis = [.. _flux.Values.OfType<FluxUdp>().Where(f => f.DerniereActivite < limite)];
        foreach (var f in endormis)
            Reinitialiser(f, MotifTunnel.Inactivite, signaler: true);
    }

    // ================= Un flux ouvert =================

    /// <summary>
    /// Une connexion relayée par un tunnel, sous le même numéro de
    /// flux des deux côtés.
    /// </summary>
    private abstract class Flux(SessionTunnels session, uint id, uint tunnel, bool initiateur,
        Statistiques stats)
    {
        private readonly CancellationTokenSource _cts = new();
        private int _ferme;
        private long _envoyes, _recus;

        protected SessionTunnels Session { get; } = session;

        public uint Id { get; } = id;
        public uint Tunnel { get; } = tunnel;
        public bool Initiateur { get; } = initiateur;
        public string Description { get; set; } = "";
        public bool Demarre { get; private set; }
        public bool Ferme => Volatile.Read(ref _ferme) != 0;
        public CancellationToken Jeton => _cts.Token;
        public long Envoyes => Interlocked.Read(ref _envoyes);
        public long Recus => Interlocked.Read(ref _recus);

        protected void CompterEnvoye(int n)
        {
            Interlocked.Add(ref _envoyes, n);
            Interlocked.Add(ref stats.Envoyes, n);
        }

        protected void CompterRecu(int n)
        {
            Interlocked.Add(ref _recus, n);
            Interlocked.Add(ref stats.Recus, n);
        }

        /// <summary>Lance les pompes du flux (une seule fois).</summary>
        public void Demarrer()
        {
            lock (this)
            {
                if (Demarre || Ferme) return;
                Demarre = true;
            }
            DemarrerCore();
        }

        public abstract Task ConnecterAsync(string hote, ushort port, CancellationToken ct);
        protected abstract void DemarrerCore();
        protected abstract void LibererCore();

        /// <summary>Ferme le socket et annule les pompes (idempotent).</summary>
        public void Liberer()
        {
            if (Interlocked.Exchange(ref _ferme, 1) != 0) return;
            try { _cts.Cancel(); } catch (ObjectDisposedException) { }
            LibererCore();
        }
    }

    /// <summary>
    /// Flux TCP : fenêtre glissante, accusés, et fermeture moitié
    /// par moitié.
    /// </summary>
    private sealed class FluxTcp : Flux
    {
        private static readonly byte[] Fin = [];

        private Socket? _socket;
        private readonly Channel<byte[]> _ecriture = Channel.CreateUnbounded<byte[]>();
        private readonly SemaphoreSlim _accuse = new(0);
        private long _envoyesFlux, _acquittes, _recusFlux, _consommes, _dernierAccuse;
        private int _finLocale, _finDistanteRecue, _finDistanteAppliquee;

        public FluxTcp(SessionTunnels session, uint id, uint tunnel, bool initiateur,
            Statistiques stats)
            : base(session, id, tunnel, initiateur, stats)
        {
        }

        public void Attacher(Socket socket)
        {
            socket.NoDelay = true; // la latence compte, la fenêtre fait le débit
            _socket = socket;
        }

        public override async Task ConnecterAsync(string hote, ushort port, CancellationToken ct)
        {
            var socket = new Socket(SocketType.Stream, ProtocolType.Tcp);
            try
            {
                await socket.ConnectAsync(new DnsEndPoint(hote, port), ct).ConfigureAwait(false);
            }
            catch
            {
                socket.Dispose();
                throw;
            }
            Attacher(socket);
            if (Ferme) socket.Dispose(); // la liaison est tombée entre-temps
        }

        protected override void DemarrerCore()
        {
            _ = PompeLectureAsync();
            _ = PompeEcritureAsync();
        }

        /// <summary>
        /// Les données venant de la session. Au-delà de la fenêtre,
        /// le flux est réinitialisé plutôt que de consommer la mémoire.
        /// </summary>
        public bool Empiler(byte[] donnees)
        {
            if (Volatile.Read(ref _finDistanteRecue) != 0)
                return false;
            if (Interlocked.Add(ref _recusFlux, donnees.Length) - Interlocked.Read(ref _consommes) > ProtocolLimits.FenetreTunnelOctets)
                return false;
            return _ecriture.Writer.TryWrite(donnees) || Ferme;
        }

        public void NoterAccuse(long cumul)
        {
            if (cumul <= Interlocked.Read(ref _acquittes)
                || cumul > Interlocked.Read(ref _envoyesFlux))
                return; // répétitif ou impossible : bruit
            Interlocked.Exchange(ref _acquittes, cumul);
            _accuse.Release();
        }

        public void FinDistante()
        {
            // Écrite par la pompe d'écriture, après les données déjà en
            // file : le socket local ne voit la moitié d'envoi close
            // qu'une fois celles-ci transmises.
            if (Interlocked.Exchange(ref _finDistanteRecue, 1) == 0)
                _ecriture.Writer.TryWrite(Fin);
        }

        private async Task PompeLectureAsync()
        {
            var tampon = new byte[ProtocolLimits.MaxTunnelDonneesBytes];
            try
            {
                while (true)
                {
                    // Fenêtre pleine : on attend un accusé avant de
                    // relire ; le socket local retient l'émetteur.
                    while (Interlocked.Read(ref _envoyesFlux) - Interlocked.Read(ref _acquittes) >
                           ProtocolLimits.FenetreTunnelOctets - ProtocolLimits.MaxTunnelDonneesBytes)
                        await _accuse.WaitAsync(Jeton).ConfigureAwait(false);
                    var lus = await _socket!.ReceiveAsync(tampon, SocketFlags.None, Jeton).ConfigureAwait(false);
                    if (lus == 0)
                    {
                        // L'application a fermé son envoi : le message
                        // part après les données.
                        Interlocked.Exchange(ref _finLocale, 1);
                        Session.Envoyer(new TunnelEtatMessage(Id, EtatTunnel.Fin, 0));
                        VerifierFin();
                        return;
                    }
                    Interlocked.Add(ref _envoyesFlux, lus);
                    CompterEnvoye(lus);
                    Session.Envoyer(new TunnelDonneesMessage(Id, tampon[..lus]));
                }
            }
            catch (Exception ex) when (ex is OperationCanceledException or ObjectDisposedException)
            {
            }
            catch (Exception ex)
            {
                if (!Ferme)
                {
                    Session._logger.LogDebug(ex, "Tunnels : lecture du flux {Flux} interrompue.", Id);
                    Session.Reinitialiser(this, MotifTunnel.ErreurLocale, signaler: true);
                }
            }
        }

        private async Task PompeEcritureAsync()
        {
            try
            {
                await foreach (var donnees in _ecriture.Reader.ReadAllAsync(Jeton).ConfigureAwait(false))
                {
                    if (donnees == Fin)
                    {
                        // Fin d'envoi de la moitié distante : l'application lit 0.
                        _socket!.Shutdown(SocketShutdown.Send);
                        Interlocked.Exchange(ref _finDistanteAppliquee, 1);
                        VerifierFin();
                        return;
                    }
                    var decale = 0;
                    while (decale < donnees.Length)
                        decale += await _socket!.SendAsync(donnees.AsMemory(decale), SocketFlags.None, Jeton)
                            .ConfigureAwait(false);
                    var consomme = Interlocked.Add(ref _consommes, donnees.Length);
                    CompterRecu(donnees.Length);
                    // Un quart de fenêtre consommé, ou la file vide :
                    // on accuse réception.
                    if (consomme - _dernierAccuse >= ProtocolLimits.FenetreTunnelOctets / 4 ||
                        _ecriture.Reader.Count == 0)
                    {
                        _dernierAccuse = consomme;
                        Session.Envoyer(new TunnelEtatMessage(Id, EtatTunnel.Accuse, consomme));
                    }
                }
            }
            catch (Exception ex) when (ex is OperationCanceledException or ObjectDisposedException)
            {
            }
            catch (Exception ex)
            {
                if (!Ferme)
                {
                    Session._logger.LogDebug(ex, "Tunnels : écriture du flux {Flux} interrompue.", Id);
                    Session.Reinitialiser(this, MotifTunnel.ErreurLocale, signaler: true);
                }
            }
        }

        private void VerifierFin()
        {
            if (Volatile.Read(ref _finLocale) != 0 && Volatile.Read(ref _finDistanteAppliquee) != 0)
                Session.Terminer(this); // les deux moitiés closes : flux achevé
        }

        protected override void LibererCore()
        {
            _ecriture.Writer.TryComplete();
            var socket = _socket;
            if (socket is null) return;
            try
            {
                // Si les deux moitiés ne sont pas closes, la connexion est
                // coupée d'un trait (un linger à zéro envoie un RST).
                if (Volatile.Read(ref _finLocale) == 0 || Volatile.Read(ref _finDistanteAppliquee) == 0)
                    socket.LingerState = new LingerOption(enable: true, seconds: 0);
            }
            catch (Exception ex) when (ex is SocketException or ObjectDisposedException) { }
            socket.Dispose();
        }
    }

    /// <summary>
    /// Flux UDP : les datagrammes passent par la voie datagramme de la
    /// liaison. Côté service : un socket connecté, donc les messages
    /// ICMP « port injoignable » reviennent comme des erreurs locales.
    /// </summary>
    private sealed class FluxUdp(SessionTunnels session, uint id, uint tunnel, bool initiateur,
        Statistiques stats)
        : Flux(session, id, tunnel, initiateur, stats)
    {
        private const int AttenteMax = 16; // datagrammes gardés avant l'ouverture
        private readonly Queue<byte[]> _enAttente = new();
        private EcouteUdp? _ecoute;
        private IPEndPoint? _origine;
        private Socket? _socket;
        private long _derniereActivite = DateTime.UtcNow.Ticks;

        public DateTime DerniereActivite => new(Interlocked.Read(ref _derniereActivite), DateTimeKind.Utc);

        private void Activite() => Interlocked.Exchange(ref _derniereActivite, DateTime.UtcNow.Ticks);

        /// <summary>Le flux d'un client d'une écoute UDP : l'écoute reçoit pour lui.</summary>
        public void AttacherEcoute(EcouteUdp ecoute, IPEndPoint? origine)
        {
            _ecoute = ecoute;
            _origine = origine;
        }

        public override async Task ConnecterAsync(string hote, ushort port, CancellationToken ct)
        {
            var cibles = IPAddress.TryParse(hote, out var ip)
                ? new[] { ip }
                : await Dns.GetHostAddressesAsync(hote, ct).ConfigureAwait(false);
            // IPv4 de préférence.
            var cible = cibles.FirstOrDefault(a => a.AddressFamily == AddressFamily.InterNetwork)
                        ?? cibles.FirstOrDefault()
                        ?? throw new SocketException((int)SocketError.HostNotFound);
            var socket = new Socket(cible.AddressFamily, SocketType.Dgram, ProtocolType.Udp);
            try
            {
                await socket.ConnectAsync(new IPEndPoint(cible, port), ct).ConfigureAwait(false);
            }
            catch
            {
                socket.Dispose();
                throw;
            }
            _socket = socket;
            if (Ferme) socket.Dispose();
        }

        protected override void DemarrerCore()
        {
            if (_socket is not null) _ = PompeReceptionAsync();
            // Les datagrammes arrivés avant que le flux ne démarre.
            byte[][] attente;
            lock (_enAttente)
            {
                attente = [.. _enAttente];
                _enAttente.Clear();
            }
            foreach (var d in attente) Emettre(d);
        }

        /// <summary>Un datagramme venu du client local, à envoyer à l'autre côté.</summary>
        public void Transmettre(byte[] datagramme)
        {
            Activite();
            if (!Demarre)
            {
                lock (_enAttente)
                    if (!Demarre)
                    {
                        if (_enAttente.Count < AttenteMax)
                            _enAttente.Enqueue(datagramme);
                        return; // en attente de l'ouverture
                    }
            }
            Emettre(datagramme);
        }

        private void Emettre(byte[] datagramme)
        {
            CompterEnvoye(datagramme.Length);
            Session.Envoyer(new TunnelDonneesMessage(Id, datagramme), VoieTunnel.Datagramme);
        }

        /// <summary>Un datagramme venu de l'autre côté, pour le client ou le service local.</summary>
        public void Livrer(byte[] datagramme)
        {
            Activite();
            try
            {
                if (_ecoute is not null && _origine is not null)
                    _ecoute.EnvoyerVers(datagramme, _origine);
                else if (_socket is not null && Demarre)
                    _socket.Send(datagramme);
                else
                    return;
                CompterRecu(datagramme.Length);
            }
            catch (Exception ex) when (ex is SocketException or ObjectDisposedException)
            {
                // Le service est injoignable pour l'instant : le
                // datagramme est perdu, comme en UDP.
            }
        }

        private async Task PompeReceptionAsync()
        {
            var tampon = new byte[ProtocolLimits.MaxTunnelDonneesBytes];
            try
            {
                while (true)
                {
                    var lus = await _socket!.ReceiveAsync(tampon, SocketFlags.None, Jeton).ConfigureAwait(false);
                    if (lus <= 0) continue; // datagramme vide
                    Activite();
                    Emettre(tampon[..lus]);
                }
            }
            catch (Exception ex) when (ex is OperationCanceledException or ObjectDisposedException)
            {
            }
            catch (SocketException ex) when (ex.SocketErrorCode == SocketError.ConnectionReset && !Ferme)
            {
                // Le service n'écoutait pas lors d'un envoi précédent :
                // l'erreur ICMP revient ici. On reprend la réception.
                if (!Ferme) _ = PompeReceptionAsync();
            }
            catch (SocketException)
            {
                // Les autres erreurs du socket ferment le flux.
                if (!Ferme) Session.Reinitialiser(this, MotifTunnel.ErreurLocale, signaler: true);
            }
        }

        protected override void LibererCore()
        {
            _ecoute?.Oublier(_origine, this);
            _socket?.Dispose();
        }
    }

    // ================= Les écoutes d'un tunnel =================

    /// <summary>
    /// Le socket d'écoute local d'un tunnel, chez le contrôleur ou
    /// chez l'hôte.
    /// </summary>
    private abstract class Ecoute : IDisposable
    {
        protected readonly CancellationTokenSource Cts = new();

        protected SessionTunnels Session { get; }

        public uint Tunnel { get; }

        public TunnelControleur? TunnelControleur { get; }

        /// <summary>Le port effectivement pris.</summary>
        public abstract ushort Port { get; }

        public abstract void Demarrer();

        protected Ecoute(SessionTunnels session, uint tunnel, TunnelControleur? tunnelControleur)
        {
            Session = session;
            Tunnel = tunnel;
            TunnelControleur = tunnelControleur;
        }

        public virtual void Dispose()
        {
            try { Cts.Cancel(); } catch (ObjectDisposedException) { }
        }
    }

    private sealed class EcouteTcp : Ecoute
    {
        private readonly TcpListener _ecouteur;

        public override ushort Port => (ushort)((IPEndPoint)_ecouteur.LocalEndpoint).Port;

        public EcouteTcp(SessionTunnels session, uint tunnel, IPEndPoint point,
            TunnelControleur? tunnelControleur)
            : base(session, tunnel, tunnelControleur)
        {
            _ecouteur = new TcpListener(point);
            _ecouteur.Start(64);
        }

        public override void Demarrer()
        {
            _ = BoucleAsync();
        }

        private async Task BoucleAsync()
        {
            try
            {
                while (!Cts.IsCancellationRequested)
                {
                    Socket? socket = null;
                    try
                    {
                        socket = await _ecouteur.AcceptSocketAsync(Cts.Token).ConfigureAwait(false);
                        Session.SurConnexionTcp(this, socket);
                    }
                    catch (SocketException) when (!Cts.IsCancellationRequested)
                    {
                        // Une connexion perdue aussitôt n'arrête pas l'écoute.
                        socket?.Dispose();
                    }
                }
            }
            catch (Exception ex) when (ex is OperationCanceledException or ObjectDisposedException
                                           or SocketException)
            {
            }
        }

        public override void Dispose()
        {
            base.Dispose();
            _ecouteur.Stop(); // accepte aussi d'arrêter un écouteur pas encore démarré
        }
    }

    /// <summary>
    /// L'écoute UDP : un socket local qui relaie chaque client vu par
    /// son propre flux et lui renvoie les datagrammes revenus.
    /// </summary>
    private sealed class EcouteUdp : Ecoute
    {
        private readonly Socket _socket;
        private readonly Dictionary<IPEndPoint, FluxUdp> _associations = [];

        public override ushort Port => (ushort)((IPEndPoint)_socket.LocalEndPoint!).Port;

        public EcouteUdp(SessionTunnels session, uint tunnel, IPEndPoint point,
            TunnelControleur? tunnelControleur)
            : base(session, tunnel, tunnelControleur)
        {
            _socket = new Socket(point.AddressFamily, SocketType.Dgram, ProtocolType.Udp);
            if (OperatingSystem.IsWindows())
                // SIO_UDP_CONNRESET désactivé : un ICMP « port injoignable »
                // venu d'un client parti n'interrompt pas la réception.
                _socket.IOControl(unchecked((int)0x9800000C), new byte[4], null);
            _socket.Bind(point);
        }

        public override void Demarrer()
        {
            _ = BoucleAsync();
        }

        /// <summary>Un datagramme du flux, renvoyé au client d'origine.</summary>
        public void EnvoyerVers(byte[] datagramme, IPEndPoint origine)
        {
            _socket.SendTo(datagramme, origine);
        }

        public void Oublier(IPEndPoint? origine, FluxUdp flux)
        {
            lock (_associations)
                if (_associations.TryGetValue(origine!, out var actuel) && actuel == flux)
                    _associations.Remove(origine!);
        }

        private async Task BoucleAsync()
        {
            var tampon = new byte[ProtocolLimits.MaxTunnelDonneesBytes];
            EndPoint quelconque = new IPEndPoint(
                _socket.AddressFamily == AddressFamily.InterNetworkV6 ? IPAddress.IPv6Any : IPAddress.Any,
                0);
            while (!Cts.IsCancellationRequested)
            {
                SocketReceiveFromResult recu;
                try
                {
                    recu = await _socket.ReceiveFromAsync(tampon, SocketFlags.None, quelconque, Cts.Token)
                        .ConfigureAwait(false);
                }
                catch (SocketException ex) when (ex.SocketErrorCode is SocketError.MessageSize
                                                     or SocketError.ConnectionReset)
                {
                    continue; // un datagramme trop gros, un message ICMP vers un client parti
                }
                catch (Exception ex) when (ex is OperationCanceledException or ObjectDisposedException
                                              or SocketException)
                {
                    break;
                }
                var origine = (IPEndPoint)recu.RemoteEndPoint;
                FluxUdp? flux;
                lock (_associations)
                    _associations.TryGetValue(origine, out flux);
                if (flux is null || flux.Ferme)
                {
                    flux = Session.NouvelleAssociation(this, origine);
                    if (flux is null) continue; // session perdue, ou 256 associations
                    lock (_associations)
                        _associations[origine] = flux;
                }
                flux.Transmettre(tampon[..recu.ReceivedBytes]);
            }
        }

        public override void Dispose()
        {
            base.Dispose();
            _socket.Dispose();
        }
    }
}
