using System.Buffers.Binary;
using System.Diagnostics.CodeAnalysis;

namespace RalneRo.Protocol;

/// <summary>Rapport de réception de l'hôte (type 0x15, v1.0.78).</summary>
/// <param name="ImagesRecues">Images reçues depuis le rapport précédent.</param>
/// <param name="ImagesPerdues">Images (lacunes de numérotation) perdues depuis le rapport précédent.</param>
/// <param name="RttMs">RTT serveur↔client en millisecondes (<see cref="RttInconnu"/> = inconnu).</param>
public sealed record RapportReceptionMessage(
    ushort ImagesRecues,
    ushort ImagesPerdues,
    ushort RttMs) : DataMessage
{
    /// <summary>Taille du message : 7 octets.</summary>
    public const int Taille = 7;

    /// <summary>RTT encore inconnu (aucune mesure, ou plus de sonde récente).</summary>
    public const ushort RttInconnu = ushort.MaxValue;

    /// <inheritdoc />
    public override MessageType Type => MessageType.RapportReception;

    /// <inheritdoc />
    public override int ByteLength => Taille;

    /// <inheritdoc />
    protected internal override void Write(Span<byte> destination)
    {
        if (destination.Length < Taille)
        {
            throw new ArgumentException("Tampon trop petit.", nameof(destination));
        }

        // Layout: the type byte, then three little-endian 16-bit fields at offsets 1, 3 and 5, for
        // Taille = 7 bytes.
        destination[0] = (byte)Type;
        BinaryPrimitives.WriteUInt16LittleEndian(destination[1..3], ImagesRecues);
        BinaryPrimitives.WriteUInt16LittleEndian(destination[3..5], ImagesPerdues);
        // A measured RTT of exactly 65535 ms would read back as RttInconnu.
        BinaryPrimitives.WriteUInt16LittleEndian(destination[5..7], RttMs);
    }

    internal static bool TryReadCore(ReadOnlySpan<byte> source, [NotNullWhen(true)] out DataMessage? message)
    {
        // Only the length is checked, so every field value is accepted, and 65535 in RttMs means
        // unknown rather than a measurement.
        message = source.Length == Taille
            ? new RapportReceptionMessage(
                BinaryPrimitives.ReadUInt16LittleEndian(source[1..3]),
                BinaryPrimitives.ReadUInt16LittleEndian(source[3..5]),
                BinaryPrimitives.ReadUInt16LittleEndian(source[5..7]))
            : null;
        return message is not null;
    }
}
