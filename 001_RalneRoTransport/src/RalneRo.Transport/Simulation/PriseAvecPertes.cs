namespace RalneRo.Transport.Simulation;

using System.Net;

/// <summary>Prise enveloppante qui abandonne l'émission sortante avec un taux fixé.</summary>
/// <param name="interne">Prise sous-jacente.</param>
/// <param name="taux">Taux d'abandon en sortie, entre 0 et 1.</param>
/// <param name="graine">Graine du générateur.</param>
public sealed class PriseAvecPertes(IPrise interne, double taux, int graine = 4242)
    : IPrise, IDisposable
{
    /// <summary>
    /// With a fixed seed, the same sequence of sends drops the same datagrams.
    /// </summary>
    private readonly Random _aleatoire = new(graine);
    private readonly object _verrou = new();

    /// <summary>Taux d'abandon en sortie, entre 0 et 1.</summary>
    public double Taux { get; } = Math.Clamp(taux, 0d, 1d);

    /// <inheritdoc />
    public EndPoint PointLocal => interne.PointLocal;

    /// <inheritdoc />
    public void Envoyer(ReadOnlySpan<byte> datagramme, EndPoint destination)
    {
        bool perdu;
        // System.Random is not thread-safe, so draws are serialized across concurrent senders.
        lock (_verrou)
        {
            // A rate of 0 never drops and a rate of 1 always drops, since NextDouble is below 1.
            perdu = _aleatoire.NextDouble() < Taux;
        }

        if (!perdu)
        {
            interne.Envoyer(datagramme, destination);
        }
    }

    /// <inheritdoc />
    public ValueTask<DatagrammeRecu> RecevoirAsync(Memory<byte> tampon, CancellationToken annulation)
    {
        // Only outgoing traffic is dropped; reception passes through unchanged.
        return interne.RecevoirAsync(tampon, annulation);
    }

    /// <inheritdoc />
    public void Dispose()
    {
        interne.Dispose();
    }
}
