using System.Buffers.Binary;
using System.Diagnostics.CodeAnalysis;

namespace RalneRo.Protocol;

/// <summary>Progression ou achèvement d'un transfert, de l'émetteur vers le récepteur : 14 octets.</summary>
public sealed record EtatTransfertMessage(uint Transfert, EtatTransfert Etat, long Valeur) : DataMessage
{
    /// <summary>
    /// Valeur réservée à <see cref="EtatTransfert.Proposition"/> : « le récepteur propose le texte du
    /// presse-papier au lieu d'en accepter l'envoi ». Jamais une taille, qui est naturellement positive.
    /// </summary>
    public const long OffreTexte = -1;

    public override MessageType Type => MessageType.EtatTransfert;

    /// <summary>
    /// 14 bytes: type (1), Transfert (4), Etat (1) and Valeur (8), written little-endian at offsets
    /// 0, 1, 5 and 6.
    /// </summary>
    public override int ByteLength => 14;

    protected internal override void Write(Span<byte> destination)
    {
        if (destination.Length < ByteLength) throw new ArgumentException("Tampon trop petit.", nameof(destination));
        destination[0] = (byte)MessageType.EtatTransfert;
        BinaryPrimitives.WriteUInt32LittleEndian(destination.Slice(1, 4), Transfert);
        destination[5] = (byte)Etat;
        BinaryPrimitives.WriteInt64LittleEndian(destination.Slice(6, 8), Valeur);
    }

    internal static bool TryReadCore(ReadOnlySpan<byte> source, [NotNullWhen(true)] out DataMessage? message)
    {
        message = null;
        // Only an exact 14-byte frame is read. An Etat byte outside the enum rejects the frame
        // rather than yielding an unnamed state.
        if (source.Length != 14 || !Enum.IsDefined((EtatTransfert)source[5])) return false;
        message = new EtatTransfertMessage(BinaryPrimitives.ReadUInt32LittleEndian(source.Slice(1, 4)), (EtatTransfert)source[5], BinaryPrimitives.ReadInt64LittleEndian(source.Slice(6, 8)));
        return true;
    }
}
