using System.Diagnostics.CodeAnalysis;

namespace RalneRo.Protocol;

/// <summary>Demande du son de l'hôte <c>0x18</c> : un octet 1 (activé) ou 0 (coupé).</summary>
public sealed record AudioEnableMessage(bool Actif) : DataMessage
{
    public override MessageType Type => MessageType.AudioEnable;
    public override int ByteLength => 2;

    protected internal override void Write(Span<byte> destination)
    {
        if (destination.Length < ByteLength) throw new ArgumentException("Tampon trop petit.", nameof(destination));
        destination[0] = (byte)Type;
        destination[1] = Actif ? (byte)1 : (byte)0;
    }

    internal static bool TryReadCore(ReadOnlySpan<byte> source, [NotNullWhen(true)] out DataMessage? message)
    {
        message = null;
        if (source.Length != 2 || source[1] > 1) return false;
        message = new AudioEnableMessage(source[1] != 0);
        return true;
    }
}
