/*
 * Sends datagrams to a peer reached without a relay by handing each one to the socket it was
 * given, aimed at a destination fixed at construction.
 */
using System.Net;

namespace RalneRo.Transport;

/// <summary>Chemin vers un hôte joignable directement.</summary>
public sealed class CheminDirect : ICheminDatagrammes
{
    private readonly IPrise prise;

    public CheminDirect(IPrise prise, EndPoint destination)
    {
        this.prise = prise;
        Destination = destination;
    }

    public EndPoint Destination { get; }

    /// <summary>
    /// No framing is added here; the bytes go to the socket exactly as passed in.
    /// </summary>
    public void Envoyer(ReadOnlySpan<byte> datagramme) => prise.Envoyer(datagramme, Destination);

    public override string ToString() => $"direct {Destination}";
}
