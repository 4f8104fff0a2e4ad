namespace RalneRo.Protocol.E2E;

/// <summary>Confirmation du contrôleur : son marqueur de confirmation (16 octets).</summary>
public sealed record HandshakeConfirmMessage(byte[] Tag) : E2EHandshakeMessage
{
    public override byte[] ToByteArray() => [.. Tag];
}
