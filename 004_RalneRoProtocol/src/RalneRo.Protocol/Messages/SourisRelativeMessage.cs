using System.Buffers.Binary;
using System.Diagnostics.CodeAnalysis;

namespace RalneRo.Protocol;

/// <summary>Souris relative 0x20. <paramref name="Dx"/>/<paramref name="Dy"/> → 2×Int16 LE (5 octets avec le type).</summary>
public sealed record SourisRelativeMessage(short Dx, short Dy) : DataMessage
{
    /// <summary>Taille 0x20 en octets.</summary>
    public const int Taille = 5;

    /// <inheritdoc />
    public override MessageType Type => MessageType.SourisRelative;

    /// <inheritdoc />
    public override int ByteLength => Taille;

    /// <summary>Découpe <paramref name="dx"/>/<paramref name="dy"/> en messages 0x20 (Int16 saturé, même signe qu'à l'origine). Un seul message si les deux tiennent dans un Int16, aucun si les deux sont nuls.</summary>
    public static IReadOnlyList<SourisRelativeMessage> Decouper(int dx, int dy)
    {
        var messages = new List<SourisRelativeMessage>();
        while (dx != 0 || dy != 0)
        {
            short tx = (short)Math.Clamp(dx, short.MinValue, short.MaxValue);
            short ty = (short)Math.Clamp(dy, short.MinValue, short.MaxValue);
            messages.Add(new SourisRelativeMessage(tx, ty));
            dx -= tx;
            dy -= ty;
        }
        return messages;
    }

    /// <inheritdoc />
    protected internal override void Write(Span<byte> destination)
    {
        if (destination.Length < Taille)
        {
            throw new ArgumentException("Tampon trop petit.", nameof(destination));
        }
        destination[0] = (byte)Type;
        BinaryPrimitives.WriteInt16LittleEndian(destination.Slice(1, 2), Dx);
        BinaryPrimitives.WriteInt16LittleEndian(destination.Slice(3, 2), Dy);
    }

    /// <summary>Construit le message à partir de 5 octets exacts.</summary>
    internal static bool TryReadCore(ReadOnlySpan<byte> source, [NotNullWhen(true)] out DataMessage? message)
    {
        message = null;
        if (source.Length != Taille)
        {
            return false;
        }
        message = new SourisRelativeMessage(BinaryPrimitives.ReadInt16LittleEndian(source.Slice(1, 2)), BinaryPrimitives.ReadInt16LittleEndian(source.Slice(3, 2)));
        return true;
    }
}
