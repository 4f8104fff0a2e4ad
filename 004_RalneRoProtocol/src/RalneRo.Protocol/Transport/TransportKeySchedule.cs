using System.Buffers.Binary;
using System.Security.Cryptography;
using RalneRo.Protocol.E2E;

namespace RalneRo.Protocol.Transport;

/// <summary>
/// Secret de transport et clés de connexion du datagramme chiffré.
/// </summary>
/// <remarks>
/// TransportSecret = HKDF(km_Q || km_A, info="ralnero-transport", 32 octets).
/// Clés de connexion = HKDF(TransportSecret, sel = connexion 4 octets LE,
/// info="ralnero-transport-connexion", 64 octets) : octets 0-31 clé contrôleur vers hôte,
/// octets 32-63 clé hôte vers contrôleur.
/// </remarks>
public static class TransportKeySchedule
{
	public const int KeySize = 32;

	/// <summary>Info HKDF du secret de transport.</summary>
	public static readonly byte[] HkdfInfo = "ralnero-transport"u8.ToArray();

	/// <summary>Info HKDF des clés de connexion.</summary>
	public static readonly byte[] HkdfInfoConnexion = "ralnero-transport-connexion"u8.ToArray();

	/// <summary>Calcule TransportSecret = HKDF(km_Q || km_A, info="ralnero-transport", 32 octets).</summary>
	public static byte[] DeriveSecretTransport(ReadOnlySpan<byte> keyControllerToAgent, ReadOnlySpan<byte> keyAgentToController)
	{
		if (keyControllerToAgent.Length != KeySize || keyAgentToController.Length != KeySize)
			throw new ArgumentException($"Les clés de session font {KeySize} octets.", nameof(keyControllerToAgent));

		Span<byte> ikm = stackalloc byte[2 * KeySize];
		keyControllerToAgent.CopyTo(ikm);
		keyAgentToController.CopyTo(ikm[KeySize..]);
		var secret = new byte[KeySize];
		HKDF.DeriveKey(HashAlgorithmName.SHA256, ikm, secret, ReadOnlySpan<byte>.Empty, HkdfInfo);
		CryptographicOperations.ZeroMemory(ikm);
		return secret;
	}

	public static byte[] DeriveSecretTransport(E2EKeySchedule.SessionKeys keys)
		=> DeriveSecretTransport(keys.KeyControllerToAgent, keys.KeyAgentToController);

	/// <summary>Dérive les deux clés de la connexion depuis le TransportSecret.</summary>
	public static ClesTransport DeriveClesConnexion(ReadOnlySpan<byte> secretTransport, uint connexion)
	{
		if (secretTransport.Length != KeySize)
			throw new ArgumentException($"Le secret de transport fait {KeySize} octets.", nameof(secretTransport));

		Span<byte> sel = stackalloc byte[4];
		BinaryPrimitives.WriteUInt32LittleEndian(sel, connexion);
		var sortie = new byte[2 * KeySize];
		HKDF.DeriveKey(HashAlgorithmName.SHA256, secretTransport, sortie, sel, HkdfInfoConnexion);
		var cles = new ClesTransport(sortie[..KeySize], sortie[KeySize..]);
		CryptographicOperations.ZeroMemory(sortie);
		return cles;
	}
}

/// <summary>
/// Clés de chiffrement d'une connexion : une par sens.
/// </summary>
public sealed record ClesTransport(byte[] ControleurVersAgent, byte[] AgentVersControleur);

/// <summary>Règles de la vidéo non chiffrée.</summary>
public static partial class VideoEnClair
{
	public const ulong EcartMaxNumeroClair = 1048576UL;

	/// <summary>True pour une image claire.</summary>
	public static bool EstImageClaire(ReadOnlySpan<byte> message)
		=> message.Length > 0 && message[0] == (byte)MessageType.Frame;

	/// <summary>True si le point est une adresse IP locale.</summary>
	public static bool EstPointLocal(System.Net.EndPoint point)
		=> point is System.Net.IPEndPoint ip && EstAdresseLocale(ip.Address);
}
