using System.Security.Cryptography;

using Microsoft.Extensions.Logging;

using RalneRo.Host.Session.Identity;
using RalneRo.Protocol;
using RalneRo.Protocol.Control;
using RalneRo.Protocol.E2E;

namespace RalneRo.Host.Session.Streaming;

/// <summary>
/// Poignée de main E2E du host, côté viewer : crée un handshake par mot de
/// passe applicable, produit les ACK d'offre et attend les confirmations. Le canal
/// défi‑réponse valide le mot de passe : handshakes non aboutis sous une minute sont
/// expirés à la prochaine offre — ainsi qu'à la déconnexion du viewer correspondant ;
/// un mauvais mot de passe est donc refusé sans bloquer le partage clair.
/// <para>L'ensemble des canaux ouverts (un par viewer connecté, en poste à plusieurs
/// viewers) vit sous verrou — thread de réception/poignée de main et thread
/// d'encodage les manipulent. Le fan‑out chiffre chaque frame pour <b>chaque</b>
/// canal (compteurs d'envoi indépendants).
/// </para>
/// </summary>
public sealed partial class ViewerChannels : IDisposable
{
    /// <summary>Nombre maximal de canaux E2E établis ou en cours simultanément — au‑delà, l'offre est refusée.</summary>
    public const int CanauxMax = 8;

    private readonly HostIdentity _identite;
    private readonly ILogger _logger;
    private readonly object _verrou = new();
    private readonly Dictionary<string, EntreeCanal> _canaux = [];
    private readonly List<HandshakeEnAttente> _enAttente = [];
    /// <summary>Suffixe de la clé de canal d'un viewer qui se présente sans <c>viewerId</c> (compatibilité pre‑1.0.2/duo) ;
    /// sans suffixe, le second anonyme fermerait le canal du premier.</summary>
    private int _compteurAnonymes;
    private bool _disposed;

    /// <summary>Compteur panel « canaux » : canaux établis.</summary>
    public int CompteurEtablis { get { lock (_verrou) return _canaux.Count; } }

    /// <summary>Compteur panel « audio » : canaux établis dont le viewer est
    /// identifié et a demandé le son.</summary>
    public int CompteurSonDemande {
        get { lock (_verrou) return _canaux.Values.Count(e => e.SonDemande && e.ViewerId is not null); }
    }

    /// <summary>Identifiants des viewers connectés ou en cours de poignée de main,
    /// dédoublonnés et triés (ordinal).</summary>
    public IReadOnlyList<string> ControlleursConnectes {
        get {
            lock (_verrou) {
                List<string> ids = [.. _canaux.Keys];
                ids.AddRange(_enAttente.Select(h => h.ViewerId).OfType<string>());
                return [.. ids.Distinct().OrderBy(s => s, StringComparer.Ordinal)];
            }
        }
    }

    public ViewerChannels(HostIdentity identite, ILogger logger)
    {
        ArgumentNullException.ThrowIfNull(identite);
        ArgumentNullException.ThrowIfNull(logger);
        _identite = identite;
        _logger = logger;
    }

    /// <summary>
    /// Traite l'offre d'un viewer : un <see cref="E2EHandshake"/> est créé par mot
    /// de passe applicable et l'ACK d'échange est émis dans la foulée sous le
    /// <b>verrou unique</b> des canaux — les mots de passe candidats sont lus hors
    /// verrou. Les handshakes non confirmés sous une minute expirent à l'offre
    /// suivante : un viewer muet ne tient pas le host prisonnier.
    /// </summary>
    /// <param name="offre">Message enveloppe <c>e2e:offre</c>.</param>
    /// <param name="ackProduits">Les ACK d'échange du viewer (un par mot de passe
    /// applicable) : viewerId réinjecté, à renvoyer au viewer dans l'ordre.</param>
    /// <returns><see langword="false"/> quand l'offre est écartée (charge invalide,
    /// refus du handshake).</returns>
    public bool TraiterOffre(E2EOfferMessage offre, out IReadOnlyList<E2EAckMessage> ackProduits)
    {
        ArgumentNullException.ThrowIfNull(offre);
        ackProduits = [];

        if (!offre.TryUnpack(out HandshakeOfferMessage offresViewer)) {
            _logger.LogWarning("Offre E2E avec charge invalide, ignorée.", []);
            return false;
        }
        IReadOnlyList<string> candidats = _identite.CandidatsMotDePasse();

        lock (_verrou) {
            ObjectDisposedException.ThrowIf(_disposed, this);
            NettoyerHandshakesExpireSansVerrou();
            if (_canaux.Count + _enAttente.Count >= CanauxMax) {
                _logger.LogWarning("Refus d'offre E2E : déjà {N} canaux ouverts ou en cours.", [CanauxMax]);
                return false;
            }

            string viewerId = offre.ViewerId;

            // Un handshake par mot de passe applicable : le canal s'obtient à la
            // confirmation, avec celui des mots de passe que le viewer prouve.
            List<E2EAckMessage> ackCrees = [];
            List<HandshakeEnAttente> crees = [];
            foreach (string motDePasse in candidats) {
                E2EHandshake handshake = E2EHandshake.StartAgent();
                try {
                    HandshakeAckMessage ack = handshake.CreateAckMessage(offresViewer, motDePasse, _identite.MachineId);
                    crees.Add(new HandshakeEnAttente(handshake, viewerId));
                    ackCrees.Add(E2EAckMessage.From(ack) with { ViewerId = viewerId });
                } catch (Exception ex) {
                    handshake.Dispose();
                    foreach (var c in crees) { c.Dispose(); }
                    if (ex is not CryptographicException) { throw; }
                    _logger.LogWarning("Offre E2E de {Viewer} refusée : {Raison}", [viewerId ?? "(anonyme)", ex.Message]);
                    return false;
                }
            }
            _enAttente.AddRange(crees);

            if (ackCrees.Count == 0) {
                _logger.LogWarning("Offre E2E refusée : aucun mot de passe posé sur le host.", []);
                return false;
            }
            ackProduits = ackCrees;
            _logger.LogInformation("Offre E2E de {Viewer} : {N} acquittement(s) émis, en attente de confirmation.", [viewerId ?? "(anonyme)", ackCrees.Count]);
            return true;
        }
    }

    /// <summary>Confirmation du viewer : le premier handshake en attente dont la
    /// preuve est validée complète et le canal s'ouvre ; les autres handshakes du
    /// même viewer sont libérés.</summary>
    /// <returns><see langword="false"/> si la confirmation ne valide aucun handshake
    /// (mauvais mot de passe) — le partage clair n'est pas interrompu.</returns>
    public bool TraiterConfirm(E2EConfirmMessage confirm)
    {
        ArgumentNullException.ThrowIfNull(confirm);
        if (!confirm.TryUnpack(out HandshakeConfirmMessage confirmation)) {
            _logger.LogWarning("Confirmation E2E avec charge invalide, ignorée.", []);
            return false;
        }
        lock (_verrou) {
            ObjectDisposedException.ThrowIf(_disposed, this);
            // Confirmation filtrée au viewer d'origine : repli sur tous les
            // handshakes quand aucun viewerId n'est joint.
            string? viewerId = confirm.ViewerId;
            HandshakeEnAttente[] cibles = [.. _enAttente.Where(h => viewerId is null || h.ViewerId is null || h.ViewerId == viewerId)];
            foreach (HandshakeEnAttente candidat in cibles) {
                try {
                    candidat.Handshake.Complete(confirmation);
                    SecureChannel canal = candidat.Handshake.OpenChannel();
                    byte[] secretTransport = candidat.Handshake.ExportTransportSecret();
                    _enAttente.RemoveAll(h => ReferenceEquals(h, candidat)
                        || (viewerId is not null && h.ViewerId == viewerId));
                    candidat.Dispose();
                    foreach (HandshakeEnAttente doublon in cibles.Where(h => !ReferenceEquals(h, candidat) && h.ViewerId == viewerId && viewerId is not null)) {
                        doublon.Dispose();
                    }
                    // Un même viewer qui se reconnecte peut renégocier sans Remove
                    // préalable : l'ancien canal sous la même clé est fermé ici.
                    // Viewer sans viewerId (compatibilité pre‑1.0.2/duo) : chaque
                    // canal reçoit une clé unique (sinon le second anonyme
                    // fermerait le canal du premier).
                    string cleCanal = viewerId ?? $"{candidat.ViewerId ?? "$anon"}#{++_compteurAnonymes}";
                    if (_canaux.TryGetValue(cleCanal, out EntreeCanal? obsolete)) {
                        obsolete.Dispose();
                    }
                    _canaux[cleCanal] = new EntreeCanal(canal, viewerId, secretTransport);
                    _logger.LogInformation("Canal E2E établi avec {Viewer} ({N} au total).", [cleCanal, _canaux.Count]);
                    return true;
                } catch (E2EAuthenticationException) {
                    // Preuve d'un autre mot de passe : le candidat suivant est essayé.
                } catch (CryptographicException ex) {
                    _logger.LogWarning(ex, "Confirmation E2E rejetée en cours de validation.", []);
                }
            }
            _logger.LogWarning("Confirmation E2E sans handshake correspondant (viewer {Viewer}) : mauvais mot de passe ? Reste {N} en attente.", [viewerId ?? "(anonyme)", _enAttente.Count]);
            return false;
        }
    }

    /// <summary>Retire les canaux et handshakes d'un viewer (déconnexion). Retourne
    /// <see langword="true"/> quand au moins une entrée a été retirée.</summary>
    public bool Retirer(string viewerId)
    {
        if (string.IsNullOrEmpty(viewerId)) { return false; }
        lock (_verrou) {
            ObjectDisposedException.ThrowIf(_disposed, this);
            bool retire = false;
            KeyValuePair<string, EntreeCanal>[] aRetirer = [.. _canaux.Where(kv => kv.Key == viewerId || kv.Value.ViewerId == viewerId)];
            foreach ((string cle, EntreeCanal entree) in aRetirer) {
                _canaux.Remove(cle);
                entree.Dispose();
                retire = true;
            }
            retire |= _enAttente.RemoveAll(h => {
                if (h.ViewerId != viewerId) { return false; }
                h.Dispose();
                return true;
            }) > 0;
            if (retire) {
                _logger.LogInformation("Viewer {Viewer} déconnecté : canal/handshakes libérés ({N} établis restants).", [viewerId, _canaux.Count]);
            }
            return retire;
        }
    }

    /// <summary>Traite un paquet binaire reçu d'un viewer : déchiffrement par un
    /// canal établi et décodage du <see cref="DataMessage"/>.</summary>
    public bool TraiterBinaire(ReadOnlySpan<byte> paquet, out DataMessage message)
        => TraiterBinaire(paquet, out message, out _);

    /// <summary>Traite un paquet binaire et identifie le viewer d'où il vient.</summary>
    /// <param name="paquet">Paquet brut.</param>
    /// <param name="message">Message décodé.</param>
    /// <param name="viewerId">Viewer d'où vient le paquet quand un canal l'a
    /// reconnu.</param>
    public bool TraiterBinaire(ReadOnlySpan<byte> paquet, out DataMessage message, out string? viewerId)
        => TraiterBinaire(paquet, out message, out viewerId, out _, out _);

    /// <summary>Chiffre l'<paramref name="messageClair"/> par le canal de chaque
    /// viewer connecté (appelé par la boucle d'encodage) ; les compteurs restent
    /// propres au canal de chacun. Les paquets produits (un par canal) sont envoyés
    /// par le <paramref name="envoyerPaquet"/> fourni.
    /// </summary>
    /// <returns>Nombre de canaux servis.</returns>
    public int EnvoyerPourTous(byte[] messageClair, Action<string, byte[]> envoyerPaquet)
        => EnvoyerPourTous(messageClair, envoyerPaquet, enClair: null, envoyerClair: null);

    /// <summary>Variante <b>poste</b> : les viewers dont
    /// <paramref name="enClair"/> accepte le viewerId sont servis par
    /// <paramref name="envoyerClair"/> et leur compteur vidéo n'est pas
    /// incrémenté. Les délégués non fournis désactivent totalement la branche claire.
    /// </summary>
    public int EnvoyerPourTous(byte[] messageClair, Action<string, byte[]> envoyerPaquet, Func<string, bool>? enClair, Action<string>? envoyerClair)
    {
        ArgumentNullException.ThrowIfNull(messageClair);
        ArgumentNullException.ThrowIfNull(envoyerPaquet);
        EntreeCanal[] snapshot;
        lock (_verrou) {
            ObjectDisposedException.ThrowIf(_disposed, this);
            snapshot = [.. _canaux.Values];
        }

        int chiffres = 0;
        foreach (EntreeCanal entree in snapshot) {
            try {
                if (envoyerClair is not null && entree.ViewerId is { } id && enClair is not null && enClair(id)) {
                    envoyerClair(id);
                    chiffres++;
                    continue;
                }
                byte[] paquet;
                lock (entree) {
                    paquet = entree.Canal.Encrypt(messageClair);
                    entree.FramesChiffrees++;
                }
                envoyerPaquet(entree.ViewerId!, paquet);
                chiffres++;
            } catch (ObjectDisposedException) {
                // Canal retiré entre le balayage et le chiffrement : le viewer l'était.
            } catch (CryptographicException ex) {
                _logger.LogWarning(ex, "Chiffrement de frame impossible sur un canal, ignoré.", []);
            }
        }
        return chiffres;
    }

    /// <summary>Chiffre le message par le canal principal du viewer nommé et
    /// compte la frame ; <see langword="null"/> si ce viewer n'est plus connecté
    /// ou si le chiffrement échoue.</summary>
    public byte[]? ChiffrerPrincipal(string viewerId, byte[] messageClair)
    {
        ArgumentNullException.ThrowIfNull(messageClair);
        EntreeCanal? cible;
        lock (_verrou) {
            if (_disposed) {
                return null;
            }
            cible = _canaux.Values.FirstOrDefault(e => e.ViewerId == viewerId);
        }
        if (cible is null) {
            return null;
        }
        try {
            lock (cible) {
                byte[] paquet = cible.Canal.Encrypt(messageClair);
                cible.FramesChiffrees++;
                return paquet;
            }
        } catch (ObjectDisposedException) {
            return null;
        } catch (CryptographicException ex) {
            _logger.LogWarning(ex, "Chiffrement de frame impossible sur un canal, ignoré.", []);
            return null;
        }
    }

    /// <summary>Chiffre le message de presse‑papiers sur le canal dédié du viewer
    /// nommé. <see langword="false"/> si ce viewer n'est plus connecté.</summary>
    public bool EnvoyerPressePapiers(string viewerId, byte[] messageClair, Action<byte[]> envoyerPaquet)
    {
        ArgumentNullException.ThrowIfNull(messageClair);
        ArgumentNullException.ThrowIfNull(envoyerPaquet);
        EntreeCanal? cible;
        byte[] paquet;
        lock (_verrou) {
            if (_disposed) {
                return false;
            }
            cible = _canaux.Values.FirstOrDefault(e => e.ViewerId == viewerId);
        }
        if (cible is null) {
            return false;
        }
        lock (cible) {
            paquet = cible.Canal.EncryptPressePapiers(messageClair);
        }
        envoyerPaquet(paquet);
        return true;
    }

    /// <summary>Chiffre le message du tunnel sur le canal de tunnel du viewer
    /// nommé — en datagramme quand <paramref name="datagramme"/> est vrai.
    /// <see langword="false"/> si ce viewer n'est plus connecté.</summary>
    public bool EnvoyerTunnel(string viewerId, byte[] messageClair, bool datagramme, Action<byte[]> envoyerPaquet)
    {
        ArgumentNullException.ThrowIfNull(messageClair);
        ArgumentNullException.ThrowIfNull(envoyerPaquet);
        EntreeCanal? cible;
        byte[] paquet;
        lock (_verrou) {
            if (_disposed) {
                return false;
            }
            cible = _canaux.Values.FirstOrDefault(e => e.ViewerId == viewerId);
        }
        if (cible is null) {
            return false;
        }
        lock (cible) {
            paquet = datagramme ? cible!.Canal.EncryptTunnelDatagramme(messageClair) : cible!.Canal.EncryptTunnel(messageClair);
        }
        envoyerPaquet(paquet);
        return true;
    }

    /// <summary>Chiffre le message de manette sur le canal de manette du viewer
    /// nommé. <see langword="false"/> si ce viewer n'est plus connecté.</summary>
    public bool EnvoyerManette(string viewerId, byte[] messageClair, Action<byte[]> envoyerPaquet)
    {
        ArgumentNullException.ThrowIfNull(messageClair);
        ArgumentNullException.ThrowIfNull(envoyerPaquet);
        EntreeCanal? cible;
        byte[] paquet;
        lock (_verrou) {
            if (_disposed) {
                return false;
            }
            cible = _canaux.Values.FirstOrDefault(e => e.ViewerId == viewerId);
        }
        if (cible is null) {
            return false;
        }
        // Canal disposé entre le balayage et le chiffrement : traité comme un
        // viewer parti.
        try {
            lock (cible) {
                paquet = cible.Canal.EncryptManette(messageClair);
            }
        } catch (ObjectDisposedException) {
            return false;
        }
        envoyerPaquet(paquet);
        return true;
    }

    /// <summary>Secret transport du viewer nommé, <see langword="null"/> s'il
    /// n'est plus connecté.</summary>
    public byte[]? SecretTransport(string viewerId)
    {
        lock (_verrou) {
            return _disposed ? null : _canaux.Values.FirstOrDefault(e => e.ViewerId == viewerId)?.SecretTransport;
        }
    }

    /// <summary>Chiffre le message de mesure sur le canal sonde du viewer nommé.
    /// <see langword="false"/> si ce viewer n'est plus connecté.</summary>
    public bool EnvoyerMesure(string viewerId, byte[] messageClair, Action<byte[]> envoyerPaquet)
    {
        ArgumentNullException.ThrowIfNull(messageClair);
        ArgumentNullException.ThrowIfNull(envoyerPaquet);
        EntreeCanal? cible;
        byte[] paquet;
        lock (_verrou) {
            if (_disposed) {
                return false;
            }
            cible = _canaux.Values.FirstOrDefault(e => e.ViewerId == viewerId);
        }
        if (cible is null) {
            return false;
        }
        try {
            lock (cible) {
                paquet = cible.Canal.EncryptMesure(messageClair);
            }
        } catch (ObjectDisposedException) {
            return false;
        }
        envoyerPaquet(paquet);
        return true;
    }

    /// <summary>Chiffre le message de salon sur le canal salon du viewer nommé.
    /// <see langword="false"/> si ce viewer n'est plus connecté.</summary>
    public bool EnvoyerSalon(string viewerId, byte[] messageClair, Action<byte[]> envoyerPaquet)
    {
        ArgumentNullException.ThrowIfNull(messageClair);
        ArgumentNullException.ThrowIfNull(envoyerPaquet);
        EntreeCanal? cible;
        byte[] paquet;
        lock (_verrou) {
            if (_disposed) {
                return false;
            }
            cible = _canaux.Values.FirstOrDefault(e => e.ViewerId == viewerId);
        }
        if (cible is null) {
            return false;
        }
        try {
            lock (cible) {
                paquet = cible.Canal.EncryptSalon(messageClair);
            }
        } catch (ObjectDisposedException) {
            return false;
        }
        envoyerPaquet(paquet);
        return true;
    }

    /// <summary>Viewers connectés identifiés (<c>viewerId</c> connu). Instantané
    /// matérialisé (dédoublonné).</summary>
    public IReadOnlyList<string> ViewersIdentifies()
    {
        lock (_verrou) {
            return _disposed
                ? []
                : [.. _canaux.Values.Select(e => e.ViewerId).OfType<string>().Distinct()];
        }
    }

    /// <summary>Variante de <see cref="EnvoyerPourTous(byte[], Action{string, byte[]})"/> :
    /// les <b>seuls</b> viewers identifiés ayant demandé le son reçoivent
    /// <paramref name="messageClair"/>, chiffré individuellement par canal.</summary>
    /// <returns>Nombre de canaux chiffrés (demandeurs présents).</returns>
    public int EnvoyerAudioPourDemandeurs(byte[] messageClair, Action<string, byte[]> envoyerPaquet)
    {
        ArgumentNullException.ThrowIfNull(messageClair);
        ArgumentNullException.ThrowIfNull(envoyerPaquet);
        EntreeCanal[] cibles;
        lock (_verrou) {
            if (_disposed) {
                return 0;
            }
            cibles = [.. _canaux.Values.Where(e => e.SonDemande && e.ViewerId is not null)];
        }

        int chiffres = 0;
        foreach (EntreeCanal entree in cibles) {
            try {
                byte[] paquet;
                lock (entree) {
                    paquet = entree.Canal.EncryptAudio(messageClair);
                }
                envoyerPaquet(entree.ViewerId!, paquet);
                chiffres++;
            } catch (ObjectDisposedException) {
                // Canal retiré entre le balayage et le chiffrement : le viewer l'était.
            } catch (CryptographicException ex) {
                _logger.LogWarning(ex, "Chiffrement audio impossible sur un canal, ignoré.", []);
            }
        }
        return chiffres;
    }

    /// <summary>Ferme tous les canaux et handshakes explicitement (session host qui
    /// s'arrête) sans interdire les créations futures — contrairement à
    /// <see cref="Dispose"/>.</summary>
    public void FermerTout()
    {
        lock (_verrou) {
            foreach (EntreeCanal entree in _canaux.Values) { entree.Dispose(); }
            _canaux.Clear();
            foreach (HandshakeEnAttente attente in _enAttente) { attente.Dispose(); }
            _enAttente.Clear();
        }
    }

    /// <inheritdoc/>
    public void Dispose()
    {
        lock (_verrou) {
            if (_disposed) { return; }
            _disposed = true;
            FermerToutSansVerrou();
        }
    }

    /// <summary>Libère les handshakes non aboutis depuis plus d'une minute —
    /// appelé sous verrou à chaque offre.</summary>
    private void NettoyerHandshakesExpireSansVerrou()
    {
        DateTime limite = DateTime.UtcNow - TimeSpan.FromMinutes(1);
        _enAttente.RemoveAll(h => {
            if (h.CreeLe >= limite) { return false; }
            h.Dispose();
            return true;
        });
    }

    private void FermerToutSansVerrou()
    {
        foreach (EntreeCanal entree in _canaux.Values) { entree.Dispose(); }
        _canaux.Clear();
        foreach (HandshakeEnAttente attente in _enAttente) { attente.Dispose(); }
        _enAttente.Clear();
    }

    /// <summary>Entrée d'un canal : le canal E2E et le viewer qu'il
    /// sert — nul quand le viewer ne se présente pas (<c>viewerId</c> absent,
    /// pre‑1.0.2/duo).</summary>
    private sealed class EntreeCanal(SecureChannel canal, string? viewerId, byte[]? secretTransport = null) : IDisposable
    {
        public SecureChannel Canal { get; } = canal;
        public byte[]? SecretTransport { get; } = secretTransport;
        public string? ViewerId { get; } = viewerId;

        /// <summary>Trames vidéo chiffrées pour ce viewer.</summary>
        public long FramesChiffrees { get; set; }

        /// <summary>Le viewer a demandé les flux audio du poste.</summary>
        public bool SonDemande { get; set; }

        public void Dispose() => Canal.Dispose();
    }

    /// <summary>Handshake posé par une offre, pas encore confirmé par le viewer.</summary>
    private sealed class HandshakeEnAttente(E2EHandshake handshake, string? viewerId) : IDisposable
    {
        public E2EHandshake Handshake { get; } = handshake;

        /// <summary>Viewer auquel s'adresse ce handshake — nul quand l'offre
        /// n'était pas taggée par <c>viewerId</c>.</summary>
        public string? ViewerId { get; } = viewerId;
        public DateTime CreeLe { get; } = DateTime.UtcNow;

        public void Dispose() => Handshake.Dispose();
    }
}
