using System.Net;
using System.Net.Sockets;
using RalneRo.Protocol.Transport;

namespace RalneRo.Transport;

/// <summary>
/// Chemin de secours ultime : emballe chaque datagramme dans <see cref="DatagrammesServeur.EncoderDonnees"/> (« relaye à cette
/// adresse ») et l'envoie au serveur, qui le rejoue en UDP depuis son adresse officielle. Indispensable quand ni la
/// connexion directe ni les sondes ne passent (pare-feu strict chez l'hôte) mais que sortir en UDP via le serveur reste
/// autorisé (cas courant à l'école). La prise n'est pas possédée et n'est jamais fermée ici.
/// </summary>
public sealed class CheminRelais : ICheminDatagrammes
{
    private readonly IPrise _prise;

    /// <summary>Adresse du serveur qui assure le relais.</summary>
    public EndPoint Serveur { get; }

    public CheminRelais(IPrise prise, EndPoint serveur)
    {
        _prise = prise;
        Serveur = serveur;
    }

    public void Envoyer(ReadOnlySpan<byte> datagramme)
    {
        // Emballé, le datagramme ne doit pas dépasser 1 400 octets : au-delà, il est abandonné.
        if (datagramme.Length > DatagrammesServeur.ChargeDonneesMax)
            return;
        // The buffer is one byte longer than the payload, for the leading marker, so a 100-byte
        // datagram goes out as 101 bytes. The length check above keeps this stack allocation
        // bounded.
        Span<byte> emballe = stackalloc byte[datagramme.Length + 1];
        emballe[0] = 5;
        datagramme.CopyTo(emballe[1..]);
        // Every wrapped datagram goes to the same server address, whatever the final peer. The
        // server decides where to replay it.
        _prise.Envoyer(emballe, Serveur);
    }

    public override string ToString() => $"relais {Serveur}";
}
