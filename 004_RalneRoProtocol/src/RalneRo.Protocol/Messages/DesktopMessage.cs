using System.Diagnostics.CodeAnalysis;

namespace RalneRo.Protocol;

/// <summary>Bureau actif de l'hôte <c>0x03</c> : un octet de <see cref="DesktopKind"/>.</summary>
public sealed record DesktopMessage(DesktopKind Desktop) : DataMessage
{
    public override MessageType Type => MessageType.Desktop;
    public override int ByteLength => 2;

    protected internal override void Write(Span<byte> destination)
    {
        if (destination.Length < ByteLength) throw new ArgumentException("Tampon trop petit.", nameof(destination));
        destination[0] = (byte)Type;
        destination[1] = (byte)Desktop;
    }

    internal static bool TryReadCore(ReadOnlySpan<byte> source, [NotNullWhen(true)] out DataMessage? message)
    {
        message = null;
        if (source.Length != 2 || !Enum.IsDefined((DesktopKind)source[1])) return false;
        message = new DesktopMessage((DesktopKind)source[1]);
        return true;
    }
}
