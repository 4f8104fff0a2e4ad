using System.Net;
using System.Net.Sockets;

namespace RalneRo.Transport;

/// <summary>
/// Socket UDP minimale utilisée par le transport.
/// </summary>
public sealed class PriseUdp : IPrise, IDisposable
{
    /// <summary>Code réseau Windows qui empêche un ICMP « port unreachable » de faire échouer les réceptions UDP.</summary>
    private const int SioUdpConnReset = unchecked((int)0x9800000C);

    private readonly Socket _socket;
    private readonly EndPoint _modeleOrigine;

    // Le transport peut envoyer depuis plusieurs threads sur ce même socket : on compte les erreurs atomiquement.
    private long _erreursEnvoi;

    // Dernier point d'arrivée observé par cette prise, mis en cache avec sa forme normalisée.
    private SocketAddress? _adresseRecue;
    private SocketAddress? _adresseConnue;
    private EndPoint? _pointConnu;

    /// <summary>
    /// Port 0 lets the system choose the port. Read it back through Port after construction.
    /// </summary>
    public PriseUdp(int port = 0, bool doublePile = true) : this(doublePile && Socket.OSSupportsIPv6
        ? new IPEndPoint(IPAddress.IPv6Any, port)
        : new IPEndPoint(IPAddress.Any, port)) { }

    public PriseUdp(IPEndPoint local)
    {
        ArgumentNullException.ThrowIfNull(local);

        _socket = new Socket(
            local.AddressFamily,
            SocketType.Dgram,
            ProtocolType.Udp);

        try
        {
            // Dual mode is only enabled on the IPv6 wildcard address. IPv4 peers then arrive as
            // mapped addresses, which is why received points go through Normaliser.
            if (local.AddressFamily == AddressFamily.InterNetworkV6 && local.Address.Equals(IPAddress.IPv6Any))
                _socket.DualMode = true;
            // Both options are applied before Bind. Either one may fail without preventing
            // startup.
            DesactiverResetConnexion();
            EssayerTailleTampons();
            _socket.Bind(local);
        }
        catch
        {
            // The constructor is failing, so no caller will ever own this socket. It has to be
            // released here.
            _socket.Dispose();
            throw;
        }

        // ReceiveFromAsync expects a template of the same family as the socket.
        _modeleOrigine = local.AddressFamily == AddressFamily.InterNetworkV6
            ? new IPEndPoint(IPAddress.IPv6Any, 0)
            : new IPEndPoint(IPAddress.Any, 0);
    }

    public EndPoint PointLocal => _socket.LocalEndPoint!;

    /// <summary>
    /// With port 0, this returns the port the system actually assigned.
    /// </summary>
    public int Port => ((IPEndPoint)_socket.LocalEndPoint!).Port;

    public long ErreursEnvoi => Interlocked.Read(ref _erreursEnvoi);

    public void Envoyer(ReadOnlySpan<byte> datagramme, EndPoint destination)
    {
        try
        {
            _socket.SendTo(datagramme, SocketFlags.None, destination);
        }
        catch (SocketException)
        {
            // Une impossibilité d'émettre (interface masquée, destination inaccessible transitoirement) redevient
            // une perte, traitée comme les autres. Jamais d'exception qui tuerait le transport.
            Interlocked.Increment(ref _erreursEnvoi);
        }
    }

    /// <summary>
    /// Les points d'arrivée sont toujours remplis car le socket est lié dès sa construction.
    /// </summary>
    public async ValueTask<DatagrammeRecu> RecevoirAsync(Memory<byte> tampon, CancellationToken annulation)
    {
        SocketReceiveFromResult resultat = await _socket.ReceiveFromAsync(
            tampon, SocketFlags.None, _modeleOrigine, annulation).ConfigureAwait(false);

        // The serialized form is compared so that Normaliser is not called on every datagram.
        SocketAddress adresse = resultat.RemoteEndPoint.Serialize();

        // Accélère la comparaison mais ne modifie pas le contenu du datagramme.
        if (_adresseConnue is not null && _adresseConnue.Equals(adresse))
            return new DatagrammeRecu(resultat.ReceivedBytes, _pointConnu!);

        // An unknown address is first only remembered here, without becoming the cached point. It
        // is promoted on its next pass, so a single stray sender does not evict the cached peer.
        if (_adresseRecue is null || !_adresseRecue.Equals(adresse))
        {
            _adresseRecue = adresse;
            return new DatagrammeRecu(resultat.ReceivedBytes, Normaliser(resultat.RemoteEndPoint));
        }

        EndPoint point = Normaliser(resultat.RemoteEndPoint);
        if (_adresseConnue is null || !_adresseConnue.Equals(adresse))
        {
            _adresseConnue = adresse;
            _pointConnu = point;
        }

        return new DatagrammeRecu(resultat.ReceivedBytes, point);
    }

    /// <summary>Ramène une adresse IPv4 projetée en IPv6 (`::ffff:127.0.0.1`) à sa forme IPv4 (`127.0.0.1`), pour
    /// qu'un même pair garde la même clé logique.</summary>
    public static EndPoint Normaliser(EndPoint point) =>
        point is IPEndPoint { Address.IsIPv4MappedToIPv6: true } adressePile
            ? new IPEndPoint(adressePile.Address.MapToIPv4(), adressePile.Port)
            : point;

    private void DesactiverResetConnexion()
    {
        // This control code only exists on Windows. Other systems skip it.
        if (OperatingSystem.IsWindows())
        {
            try
            {
                _socket.IOControl(SioUdpConnReset, new byte[4], null);
            }
            catch (Exception)
            {
                // Option facultative : on continue sans elle.
            }
        }
    }

    private void EssayerTailleTampons()
    {
        try
        {
            // The larger receive buffer lets bursts wait while the receive loop is busy.
            _socket.ReceiveBufferSize = 4 * 1024 * 1024;
            _socket.SendBufferSize = 1024 * 1024;
        }
        catch (SocketException)
        {
            // Le système peut plafonner : ne pas traiter un conseil noyau comme une erreur de démarrage.
        }
    }

    public void Dispose() => _socket.Dispose();
}
