namespace RalneRo.Protocol.E2E;

/// <summary>Acquittement de l'agent : clé publique éphémère (32 octets), nonce agent (16 octets)
/// et marqueur de confirmation de l'agent (16 octets).</summary>
public sealed record HandshakeAckMessage(byte[] EphemeralPublicKey, byte[] Nonce, byte[] Tag) : E2EHandshakeMessage
{
    public override byte[] ToByteArray() => [.. EphemeralPublicKey, .. Nonce, .. Tag];
}
