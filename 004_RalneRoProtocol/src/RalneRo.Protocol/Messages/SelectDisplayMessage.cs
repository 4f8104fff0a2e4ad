using System.Buffers.Binary;
using System.Diagnostics.CodeAnalysis;

namespace RalneRo.Protocol;

/// <summary>Choix de l'affichage à capturer.</summary>
/// <remarks>
/// Index de l'affichage, accepté de 0 à 31 à la lecture.
/// </remarks>
public sealed record SelectDisplayMessage(int Index) : DataMessage
{
    /// <inheritdoc/>
    public override MessageType Type => MessageType.SelectDisplay;

    /// <inheritdoc/>
    public override int ByteLength => 5;

    /// <inheritdoc/>
    /// <exception cref="ArgumentException"><paramref name="destination"/> inférieur à <see cref="ByteLength"/>.</exception>
    protected internal override void Write(Span<byte> destination)
    {
        if (destination.Length < 5)
        {
            throw new ArgumentException("Tampon trop petit.", nameof(destination));
        }

        destination[0] = (byte)Type;
        // The 0..31 range is checked only when reading. An index written outside it produces a
        // message that TryReadCore refuses.
        BinaryPrimitives.WriteInt32LittleEndian(destination[1..5], Index);
    }

    /// <summary>
    /// Décode un <see cref="MessageType.SelectDisplay"/> ; un index hors de 0..31 vaut <c>false</c>.
    /// </summary>
    internal static bool TryReadCore(
        ReadOnlySpan<byte> source, [NotNullWhen(true)] out DataMessage? message)
    {
        message = null;
        // Exactly 5 bytes are required: the type plus an int32. Trailing bytes are refused.
        if (source.Length != 5)
        {
            return false;
        }
        int index = BinaryPrimitives.ReadInt32LittleEndian(source[1..5]);
        // A negative value is caught too. For example, bytes FF FF FF FF read as -1.
        if (index is < 0 or > 31)
        {
            return false;
        }
        message = new SelectDisplayMessage(index);
        return true;
    }
}
