using System.Buffers.Binary;
using System.Diagnostics.CodeAnalysis;

namespace RalneRo.Protocol;

/// <summary>Paquet audio micro de l'hôte (type 0x1A, v1.0.78).</summary>
/// <param name="Codec">Codec audio du paquet.</param>
/// <param name="Sequence">Numéro de séquence (absolu jusqu'au wrap 32 bits).</param>
/// <param name="Paquet">Paquet audio brut (1..4000 octets).</param>
public sealed record MicroMessage(
    AudioCodec Codec,
    uint Sequence,
    byte[] Paquet) : DataMessage
{
    /// <summary>Taille d'en-tête du message (type, codec, numéro de séquence) en octets.</summary>
    public const int TailleEnTete = 6;

    /// <summary>Construit un message validé : paquet dans les bornes 1..4000.</summary>
    public static MicroMessage Create(AudioCodec codec, uint sequence, byte[] paquet)
    {
        ArgumentNullException.ThrowIfNull(paquet);
        if (!Enum.IsDefined(codec))
        {
            throw new ArgumentException($"Codec audio inconnu : 0x{(byte)codec:X2}.", nameof(codec));
        }

        if (paquet.Length is < 1 or > ProtocolLimits.MaxAudioPayloadBytes)
        {
            throw new ArgumentException($"Paquet micro de {paquet.Length} o hors bornes (1..{ProtocolLimits.MaxAudioPayloadBytes}).", nameof(paquet));
        }

        return new MicroMessage(codec, sequence, paquet);
    }

    /// <summary>Le paquet audio correspondant (même codec, même séquence) pour le pipeline existant.</summary>
    public AudioMessage EnAudio() => new(Codec, Sequence, Paquet);

    /// <inheritdoc />
    public override MessageType Type => MessageType.Micro;

    /// <inheritdoc />
    public override int ByteLength => TailleEnTete + Paquet.Length;

    /// <inheritdoc />
    protected internal override void Write(Span<byte> destination)
    {
        if (destination.Length < ByteLength)
        {
            throw new ArgumentException("Tampon trop petit.", nameof(destination));
        }

        destination[0] = (byte)Type;
        destination[1] = (byte)Codec;
        BinaryPrimitives.WriteUInt32LittleEndian(destination[2..6], Sequence);
        Paquet.CopyTo(destination[6..]);
    }

    internal static bool TryReadCore(ReadOnlySpan<byte> source, [NotNullWhen(true)] out DataMessage? message)
    {
        message = null;

        if (source.Length is < 1 + TailleEnTete or > 4006)
        {
            return false;
        }

        if (!Enum.IsDefined((AudioCodec)source[1]))
        {
            return false;
        }

        var sequence = BinaryPrimitives.ReadUInt32LittleEndian(source[2..6]);
        message = new MicroMessage((AudioCodec)source[1], sequence, source[6..].ToArray());
        return true;
    }
}
