using System.Buffers.Binary;
using System.Diagnostics.CodeAnalysis;

namespace RalneRo.Protocol;

/// <summary>Clic de souris sur le bureau distant (type 0x11, v1.0.78).</summary>
/// <param name="Button">Bouton concerné.</param>
/// <param name="Pressed">Vrai pour un appui, faux pour un relâchement.</param>
public sealed record MouseButtonMessage(
    MouseButtonButton Button,
    bool Pressed) : DataMessage
{
    /// <inheritdoc />
    public override MessageType Type => MessageType.MouseButton;

    /// <inheritdoc />
    public override int ByteLength => 3;

    /// <inheritdoc />
    protected internal override void Write(Span<byte> destination)
    {
        if (destination.Length < 3)
        {
            throw new ArgumentException("Tampon trop petit.", nameof(destination));
        }

        destination[0] = (byte)Type;
        // The reader accepts only button values 0 to 4, so a larger enum value would be written
        // but then refused.
        destination[1] = (byte)Button;
        // Strictly 1 or 0, because the reader rejects any other value.
        destination[2] = Pressed ? (byte)1 : (byte)0;
    }

    internal static bool TryReadCore(ReadOnlySpan<byte> source, [NotNullWhen(true)] out DataMessage? message)
    {
        message = null;
        // Length must be exactly 3, the button byte at most 4 and the pressed byte 0 or 1;
        // anything else fails rather than being clamped.
        if (source.Length != 3 || source[1] > 4 || source[2] > 1)
        {
            return false;
        }

        message = new MouseButtonMessage((MouseButtonButton)source[1], source[2] != 0);
        return true;
    }
}

/// <summary>Mouvement de la souris sur le bureau distant (type 0x10, v1.0.78).</summary>
/// <param name="X">Abscisse absolue en pixels (espace du bureau distant).</param>
/// <param name="Y">Ordonnée absolue en pixels.</param>
public sealed record MouseMoveMessage(int X, int Y) : DataMessage
{
    /// <inheritdoc />
    public override MessageType Type => MessageType.MouseMove;

    /// <inheritdoc />
    public override int ByteLength => 9;

    /// <inheritdoc />
    protected internal override void Write(Span<byte> destination)
    {
        if (destination.Length < 9)
        {
            throw new ArgumentException("Tampon trop petit.", nameof(destination));
        }

        destination[0] = (byte)Type;
        // Little-endian, with X at bytes 1–4 and Y at bytes 5–8; X = 300 becomes 2C 01 00 00.
        BinaryPrimitives.WriteInt32LittleEndian(destination[1..5], X);
        BinaryPrimitives.WriteInt32LittleEndian(destination[5..9], Y);
    }

    internal static bool TryReadCore(ReadOnlySpan<byte> source, [NotNullWhen(true)] out DataMessage? message)
    {
        message = null;
        // Only the length is checked, so any int is accepted, including negatives.
        if (source.Length != 9)
        {
            return false;
        }

        message = new MouseMoveMessage(
            BinaryPrimitives.ReadInt32LittleEndian(source[1..5]),
            BinaryPrimitives.ReadInt32LittleEndian(source[5..9]));
        return true;
    }
}
