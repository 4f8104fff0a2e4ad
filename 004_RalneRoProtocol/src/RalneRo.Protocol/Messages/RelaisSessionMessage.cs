using System.Buffers.Binary;
using System.Diagnostics.CodeAnalysis;

namespace RalneRo.Protocol;

/// <summary>
/// Demande au contrôlé d'ouvrir un second lien vers le relais, dédié à une session.
/// Connexion, Port et Jeton sont des champs à largeur fixe.
/// </summary>
public sealed record RelaisSessionMessage(uint Connexion, ushort Port, byte[] Jeton) : DataMessage
{
    /// <summary>Taille fixe de la trame : type (1) + connexion (4) + port (2) + jeton (32).</summary>
    public const int Taille = 39;

    public override MessageType Type => MessageType.RelaisSession;

    public override int ByteLength => Taille;

    protected internal override void Write(Span<byte> destination)
    {
        if (destination.Length < Taille) throw new ArgumentException("Tampon trop petit.", nameof(destination));
        // The token is checked before the first byte is written, so a throw never leaves the
        // destination partly filled.
        var jeton = Jeton ?? throw new InvalidOperationException("Jeton d'appariement de 32 octets attendu.");
        if (jeton.Length != 32) throw new InvalidOperationException("Jeton d'appariement de 32 octets attendu.");
        destination[0] = (byte)Type;
        BinaryPrimitives.WriteUInt32LittleEndian(destination.Slice(1, 4), Connexion);
        BinaryPrimitives.WriteUInt16LittleEndian(destination.Slice(5, 2), Port);
        jeton.CopyTo(destination.Slice(7, 32));
    }

    /// <summary>
    /// Le jeton est de largeur fixe : une trame d'une autre taille, ou dont la connexion ou le port
    /// vaut zéro, est refusée.
    /// </summary>
    internal static bool TryReadCore(ReadOnlySpan<byte> source, [NotNullWhen(true)] out DataMessage? message)
    {
        message = null;
        if (source.Length != Taille) return false;
        var connexion = BinaryPrimitives.ReadUInt32LittleEndian(source.Slice(1, 4));
        var port = BinaryPrimitives.ReadUInt16LittleEndian(source.Slice(5, 2));
        // A zero Connexion or Port rejects the frame, although the fixed length was right.
        if (connexion == 0 || port == 0) return false;
        // ToArray copies the token, so the message does not point into the caller's receive
        // buffer.
        message = new RelaisSessionMessage(connexion, port, source.Slice(7, 32).ToArray());
        return true;
    }
}
