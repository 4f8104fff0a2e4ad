namespace RalneRo.Protocol.E2E;

/// <summary>Offre du contrôleur : clé publique éphémère (32 octets) et nonce contrôleur (16 octets).</summary>
public sealed record HandshakeOfferMessage(byte[] EphemeralPublicKey, byte[] Nonce) : E2EHandshakeMessage
{
    public override byte[] ToByteArray() => [.. EphemeralPublicKey, .. Nonce];
}
