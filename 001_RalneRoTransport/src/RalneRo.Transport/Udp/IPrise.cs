using System.Net;

namespace RalneRo.Transport;

/// <summary>
/// Prise datagramme agnostique de la cible, sur laquelle un cœur de session envoie et reçoit.
/// </summary>
public interface IPrise : IDisposable
{
    EndPoint PointLocal { get; }

    /// <summary>
    /// The destination is passed on each call, so one socket can serve several paths, each with its
    /// own target. The span cannot outlive the call, so the data must be sent or copied before
    /// returning.
    /// </summary>
    void Envoyer(ReadOnlySpan<byte> datagramme, EndPoint destination);

    /// <summary>
    /// Reçoit le prochain datagramme, annulé avec <paramref name="annulation"/>.
    /// </summary>
    ValueTask<DatagrammeRecu> RecevoirAsync(Memory<byte> tampon, CancellationToken annulation);

    /// <summary>Variante synchrone de <see cref="RecevoirAsync"/>.</summary>
    DatagrammeRecu Recevoir(Memory<byte> tampon, CancellationToken annulation) =>
        RecevoirAsync(tampon, annulation).AsTask().GetAwaiter().GetResult();
}

/// <summary>Datagramme reçu : sa longueur dans le tampon et son origine.</summary>
public readonly record struct DatagrammeRecu(int Longueur, EndPoint Origine);
