using System.Net;
using System.Net.Sockets;

namespace RalneRo.Transport;

/// <summary>
/// Plan de secours : les mêmes datagrammes envoyés en clair à toutes les adresses d'un lot de sondes, sans chercher
/// de réponse (le serveur prendra simplement l'adresse depuis laquelle les datagrammes arrivent). La prise n'est pas
/// possédée et n'est jamais fermée ici.
/// </summary>
public sealed class CheminSondes : ICheminDatagrammes
{
    private readonly IPrise _prise;

    /// <summary>Adresses sondées (celles qu'a renvoyées le serveur, dans son ordre de préférence).</summary>
    public IReadOnlyList<EndPoint> Candidats { get; }

    public CheminSondes(IPrise prise, IReadOnlyList<EndPoint> candidats)
    {
        _prise = prise;
        Candidats = candidats;
    }

    /// <summary>
    /// Each datagram is sent once per candidate, so the send cost grows with the size of the list.
    /// An empty list sends nothing, and no error is raised.
    /// </summary>
    public void Envoyer(ReadOnlySpan<byte> datagramme)
    {
        // La pile IPv4/IPv6 ignore l'adresse qui ne convient pas : on peut envoyer à tout le lot.
        foreach (EndPoint candidat in Candidats)
            _prise.Envoyer(datagramme, candidat);
    }

    public override string ToString() => $"sondes ({Candidats.Count})";
}
