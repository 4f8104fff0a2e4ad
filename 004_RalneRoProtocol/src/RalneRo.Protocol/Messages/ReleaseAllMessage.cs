using System.Buffers.Binary;
using System.Diagnostics.CodeAnalysis;

namespace RalneRo.Protocol;

/// <summary>
/// Demande au contrôlé de relâcher les boutons, touches et axes encore pressés.
/// Émis au déclenchement de <c>Secure Attention Sequence</c> (Ctrl+Alt+Suppr), qui est
/// siphonnée avant l'application et laisse sans cela les autres touches coincées.
/// </summary>
public sealed record ReleaseAllMessage : DataMessage
{
    /// <summary>Instance partagée : message sans champ, donc sans état à distinguer.</summary>
    public static readonly ReleaseAllMessage Instance = new();

    public override MessageType Type => MessageType.ReleaseAll;

    public override int ByteLength => 1;

    protected internal override void Write(Span<byte> destination)
    {
        if (destination.Length < ByteLength) throw new ArgumentException("Tampon trop petit.", nameof(destination));
        destination[0] = (byte)Type;
    }

    internal static bool TryReadCore(ReadOnlySpan<byte> source, [NotNullWhen(true)] out DataMessage? message)
    {
        message = null;
        // This message has no payload, so any byte after the type byte makes the frame invalid.
        if (source.Length != 1) return false;
        // Every successful read returns the shared Instance, so no allocation is made per frame.
        message = Instance;
        return true;
    }
}
