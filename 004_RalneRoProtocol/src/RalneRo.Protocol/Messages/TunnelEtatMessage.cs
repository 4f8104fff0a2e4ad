using System.Buffers.Binary;
using System.Diagnostics.CodeAnalysis;

namespace RalneRo.Protocol;

/// <summary>
/// Avis d'état d'un tunnel de ports relayés.
/// </summary>
/// <remarks>
/// Envoyé quand un tunnel ouvert doit être fermé (service distant fermé, port local en panne).
/// Sans cet avis, l'autre extrémité attendrait en silence : un port qui semble ouvert mais
/// ne délivre rien.
/// </remarks>
/// <param name="Identifiant">Identifiant local du tunnel concerné.</param>
/// <param name="Etat">Nouvel état du tunnel.</param>
/// <param name="Valeur">Motif ou port effectif, selon <see cref="Etat"/>.</param>
public sealed record TunnelEtatMessage(uint Identifiant, EtatTunnel Etat, long Valeur)
    : DataMessage
{
    /// <summary>
    /// 14 bytes: 1 type, 4 identifier, 1 state, then 8 for the value.
    /// </summary>
    public const int Taille = 14;

    /// <summary>Type du message.</summary>
    public override MessageType Type => MessageType.TunnelEtat;
    /// <summary>Longueur fixe.</summary>
    public override int ByteLength => Taille;

    /// <summary>Motif lorsque <see cref="Etat"/> est <see cref="EtatTunnel.Ferme"/>.</summary>
    public MotifTunnel Motif => (MotifTunnel)Valeur;

    /// <inheritdoc />
    protected internal override void Write(System.Span<byte> destination)
    {
        if (destination.Length < Taille) throw new ArgumentException("Tampon trop petit.", nameof(destination));
        destination[0] = (byte)Type;
        BinaryPrimitives.WriteUInt32LittleEndian(destination[1..5], Identifiant);
        destination[5] = (byte)Etat;
        BinaryPrimitives.WriteInt64LittleEndian(destination[6..14], Valeur);
    }

    internal static bool TryReadCore(ReadOnlySpan<byte> source, [NotNullWhen(true)] out DataMessage? message)
    {
        message = null;
        // The length must be exactly 14, not at least 14. A state byte outside EtatTunnel is
        // refused before any other field is read.
        if (source.Length != Taille || !Enum.IsDefined((EtatTunnel)source[5])) return false;
        uint id = BinaryPrimitives.ReadUInt32LittleEndian(source[1..5]);
        long valeur = BinaryPrimitives.ReadInt64LittleEndian(source[6..14]);
        // The reader refuses a zero identifier and a negative value, but Write does not check
        // them, so such a message does not read back.
        if (id == 0 || valeur < 0) return false;
        message = new TunnelEtatMessage(id, (EtatTunnel)source[5], valeur);
        return true;
    }
}
