using System.Net;
using System.Net.Sockets;

namespace RalneRo.Protocol.Relais;

/// <summary>
/// Prise UDP réelle, cachée derrière <see cref="IPriseSonde"/> pour les tests.
/// Une prise par mesure : envois des échos, écoute des réponses jusqu'à l'annulation,
/// arrêt par la libération.
/// </summary>
public sealed class PriseSondeUdp : IPriseSonde
{
    private readonly Socket _socket;

    public PriseSondeUdp(AddressFamily famille)
    {
        _socket = new Socket(famille, SocketType.Dgram, ProtocolType.Udp);
        _socket.Bind(new IPEndPoint(
            famille is AddressFamily.InterNetworkV6 ? IPAddress.IPv6Any : IPAddress.Any, 0));
    }

    public void Envoyer(ReadOnlySpan<byte> datagramme, IPEndPoint destination)
    {
        try
        {
            _socket.SendTo(datagramme, SocketFlags.None, destination);
        }
        catch (SocketException)
        {
            // Rien : set-and-forget.
        }
    }

    public async ValueTask<(int Octets, IPEndPoint Expediteur)> RecevoirAsync(
        Memory<byte> tampon, CancellationToken annulation)
    {
        EndPoint support = _socket.AddressFamily == AddressFamily.InterNetworkV6
            ? new IPEndPoint(IPAddress.IPv6Any, 0)
            : new IPEndPoint(IPAddress.Any, 0);
        var resultat = await _socket.ReceiveFromAsync(tampon, SocketFlags.None, support, annulation)
            .ConfigureAwait(false);
        return (resultat.ReceivedBytes, (IPEndPoint)resultat.RemoteEndPoint);
    }

    public void Dispose() => _socket.Dispose();
}
