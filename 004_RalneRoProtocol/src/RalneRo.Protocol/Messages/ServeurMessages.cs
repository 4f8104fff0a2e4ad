using System;
using System.Buffers.Binary;
using System.Diagnostics.CodeAnalysis;

namespace RalneRo.Protocol;

public sealed record BasculeRouteMessage(uint Connexion) : DataMessage
{
    /// <summary>
    /// One type byte followed by a 4-byte little-endian connection number: 1 + 4 = 5.
    /// </summary>
    public const int Taille = 5;

    public override MessageType Type => MessageType.BasculeRoute;
    public override int ByteLength => Taille;

    protected internal override void Write(Span<byte> destination)
    {
        if (destination.Length < Taille) throw new ArgumentException("Tampon trop petit.", nameof(destination));
        destination[0] = (byte)Type;
        BinaryPrimitives.WriteUInt32LittleEndian(destination.Slice(1, 4), Connexion);
    }

    internal static bool TryReadCore(ReadOnlySpan<byte> source, [NotNullWhen(true)] out DataMessage? message)
    {
        // Any other length fails, and byte 0 is not checked here.
        message = source.Length == Taille
            ? new BasculeRouteMessage(BinaryPrimitives.ReadUInt32LittleEndian(source.Slice(1, 4)))
            : null;
        return message is not null;
    }
}
