using System.Security.Cryptography;

namespace RalneRo.Protocol.E2E;

/// <summary>
/// Poignée de main de session secondaire (CPace sur X25519), commune au
/// contrôleur et à l'agent.
/// 
/// <para>Un mauvais mot de passe n'est pas refusé immédiatement : il se trahit
/// <i>seulement</i> par l'échec du marqueur de confirmation.</para>
/// 
/// <para>Le pair qui initie (le contrôleur) envoie toujours en premier.</para>
/// 
/// <code>
/// // Pair initiateur (pour le contrôleur) :
/// using var poignee = E2EHandshake.StartController(password, machineId);
/// channel.Send(JsonSerializer.SerializeToUtf8Bytes(poignee.CreateOfferMessage()));
/// 
/// // Pair répondeur (pour un agent) :
/// using var poignee = E2EHandshake.StartAgent();
/// var offer = JsonSerializer.Deserialize(channel.Receive());
/// channel.Send(JsonSerializer.SerializeToUtf8Bytes(poignee.CreateAckMessage(offer, password, machineId)));
/// 
/// var confirm = JsonSerializer.Deserialize(channel.Receive());
/// poignee.Complete(confirm);
/// 
/// var secure = poignee.OpenChannel();
/// </code>
/// </summary>
public sealed class E2EHandshake : IDisposable
{
    private readonly SecureChannelRole _role;
    private readonly X25519KeyPair _ephemeral;
    private readonly byte[] _nonce;

    // Le contrôleur connaît le mot de passe et l'identifiant de l'appareil dès le
    // départ ; l'agent les fournit seulement à CreateAckMessage.
    private readonly string? _password;
    private readonly string? _machineId;

    private byte[]? _publicKey;
    private bool _initialMessageSent;
    private E2EKeySchedule.SessionKeys? _keys;
    private bool _authenticated;
    private bool _disposed;

    private E2EHandshake(SecureChannelRole role, X25519KeyPair ephemeral, byte[] nonce,
        string? password, string? machineId)
    {
        _role = role;
        _ephemeral = ephemeral;
        _nonce = nonce;
        _password = password;
        _machineId = machineId;

        // Le générateur du contrôleur ne dépend que du mot de passe, de la machine
        // cible et de son nonce, pas du pair : on le connaît dès le départ.
        if (role == SecureChannelRole.Controller)
            _publicKey = CalculerPublique(
                E2EKeySchedule.DeriveGenerator(password!, machineId!, nonce));
    }

    /// <summary>Clé publique éphémère de ce pair.</summary>
    public byte[] EphemeralPublicKey => _publicKey
        ?? throw new InvalidOperationException(
            "Clé publique agent inconnue avant CreateAckMessage.");

    /// <summary>Nonce : celui du contrôleur ou celui de l'agent selon le rôle.</summary>
    public byte[] Nonce => _nonce;

    /// <summary>Démarre la poignée de main comme pair initiateur (contrôleur).</summary>
    public static E2EHandshake StartController(string password, string machineId)
    {
        ArgumentNullException.ThrowIfNull(password);
        ArgumentNullException.ThrowIfNull(machineId);
        return new E2EHandshake(SecureChannelRole.Controller,
            X25519KeyPair.Generate(), RandomNumberGenerator.GetBytes(16), password, machineId);
    }

    /// <summary>Démarre la poignée de main comme pair répondeur (agent).</summary>
    public static E2EHandshake StartAgent()
        => new(SecureChannelRole.Agent, X25519KeyPair.Generate(),
            RandomNumberGenerator.GetBytes(16), null, null);

    /// <summary>Variante à secrets imposés, pour les vecteurs de test.</summary>
    internal static E2EHandshake StartAgentWith(X25519KeyPair ephemeral, byte[] nonce)
        => new(SecureChannelRole.Agent, ephemeral, nonce, null, null);

    internal static E2EHandshake StartControllerWith(X25519KeyPair ephemeral, byte[] nonce,
        string password, string machineId)
        => new(SecureChannelRole.Controller, ephemeral, nonce, password, machineId);

    /// <summary>
    /// Offre de ce pair : clé publique éphémère et nonce du contrôleur.
    /// </summary>
    public HandshakeOfferMessage CreateOfferMessage()
    {
        // The role is checked before disposal, so a wrong-role call reports the role error even on
        // a disposed instance.
        ThrowIfNotRole(SecureChannelRole.Controller);
        EnsureAlive();
        // Each instance emits exactly one offer.
        if (_initialMessageSent)
            throw new InvalidOperationException("L'offre a déjà été émise.");

        _initialMessageSent = true;
        return new HandshakeOfferMessage(_publicKey!, _nonce);
    }

    /// <summary>
    /// Phase 2 côté contrôleur : dérive les clés depuis l'acquittement reçu, vérifie
    /// le marqueur de l'agent, puis émet le marqueur contrôleur.
    /// </summary>
    /// <exception cref="E2EAuthenticationException">Marqueur fourni incorrect.</exception>
    public HandshakeConfirmMessage Complete(HandshakeAckMessage ack)
    {
        ArgumentNullException.ThrowIfNull(ack);
        ThrowIfNotRole(SecureChannelRole.Controller);
        EnsureAlive();
        if (_authenticated)
            throw new InvalidOperationException("Le handshake est déjà terminé.");

        // The peer key for the shared secret is the agent's key from the ack. The controller's own
        // key comes from the constructor. Both sides must pass controller key then agent key in
        // this order, or their HKDF inputs differ.
        var cles = DeriverCles(ack.EphemeralPublicKey, _publicKey!, ack.EphemeralPublicKey,
            _machineId!, _nonce, ack.Nonce);

        // The agent's tag is checked before any state changes. A wrong password therefore leaves
        // the keys unset and the handshake unauthenticated, and the controller's tag is never
        // released.
        if (!E2EKeySchedule.VerifyConfirmTag(
                cles.KeyAgentToController, E2EKeySchedule.ConfirmTextAgent, ack.Tag))
            throw new E2EAuthenticationException();

        _keys = cles;
        _authenticated = true;
        return new HandshakeConfirmMessage(E2EKeySchedule.ComputeConfirmTag(
            cles.KeyControllerToAgent, E2EKeySchedule.ConfirmTextController));
    }

    /// <summary>
    /// Phase 2 côté agent : dérive les clés et émet le marqueur de l'agent. Le canal
    /// ne s'ouvre pas tant que <see cref="Complete(HandshakeConfirmMessage)"/> n'a pas
    /// vérifié le marqueur du contrôleur.
    /// </summary>
    public HandshakeAckMessage CreateAckMessage(HandshakeOfferMessage offer,
        string password, string machineId)
    {
        ArgumentNullException.ThrowIfNull(offer);
        ArgumentNullException.ThrowIfNull(password);
        ArgumentNullException.ThrowIfNull(machineId);
        ThrowIfNotRole(SecureChannelRole.Agent);
        EnsureAlive();
        if (_initialMessageSent)
            throw new InvalidOperationException("L'acquittement a déjà été émis.");

        // This flag is set before the generator and keys are computed. An exception below, such as
        // a degenerate generator, a bad nonce length or a weak peer key, still forbids a second
        // ack on this instance.
        _initialMessageSent = true;

        // The generator uses the controller's nonce from the offer. The agent's own nonce enters
        // only the session-key salt. DeriveGenerator rejects an offer nonce that is not 16 bytes.
        var publicKey = CalculerPublique(E2EKeySchedule.DeriveGenerator(
            password, machineId, offer.Nonce));

        _keys = DeriverCles(offer.EphemeralPublicKey, offer.EphemeralPublicKey, publicKey,
            machineId, offer.Nonce, _nonce);
        _publicKey = publicKey;

        return new HandshakeAckMessage(publicKey, _nonce, E2EKeySchedule.ComputeConfirmTag(
            _keys.Value.KeyAgentToController, E2EKeySchedule.ConfirmTextAgent));
    }

    /// <summary>
    /// Phase 3 côté agent : vérifie le marqueur contrôleur sur les clés dérivées en
    /// phase 2. Le canal ne s'ouvre qu'ici : un mauvais mot de passe donne d'autres
    /// clés, que seul ce marqueur révèle.
    /// </summary>
    /// <exception cref="E2EAuthenticationException">Marqueur incorrect, mauvais mot de passe.</exception>
    public void Complete(HandshakeConfirmMessage confirm)
    {
        ArgumentNullException.ThrowIfNull(confirm);
        ThrowIfNotRole(SecureChannelRole.Agent);
        EnsureAlive();
        // A second completion throws instead of returning the tag again.
        if (_authenticated)
            throw new InvalidOperationException("Le handshake est déjà terminé.");
        // Without the keys from CreateAckMessage there is nothing to check the controller's tag
        // against.
        if (_keys is null)
            throw new InvalidOperationException("CreateAckMessage doit être appelé avant Complete.");

        if (!E2EKeySchedule.VerifyConfirmTag(_keys.Value.KeyControllerToAgent,
                E2EKeySchedule.ConfirmTextController, confirm.Tag))
            throw new E2EAuthenticationException();

        // The keys were stored in CreateAckMessage. On the agent side, only this flag gates
        // OpenChannel and ExportTransportSecret.
        _authenticated = true;
    }

    /// <summary>Ouvre le canal de données après un handshake authentifié.</summary>
    public SecureChannel OpenChannel()
    {
        EnsureAlive();
        if (!_authenticated || _keys is null)
            throw new InvalidOperationException(
                "Le handshake n'est pas authentifié : Complete doit être appelé d'abord.");
        return new SecureChannel(_keys.Value.KeyControllerToAgent,
            _keys.Value.KeyAgentToController, _role);
    }

    /// <summary>
    /// Secret de session extrait du handshake authentifié, dérivé des clés de session
    /// par <see cref="RalneRo.Protocol.Transport.TransportKeySchedule.DeriveSecretTransport"/>.
    /// </summary>
    public byte[] ExportTransportSecret()
    {
        EnsureAlive();
        if (!_authenticated || _keys is null)
            throw new InvalidOperationException(
                "Le handshake n'est pas authentifié : Complete doit être appelé d'abord.");
        return RalneRo.Protocol.Transport.TransportKeySchedule.DeriveSecretTransport(_keys.Value);
    }

    // --- Internes ---

    /// <summary>Clé publique éphémère sur le générateur donné ; un résultat nul est refusé.</summary>
    private byte[] CalculerPublique(byte[] generateur)
    {
        var secret = _ephemeral.DeriveRawSecretAgreement(generateur);
        // An all-zero result does not depend on the private scalar, so it is refused rather than
        // used as a public key.
        if (EstNul(secret))
            throw new CryptographicException("Générateur CPace dégénéré.");
        return secret;
    }

    /// <summary>Calcule les clés de session ; un secret partagé nul est refusé.</summary>
    private E2EKeySchedule.SessionKeys DeriverCles(byte[] publiquePair,
        byte[] publiqueControleur, byte[] publiqueAgent, string machineId, byte[] nonceControleur, byte[] nonceAgent)
    {
        var partage = _ephemeral.DeriveRawSecretAgreement(publiquePair);
        try
        {
            // A small-order peer key yields an all-zero shared secret whatever our private key is.
            // Refusing it stops a peer from forcing session keys that do not depend on our key.
            if (EstNul(partage))
                throw new CryptographicException(
                    "Clé publique éphémère d'ordre faible : secret partagé nul refusé.");

            return E2EKeySchedule.DeriveSessionKeys(partage, publiqueControleur,
                publiqueAgent, machineId, nonceControleur, nonceAgent);
        }
        finally
        {
            // Le secret brut est effacé une fois les clés dérivées.
            CryptographicOperations.ZeroMemory(partage);
        }
    }

    /// <summary>
    /// This is also true for an empty span, since it contains no non-zero byte.
    /// </summary>
    private static bool EstNul(ReadOnlySpan<byte> octets) => !octets.ContainsAnyExcept((byte)0);

    private void ThrowIfNotRole(SecureChannelRole expected)
    {
        if (_role != expected)
            throw new InvalidOperationException($"Méthode réservée au rôle {expected}.");
    }

    private void EnsureAlive() => ObjectDisposedException.ThrowIf(_disposed, this);

    public void Dispose()
    {
        if (_disposed) return;
        // After this, every public call fails through EnsureAlive.
        _disposed = true;
        _keys = null;
        _ephemeral.Dispose();
    }
}
