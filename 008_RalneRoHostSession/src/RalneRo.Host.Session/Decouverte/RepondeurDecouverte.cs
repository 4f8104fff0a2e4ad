/*
 * Answers local-network discovery searches received over UDP. Definir starts a background loop
 * under the lock, or stops it. BoucleAsync opens the socket through OuvrirPrise and retries every
 * DelaiReessai while binding fails. It then hands the socket to EcouterAsync, which validates each
 * datagram, checks its source against the cached local networks, applies the per-second cap and
 * replies with the identity supplied by the callback. The cancellation source, current socket and
 * PortLie are read and written under _verrou. The rate counter and network cache are used from the
 * loop without locking.
 */
using System.Net;
using System.Net.Sockets;
using RalneRo.Protocol.Decouverte;
using Microsoft.Extensions.Logging;

namespace RalneRo.Host.Session.Decouverte;

// Répond aux recherches de découverte diffusées en UDP sur le réseau local. L'écoute
// s'active ou se désactive à la demande ; si le port est déjà pris, elle est retentée
// périodiquement.
public sealed class RepondeurDecouverte : IDisposable
{
    // Plafond global du débit de réponse : la source est falsifiable en UDP, le rebond doit
    // rester sans coût.
    public const int ReponsesParSeconde = 20;

    // Délai d'un nouvel essai si le port UDP fixe est déjà pris.
    public static readonly TimeSpan DelaiReessai = TimeSpan.FromSeconds(30);

    /// <summary>
    /// ReseauxLocaux rereads the interface list once this much time has passed since its last read.
    /// </summary>
    private static readonly TimeSpan DureeCacheReseaux = TimeSpan.FromSeconds(30);

    private readonly Func<ReponseDecouverte> _identite;
    private readonly ILogger _logger;
    private readonly IPEndPoint _ecoute;
    private readonly Lock _verrou = new();

    private CancellationTokenSource? _arret;
    private Socket? _prise;
    private bool _actif;
    private bool _echecJournalise;
    private bool _disposed;

    // Compteur de fenêtre à la seconde, sans minuterie.
    private long _fenetreSeconde;
    private int _reponsesDansFenetre;
    private int _reponsesEnvoyees;

    // Cache des réseaux locaux.
    private (IPAddress Adresse, int PrefixeBits)[] _reseaux = [];
    private DateTime _reseauxLusUtc = DateTime.MinValue;

    /// <summary>
    /// A null identity or logger throws. Without an endpoint, the responder listens on every IPv4
    /// address at DecouverteLocale.Port.
    /// </summary>
    public RepondeurDecouverte(Func<ReponseDecouverte> identite, ILogger logger,
        IPEndPoint? ecoute = null)
    {
        _identite = identite ?? throw new ArgumentNullException(nameof(identite));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        _ecoute = ecoute ?? new IPEndPoint(IPAddress.Any, DecouverteLocale.Port);
    }

    // Port effectivement lié (0 tant que rien n'écoute).
    public int PortLie { get; private set; }

    public int ReponsesEnvoyees => Volatile.Read(ref _reponsesEnvoyees);

    // Active ou désactive l'écoute. Appel idempotent.
    public void Definir(bool actif)
    {
        lock (_verrou)
        {
            if (_disposed || actif == _actif) return;
            _actif = actif;
            if (actif)
            {
                // Each activation gets its own token. ArreterSousVerrou cancels that token, which
                // ends this loop's waits and receives.
                _arret = new CancellationTokenSource();
                var ct = _arret.Token;
                // The task is started with CancellationToken.None so it always runs; the loop
                // itself checks the token.
                _ = Task.Run(() => BoucleAsync(ct), CancellationToken.None);
                _logger.LogInformation(
                    "Découverte sur le réseau local : activée (UDP {Port}).", _ecoute.Port);
            }
            else
            {
                // Disposing the socket also unblocks a pending ReceiveFromAsync, which then
                // returns through the cancellation or ObjectDisposedException handlers.
                ArreterSousVerrou();
                _logger.LogInformation(
                    "Découverte sur le réseau local : désactivée, port fermé.");
            }
        }
    }

    public void Dispose()
    {
        lock (_verrou)
        {
            if (_disposed) return;
            // Once set, Definir returns early, so no loop can be restarted after disposal.
            _disposed = true;
            _actif = false;
            ArreterSousVerrou();
        }
    }

    private void ArreterSousVerrou()
    {
        // Cancel runs before Dispose so the running loop observes cancellation; PortLie goes back
        // to 0 with the socket.
        _arret?.Cancel();
        _arret?.Dispose();
        _arret = null;
        _prise?.Dispose();
        _prise = null;
        PortLie = 0;
    }

    private async Task BoucleAsync(CancellationToken ct)
    {
        // EcouterAsync returns on cancellation or on an unexpected receive error. In the second
        // case the loop immediately tries to bind again.
        while (!ct.IsCancellationRequested)
        {
            var prise = OuvrirPrise(ct);
            if (prise is null)
            {
                // Port pris ou pile réseau indisponible : nouvel essai après le délai.
                try { await Task.Delay(DelaiReessai, ct).ConfigureAwait(false); }
                catch (OperationCanceledException) { break; }
                continue;
            }
            await EcouterAsync(prise, ct).ConfigureAwait(false);
        }
    }

    private Socket? OuvrirPrise(CancellationToken ct)
    {
        var prise = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
        try
        {
            if (OperatingSystem.IsWindows())
            {
                // SIO_UDP_CONNRESET désactivé : un ICMP « port injoignable » reçu après un envoi
                // ne doit pas interrompre l'écoute.
                const int sioUdpConnReset = unchecked((int)0x9800000C);
                prise.IOControl(sioUdpConnReset, new byte[4], null);
            }
            prise.Bind(_ecoute);
            // If Definir(false) ran between Bind and here, ArreterSousVerrou could not see this
            // socket, so it is disposed here to release the port.
            lock (_verrou)
            {
                if (ct.IsCancellationRequested) { prise.Dispose(); return null; }
                _prise = prise;
                PortLie = ((IPEndPoint)prise.LocalEndPoint!).Port;
            }
            // _echecJournalise limits logging to one warning per run of failures and one message
            // when binding succeeds again.
            if (_echecJournalise)
            {
                _logger.LogInformation(
                    "Découverte sur le réseau local : port UDP {Port} enfin lié.", PortLie);
                _echecJournalise = false;
            }
            return prise;
        }
        catch (SocketException ex)
        {
            prise.Dispose();
            if (!_echecJournalise)
            {
                _logger.LogWarning(
                    "Découverte sur le réseau local : port UDP {Port} indisponible ({Erreur}) ; "
                    + "nouvel essai toutes les {Delai} s.",
                    _ecoute.Port, ex.SocketErrorCode, (int)DelaiReessai.TotalSeconds);
                _echecJournalise = true;
            }
            return null;
        }
    }

    private async Task EcouterAsync(Socket prise, CancellationToken ct)
    {
        var tampon = new byte[512]; // Tout datagramme plus long est ignoré.
        // Required by ReceiveFromAsync to set the address family; the actual sender comes from
        // recu.RemoteEndPoint.
        var emetteur = new IPEndPoint(IPAddress.Any, 0);

        while (!ct.IsCancellationRequested)
        {
            SocketReceiveFromResult recu;
            try
            {
                recu = await prise.ReceiveFromAsync(
                        tampon, SocketFlags.None, emetteur, ct).ConfigureAwait(false);
            }
            catch (OperationCanceledException) { return; }
            catch (ObjectDisposedException) { return; }
            catch (SocketException ex) when (ex.SocketErrorCode is
                SocketError.MessageSize or SocketError.ConnectionReset)
            {
                // Datagramme hors gabarit ou ICMP sur envoi précédent : rien à renvoyer.
                continue;
            }
            catch (SocketException ex)
            {
                // Erreur de réception inattendue : la prise est fermée et la boucle la rouvre,
                // sans quoi la machine resterait introuvable.
                _logger.LogWarning(
                    "Découverte sur le réseau local : réception interrompue ({Erreur}), " +
                    "prise rouverte.", ex.SocketErrorCode);
                // _prise is cleared only if it still refers to this socket, so a socket opened in
                // the meantime is not lost.
                lock (_verrou) { if (ReferenceEquals(_prise, prise)) _prise = null; }
                prise.Dispose();
                return;
            }

            // The conditions short-circuit in this order, so a malformed search or a sender
            // outside the local networks never consumes a reply token.
            if (recu.RemoteEndPoint is not IPEndPoint source
                || !DecouverteLocale.LireRecherche(tampon.AsSpan(0, recu.ReceivedBytes),
                    out var jeton)
                || !DecouverteLocale.SourceAdmise(source.Address, ReseauxLocaux())
                || !JetonDisponible()) continue;

            try
            {
                // The identity callback is called for every reply, so each answer reflects the
                // current state.
                var reponse = DecouverteLocale.EcrireReponse(jeton, _identite());
                await prise.SendToAsync(reponse, SocketFlags.None, source, ct).ConfigureAwait(false);
                Interlocked.Increment(ref _reponsesEnvoyees);
            }
            catch (Exception ex) when (ex is SocketException or ArgumentException)
            {
                // Échec d'une réponse isolé : l'écoute continue.
            }
            catch (Exception ex) when (ex is OperationCanceledException or ObjectDisposedException)
            {
                return;
            }
        }
    }

    /// <summary>
    /// For example, with 25 searches in the same second, calls 1 to 20 return true and calls 21 to
    /// 25 return false; the next second starts again at zero.
    /// </summary>
    private bool JetonDisponible()
    {
        // Windows are aligned on whole seconds of the tick counter, so a burst that straddles a
        // boundary can get up to twice the cap in less than a second.
        var seconde = Environment.TickCount64 / 1000;
        if (seconde != _fenetreSeconde)
        {
            _fenetreSeconde = seconde;
            _reponsesDansFenetre = 0;
        }
        return ++_reponsesDansFenetre <= ReponsesParSeconde;
    }

    private (IPAddress Adresse, int PrefixeBits)[] ReseauxLocaux()
    {
        // The timestamp starts at DateTime.MinValue, which forces a read on the first call. It is
        // updated before reading, so a failed read is not retried for another 30 s either.
        if (DateTime.UtcNow - _reseauxLusUtc < DureeCacheReseaux) return _reseaux;
        _reseauxLusUtc = DateTime.UtcNow;
        try
        {
            // Only interfaces that are up are kept; each unicast address is paired with its prefix
            // length for DecouverteLocale.SourceAdmise.
            _reseaux = System.Net.NetworkInformation.NetworkInterface.GetAllNetworkInterfaces()
                .Where(i => i.OperationalStatus == System.Net.NetworkInformation.OperationalStatus.Up)
                .SelectMany(i => i.GetIPProperties().UnicastAddresses)
                .Select(u => (u.Address, u.PrefixLength))
                .ToArray();
        }
        catch (Exception ex) when (ex is System.Net.NetworkInformation.NetworkInformationException
            or PlatformNotSupportedException)
        {
            // Cache précédent conservé (possiblement vide).
        }
        return _reseaux;
    }
}
