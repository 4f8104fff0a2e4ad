using System.Diagnostics.CodeAnalysis;

namespace RalneRo.Protocol;

/// <summary>Forme du curseur distant <c>0x2F</c> : un octet de <see cref="FormeCurseur"/>.</summary>
public sealed record FormeCurseurMessage(FormeCurseur Forme) : DataMessage
{
    public override MessageType Type => MessageType.FormeCurseur;
    public override int ByteLength => 2;

    protected internal override void Write(Span<byte> destination)
    {
        if (destination.Length < ByteLength) throw new ArgumentException("Tampon trop petit.", nameof(destination));
        destination[0] = (byte)Type;
        destination[1] = (byte)Forme;
    }

    internal static bool TryReadCore(ReadOnlySpan<byte> source, [NotNullWhen(true)] out DataMessage? message)
    {
        message = null;
        if (source.Length != 2 || !Enum.IsDefined((FormeCurseur)source[1])) return false;
        message = new FormeCurseurMessage((FormeCurseur)source[1]);
        return true;
    }
}
