using System.Diagnostics.CodeAnalysis;

namespace RalneRo.Protocol;

/// <summary>Message de type <see cref="MessageType.Sas"/>, sans charge.</summary>
/// <remarks>
/// Message minimal : un seul octet, celui du type.
/// </remarks>
public sealed record SasMessage : DataMessage
{
    /// <summary>Instance partagée.</summary>
    public static readonly SasMessage Instance = new();

    /// <inheritdoc/>
    public override MessageType Type => MessageType.Sas;

    /// <inheritdoc/>
    public override int ByteLength => 1;

    /// <inheritdoc/>
    /// <exception cref="ArgumentException"><paramref name="destination"/> inférieur à <see cref="ByteLength"/>.</exception>
    protected internal override void Write(Span<byte> destination)
    {
        // This is the same guard as in the other messages. One byte is enough because Sas carries
        // no payload.
        if (destination.Length < 1)
        {
            throw new ArgumentException("Tampon trop petit.", nameof(destination));
        }

        destination[0] = (byte)Type;
    }

    /// <summary>Décode un <see cref="MessageType.Sas"/> seul, sans octet en trop.</summary>
    internal static bool TryReadCore(
        ReadOnlySpan<byte> source, [NotNullWhen(true)] out DataMessage? message)
    {
        message = null;
        // Exactly one byte is required here, while Write accepts a larger buffer. A Sas followed
        // by extra bytes is refused.
        if (source.Length != 1)
        {
            return false;
        }
        // Every decoded Sas is the shared Instance, never a new object.
        message = Instance;
        return true;
    }
}
