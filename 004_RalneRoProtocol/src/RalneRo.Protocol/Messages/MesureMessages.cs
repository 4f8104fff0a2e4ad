using System;
using System.Buffers.Binary;
using System.Diagnostics.CodeAnalysis;

namespace RalneRo.Protocol;

/// <summary>Demande de mesure : le pair repond a l'identique.</summary>
public abstract record MesureMessage(uint Numero, long HorodatageMicros) : DataMessage
{
    /// <summary>
    /// One type byte, then a 4-byte number and an 8-byte timestamp, both little-endian: 1 + 4 + 8 =
    /// 13.
    /// </summary>
    public const int Taille = 13;

    public override int ByteLength => Taille;

    protected internal override void Write(Span<byte> destination)
    {
        if (destination.Length < Taille) throw new ArgumentException("Tampon trop petit.", nameof(destination));
        destination[0] = (byte)Type;
        BinaryPrimitives.WriteUInt32LittleEndian(destination.Slice(1, 4), Numero);
        BinaryPrimitives.WriteInt64LittleEndian(destination.Slice(5, 8), HorodatageMicros);
    }

    private protected static bool TryLireCorps(ReadOnlySpan<byte> source, out uint numero, out long horodatage)
    {
        // Outputs are zeroed first so that a failed read still assigns them.
        numero = 0;
        horodatage = 0;
        // Only the exact length is accepted, so a short or padded body fails. Byte 0 is not
        // checked here.
        if (source.Length != Taille) return false;
        numero = BinaryPrimitives.ReadUInt32LittleEndian(source.Slice(1, 4));
        horodatage = BinaryPrimitives.ReadInt64LittleEndian(source.Slice(5, 8));
        return true;
    }
}

public sealed record PingMessage(uint Numero, long HorodatageMicros) : MesureMessage(Numero, HorodatageMicros)
{
    public override MessageType Type => MessageType.Ping;

    /// <summary>
    /// Number and timestamp are carried over unchanged, so the pong pairs with its ping.
    /// </summary>
    public PongMessage Reponse() => new(Numero, HorodatageMicros);

    internal static bool TryReadCore(ReadOnlySpan<byte> source, [NotNullWhen(true)] out DataMessage? message)
    {
        message = TryLireCorps(source, out var numero, out var horodatage) ? new PingMessage(numero, horodatage) : null;
        return message is not null;
    }
}

public sealed record PongMessage(uint Numero, long HorodatageMicros) : MesureMessage(Numero, HorodatageMicros)
{
    public override MessageType Type => MessageType.Pong;

    internal static bool TryReadCore(ReadOnlySpan<byte> source, [NotNullWhen(true)] out DataMessage? message)
    {
        message = TryLireCorps(source, out var numero, out var horodatage) ? new PongMessage(numero, horodatage) : null;
        return message is not null;
    }
}
