/*
 * Declares the probe method options (none, UDP, HTTPS) and two interfaces. One is a disposable
 * datagram socket with synchronous send and async receive. The other is an HTTP GET reporting only
 * success.
 */
using System.Net.Http.Json;
using System.Net.Sockets;

namespace RalneRo.Protocol.Relais;

public enum MethodeSonde { Aucune, Udp, Https }

public interface IPriseSonde : IDisposable
{
    void Envoyer(ReadOnlySpan<byte> datagramme, System.Net.IPEndPoint destination);
    ValueTask<(int Octets, System.Net.IPEndPoint Expediteur)> RecevoirAsync(Memory<byte> tampon, CancellationToken annulation);
}

public interface IClientSondeHttp
{
    Task<bool> GetAsync(Uri adresse, CancellationToken annulation);
}
