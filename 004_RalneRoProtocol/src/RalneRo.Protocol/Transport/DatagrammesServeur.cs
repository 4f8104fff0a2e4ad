/*
 * Encodes and parses the unencrypted datagrams exchanged with the transport server: echo requests
 * and replies, token registration, registration acknowledgements and relayed data. Each format
 * starts with a one-byte type. Encoders return new arrays or fill a caller span and throw on wrong
 * sizes, while TryLire readers return false on any length or type mismatch. Readers hand back
 * slices of the input, so a nonce, jeton or charge stays valid only as long as the received
 * buffer. Addresses go through Normaliser first, so IPv4-mapped endpoints travel in the shorter
 * IPv4 form.
 */
using System.Buffers.Binary;
using System.Net;
using System.Net.Sockets;

namespace RalneRo.Protocol.Transport;

/// <summary>
/// Datagrammes non chiffrés échangés avec le serveur de transport : écho d'adresse,
/// inscription d'un jeton et données relayées.
/// </summary>
public static class DatagrammesServeur
{
	public const int TailleNonce = 8;
	public const int TailleJeton = 32;
	public const int TailleMax = 1400;
	/// <summary>
	/// One byte goes to the type, so a relayed payload carries at most 1400 - 1 = 1399 bytes.
	/// </summary>
	public const int ChargeDonneesMax = TailleMax - 1;
	public const int TailleDemandeEcho = 1 + TailleNonce;
	/// <summary>
	/// The reply layout is type, 8-byte nonce, family byte, address, then a 2-byte port, giving
	/// 1+8+1+4+2 = 16 bytes for IPv4 and 28 for IPv6.
	/// </summary>
	public const int TailleReponseEchoIPv4 = 1 + TailleNonce + 1 + 4 + 2;
	public const int TailleReponseEchoIPv6 = 1 + TailleNonce + 1 + 16 + 2;
	public const int TailleInscription = 1 + TailleJeton;
	public const int TailleAccuseInscription = 2;

	public static bool EstTypeServeur(byte premierOctet)
		=> premierOctet is >= DatagrammeTransport.PremierTypeServeur and <= DatagrammeTransport.DernierTypeServeur;

	/// <summary>Ramène une projection IPv6 mappée vers la forme IPv4 avant comparaison ou envoi.</summary>
	public static IPEndPoint Normaliser(IPEndPoint adresse)
	{
		ArgumentNullException.ThrowIfNull(adresse);
		return adresse.Address.IsIPv4MappedToIPv6
			? new IPEndPoint(adresse.Address.MapToIPv4(), adresse.Port)
			: adresse;
	}

	public static byte[] EncoderDemandeEcho(ReadOnlySpan<byte> nonce)
	{
		ExigerTaille(nonce, TailleNonce, nameof(nonce));
		var resultat = new byte[TailleDemandeEcho];
		resultat[0] = (byte)TypeDatagrammeServeur.DemandeEcho;
		nonce.CopyTo(resultat.AsSpan(1));
		return resultat;
	}

	public static bool TryLireDemandeEcho(ReadOnlySpan<byte> datagramme, out ReadOnlySpan<byte> nonce)
	{
		nonce = default;
		if (datagramme.Length != TailleDemandeEcho || datagramme[0] != (byte)TypeDatagrammeServeur.DemandeEcho)
			return false;
		nonce = datagramme.Slice(1, TailleNonce);
		return true;
	}

	public static int EncoderReponseEcho(ReadOnlySpan<byte> nonce, IPEndPoint adresse, Span<byte> destination)
	{
		ExigerTaille(nonce, TailleNonce, nameof(nonce));
		var normalisee = Normaliser(adresse);
		var ipv4 = normalisee.Address.AddressFamily == AddressFamily.InterNetwork;
		// Only IPv4 and IPv6 can be encoded, and any other family throws before anything is
		// written.
		if (!ipv4 && normalisee.Address.AddressFamily != AddressFamily.InterNetworkV6)
			throw new ArgumentException("Famille d'adresse non prise en charge.", nameof(adresse));
		var taille = ipv4 ? TailleReponseEchoIPv4 : TailleReponseEchoIPv6;
		if (destination.Length < taille)
			throw new ArgumentException("Destination trop petite.", nameof(destination));

		destination[0] = (byte)TypeDatagrammeServeur.ReponseEcho;
		nonce.CopyTo(destination[1..]);
		// Byte 9 holds 4 or 6, which the reader uses to pick the address length, and the port
		// follows the address in big-endian order.
		destination[9] = ipv4 ? (byte)4 : (byte)6;
		var tailleIp = ipv4 ? 4 : 16;
		if (!normalisee.Address.TryWriteBytes(destination.Slice(10, tailleIp), out var ecrits) || ecrits != tailleIp)
			throw new ArgumentException("Adresse illisible.", nameof(adresse));
		BinaryPrimitives.WriteUInt16BigEndian(destination[(10 + tailleIp)..], (ushort)normalisee.Port);
		return taille;
	}

	public static byte[] EncoderReponseEcho(ReadOnlySpan<byte> nonce, IPEndPoint adresse)
	{
		// A 28-byte buffer fits either family, and the returned copy is trimmed to the size
		// written, 16 bytes for IPv4.
		Span<byte> tampon = stackalloc byte[TailleReponseEchoIPv6];
		var taille = EncoderReponseEcho(nonce, adresse, tampon);
		return tampon[..taille].ToArray();
	}

	public static bool TryLireReponseEcho(
		ReadOnlySpan<byte> datagramme,
		out ReadOnlySpan<byte> nonce,
		[System.Diagnostics.CodeAnalysis.NotNullWhen(true)] out IPEndPoint? adresse)
	{
		nonce = default;
		adresse = null;
		// Checking the 16-byte IPv4 minimum first guarantees that byte 9 exists before it is read.
		if (datagramme.Length < TailleReponseEchoIPv4 || datagramme[0] != (byte)TypeDatagrammeServeur.ReponseEcho)
			return false;
		// The family byte must match the exact length, so a 6 with 16 bytes or a 4 with 28 bytes
		// is rejected.
		var tailleIp = datagramme[9] switch
		{
			4 when datagramme.Length == TailleReponseEchoIPv4 => 4,
			6 when datagramme.Length == TailleReponseEchoIPv6 => 16,
			_ => -1,
		};
		if (tailleIp < 0) return false;

		var ip = new IPAddress(datagramme.Slice(10, tailleIp));
		var port = BinaryPrimitives.ReadUInt16BigEndian(datagramme[(10 + tailleIp)..]);
		// A reply with port 0 is refused, so a successful read always yields a nonzero port.
		if (port == 0) return false;
		nonce = datagramme.Slice(1, TailleNonce);
		adresse = new IPEndPoint(ip, port);
		return true;
	}

	public static byte[] EncoderInscription(ReadOnlySpan<byte> jeton)
	{
		ExigerTaille(jeton, TailleJeton, nameof(jeton));
		var resultat = new byte[TailleInscription];
		resultat[0] = (byte)TypeDatagrammeServeur.Inscription;
		jeton.CopyTo(resultat.AsSpan(1));
		return resultat;
	}

	public static bool TryLireInscription(ReadOnlySpan<byte> datagramme, out ReadOnlySpan<byte> jeton)
	{
		jeton = default;
		if (datagramme.Length != TailleInscription || datagramme[0] != (byte)TypeDatagrammeServeur.Inscription)
			return false;
		jeton = datagramme.Slice(1, TailleJeton);
		return true;
	}

	public static byte[] EncoderAccuseInscription(EtatInscription etat)
	{
		// Only states 0, 1 and 2 are encoded, the same bound that TryLireAccuseInscription
		// enforces.
		if ((byte)etat > 2)
			throw new ArgumentOutOfRangeException(nameof(etat));
		return [(byte)TypeDatagrammeServeur.AccuseInscription, (byte)etat];
	}

	public static bool TryLireAccuseInscription(ReadOnlySpan<byte> datagramme, out EtatInscription etat)
	{
		// On failure etat keeps this default, so callers must rely on the return value rather than
		// on etat.
		etat = EtatInscription.EnAttente;
		if (datagramme.Length != TailleAccuseInscription
			|| datagramme[0] != (byte)TypeDatagrammeServeur.AccuseInscription
			|| datagramme[1] > 2)
			return false;

		etat = (EtatInscription)datagramme[1];
		return true;
	}

	public static byte[] EncoderDonnees(ReadOnlySpan<byte> charge)
	{
		// Empty payloads are refused, matching TryLireDonnees, which needs at least 2 bytes, and
		// 1399 bytes give a 1400-byte datagram.
		if (charge.IsEmpty || charge.Length > ChargeDonneesMax)
			throw new ArgumentOutOfRangeException(nameof(charge), $"Charge de 1 à {ChargeDonneesMax} octets.");
		var resultat = new byte[1 + charge.Length];
		resultat[0] = (byte)TypeDatagrammeServeur.Donnees;
		charge.CopyTo(resultat.AsSpan(1));
		return resultat;
	}

	public static bool TryLireDonnees(ReadOnlySpan<byte> datagramme, out ReadOnlySpan<byte> charge)
	{
		charge = default;
		if (datagramme.Length < 2 || datagramme.Length > TailleMax
			|| datagramme[0] != (byte)TypeDatagrammeServeur.Donnees)
			return false;
		// The payload is everything after the type byte, 1 to 1399 bytes.
		charge = datagramme[1..];
		return true;
	}

	private static void ExigerTaille(ReadOnlySpan<byte> valeur, int attendue, string nom)
	{
		if (valeur.Length != attendue)
			throw new ArgumentException($"{attendue} octets attendus.", nom);
	}
}
