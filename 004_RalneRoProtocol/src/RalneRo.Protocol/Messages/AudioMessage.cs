using System.Buffers.Binary;
using System.Diagnostics.CodeAnalysis;

namespace RalneRo.Protocol;

/// <summary>
/// Paquet audio de l'hôte <c>0x04</c>, même disposition que <see cref="MicroMessage"/> :
/// codec, numéro de séquence <c>UInt32</c>, puis le paquet (1..4000 octets).
/// </summary>
/// <param name="Codec">Codec audio du paquet.</param>
/// <param name="Sequence">Numéro de séquence (absolu jusqu'au wrap 32 bits).</param>
/// <param name="Paquet">Paquet audio brut.</param>
public sealed record AudioMessage(AudioCodec Codec, uint Sequence, byte[] Paquet) : DataMessage
{
    /// <summary>Taille d'en-tête du message (type, codec, numéro de séquence) en octets.</summary>
    public const int TailleEnTete = 1 + 1 + UInt32Length;

    public override MessageType Type => MessageType.Audio;
    public override int ByteLength => TailleEnTete + Paquet.Length;

    protected internal override void Write(Span<byte> destination)
    {
        if (destination.Length < ByteLength) throw new ArgumentException("Tampon trop petit.", nameof(destination));
        destination[0] = (byte)Type;
        destination[1] = (byte)Codec;
        BinaryPrimitives.WriteUInt32LittleEndian(destination[2..6], Sequence);
        Paquet.CopyTo(destination[TailleEnTete..]);
    }

    internal static bool TryReadCore(ReadOnlySpan<byte> source, [NotNullWhen(true)] out DataMessage? message)
    {
        message = null;
        if (source.Length is < TailleEnTete + 1 or > TailleEnTete + ProtocolLimits.MaxAudioPayloadBytes) return false;
        if (!Enum.IsDefined((AudioCodec)source[1])) return false;
        message = new AudioMessage((AudioCodec)source[1], BinaryPrimitives.ReadUInt32LittleEndian(source[2..6]),
            source[TailleEnTete..].ToArray());
        return true;
    }
}
