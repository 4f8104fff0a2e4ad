using System.Diagnostics.CodeAnalysis;

namespace RalneRo.Protocol.E2E;

/// <summary>
/// Message de la poignée de main E2E, transporté en Base64 dans le champ <c>data</c> des
/// messages de contrôle e2e-offer, e2e-ack et e2e-confirm. Les champs sont concaténés
/// sans en-tête : le type est donné par le message de contrôle.
/// </summary>
public abstract record E2EHandshakeMessage
{
    /// <summary>Taille d'une clé publique éphémère X25519.</summary>
    public const int TailleCle = 32;
    /// <summary>Taille d'un nonce de poignée de main.</summary>
    public const int TailleNonce = 16;
    /// <summary>Taille d'un marqueur de confirmation.</summary>
    public const int TailleMarqueur = 16;

    /// <summary>Octets du message, sans le type.</summary>
    public abstract byte[] ToByteArray();

    /// <summary>Lit un message du <paramref name="type"/> attendu ; faux si la longueur ne
    /// correspond pas.</summary>
    public static bool TryRead(E2EHandshakeMessageType type, ReadOnlySpan<byte> content,
        [NotNullWhen(true)] out E2EHandshakeMessage? message)
    {
        message = type switch
        {
            E2EHandshakeMessageType.Offer when content.Length == TailleCle + TailleNonce
                => new HandshakeOfferMessage(content[..TailleCle].ToArray(), content[TailleCle..].ToArray()),
            E2EHandshakeMessageType.Ack when content.Length == TailleCle + TailleNonce + TailleMarqueur
                => new HandshakeAckMessage(content[..TailleCle].ToArray(),
                    content.Slice(TailleCle, TailleNonce).ToArray(), content[(TailleCle + TailleNonce)..].ToArray()),
            E2EHandshakeMessageType.Confirm when content.Length == TailleMarqueur
                => new HandshakeConfirmMessage(content.ToArray()),
            _ => null,
        };
        return message is not null;
    }
}
