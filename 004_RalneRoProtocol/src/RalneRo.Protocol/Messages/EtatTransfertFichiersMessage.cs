/*
 * Encodes and decodes a file-transfer status message. It has a fixed 14-byte header (type,
 * transfer id, state, signed 64-bit value), a text field written by CodecFichiers, a 16-bit count
 * of ignored indices, and then the indices, all little-endian. The factory methods fill the
 * less-used fields with an empty text and no indices. Write, TryReadCore and ByteLength must agree
 * on the same offsets: a change to one needs a matching change to the others.
 */
using System.Diagnostics.CodeAnalysis;

namespace RalneRo.Protocol;

/// <summary>État d'un transfert de fichiers.</summary>
public sealed record EtatTransfertFichiersMessage(
    uint Transfert,
    EtatTransfertFichiers Etat,
    long Valeur,
    string Message,
    IReadOnlyList<ushort> Ignores) : DataMessage
{
    /// <summary>
    /// Status-only form, with no text and no ignored indices.
    /// </summary>
    public static EtatTransfertFichiersMessage Simple(
        uint transfert,
        EtatTransfertFichiers etat,
        long valeur = 0) =>
        new(
            transfert,
            etat,
            valeur,
            string.Empty,
            Array.Empty<ushort>());

    /// <summary>
    /// Cancellation carries only the bounded reason. Valeur is set to 0 and the index list is
    /// empty.
    /// </summary>
    public static EtatTransfertFichiersMessage Annulation(
        uint transfert,
        string motif) =>
        new(
            transfert,
            EtatTransfertFichiers.Annule,
            0,
            CodecFichiers.Borner(motif, CodecFichiers.LimiteMessage),
            Array.Empty<ushort>());

    /// <summary>
    /// The skipped element's index travels in Valeur, widened from int to long, with state
    /// ElementIgnore.
    /// </summary>
    public static EtatTransfertFichiersMessage Saute(
        uint transfert,
        int index,
        string motif) =>
        new(
            transfert,
            EtatTransfertFichiers.ElementIgnore,
            index,
            CodecFichiers.Borner(motif, CodecFichiers.LimiteMessage),
            Array.Empty<ushort>());

    public override MessageType Type => MessageType.FichiersEtat;

    /// <summary>
    /// The 14 header bytes plus the 2-byte count make the fixed 16, and each ignored index adds 2.
    /// For example, three indices take 22 bytes plus the encoded text.
    /// </summary>
    public override int ByteLength =>
            /* En-tête + longueur des ignores. */
        16 +
            CodecFichiers.Taille(Message) +
            2 * Ignores.Count;

    protected internal override void Write(
        Span<byte> destination)
    {
        if(destination.Length < ByteLength)
        {
            throw new ArgumentException(
                "Tampon trop petit.",
                nameof(destination));
        }

        destination[0] = (byte)Type;
        System.Buffers.Binary.BinaryPrimitives
            .WriteUInt32LittleEndian(
                destination.Slice(1, 4),
                Transfert);
        destination[5] = (byte)Etat;
        System.Buffers.Binary.BinaryPrimitives
            .WriteInt64LittleEndian(
                destination.Slice(6, 8),
                Valeur);

        // Ecrire advances cursor past the text, so the count and the indices land right after it
        // whatever the text's length.
        int cursor = 14;
        CodecFichiers.Ecrire(
            destination,
            ref cursor,
            Message);
        System.Buffers.Binary.BinaryPrimitives
            .WriteUInt16LittleEndian(
                destination.Slice(cursor),
                (ushort)Ignores.Count);
        cursor += 2;

        foreach(ushort index in Ignores)
        {
            System.Buffers.Binary.BinaryPrimitives
                .WriteUInt16LittleEndian(
                    destination.Slice(cursor),
                    index);
            cursor += 2;
        }
    }

    internal static bool TryReadCore(
        ReadOnlySpan<byte> source,
        [NotNullWhen(true)] out DataMessage? message)
    {
        message = null;
        // This length check runs before anything is read, so the fixed-offset reads of bytes 5 to
        // 13 stay inside the buffer.
        if(source.Length < 16 + 2)
        {
            return false;
        }

        // An undefined state byte rejects the frame instead of producing an unnamed enum value.
        EtatTransfertFichiers etat =
            (EtatTransfertFichiers)source[5];
        if(!Enum.IsDefined(etat))
        {
            return false;
        }

        int cursor = 14;
        // Reads the text with the same LimiteMessage bound that Annulation and Saute apply when
        // building.
        if(!CodecFichiers.LireTexte(
            source,
            ref cursor,
            CodecFichiers.LimiteMessage,
            out string motif))
        {
            return false;
        }

        if(source.Length - cursor < 2)
        {
            return false;
        }

        int count =
            System.Buffers.Binary.BinaryPrimitives
                .ReadUInt16LittleEndian(
                    source.Slice(cursor));
        cursor += 2;
        // The remaining length must equal exactly two bytes per index. With count 3, exactly 6
        // bytes must follow, so extra or missing bytes both reject the frame. Counts above
        // MaxFichiersParTransfert are refused too.
        if(count > ProtocolLimits.MaxFichiersParTransfert ||
            source.Length - cursor != 2 * count)
        {
            return false;
        }

        ushort[] ignores = new ushort[count];
        for(int index = 0; index < count; index++)
        {
            ignores[index] =
                System.Buffers.Binary.BinaryPrimitives
                    .ReadUInt16LittleEndian(
                        source.Slice(cursor + 2 * index));
        }

        message = new EtatTransfertFichiersMessage(
            System.Buffers.Binary.BinaryPrimitives
                .ReadUInt32LittleEndian(
                    source.Slice(1, 4)),
            etat,
            System.Buffers.Binary.BinaryPrimitives
                .ReadInt64LittleEndian(
                    source.Slice(6, 8)),
            motif,
            ignores);
        return true;
    }
}
