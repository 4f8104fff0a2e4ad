using System.Diagnostics.CodeAnalysis;

namespace RalneRo.Protocol;

/// <summary>Visibilité du curseur de l'hôte <c>0x0F</c> : un octet 0 (caché) ou 1 (affiché).</summary>
public sealed record CurseurMessage(bool Visible) : DataMessage
{
    public override MessageType Type => MessageType.Curseur;
    public override int ByteLength => 2;

    protected internal override void Write(Span<byte> destination)
    {
        if (destination.Length < ByteLength) throw new ArgumentException("Tampon trop petit.", nameof(destination));
        destination[0] = (byte)Type;
        destination[1] = Visible ? (byte)1 : (byte)0;
    }

    internal static bool TryReadCore(ReadOnlySpan<byte> source, [NotNullWhen(true)] out DataMessage? message)
    {
        message = null;
        if (source.Length != 2 || source[1] > 1) return false;
        message = new CurseurMessage(source[1] != 0);
        return true;
    }
}
