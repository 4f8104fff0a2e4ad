using System.Buffers.Binary;

namespace RalneRo.Protocol.Transport;

/// <summary>
/// Constantes et primitives du datagramme chiffré du transport.
/// </summary>
/// <remarks>
/// 13 octets d'en-tête clair : type (1) | connexion LE (4) | numéro LE (8).
/// </remarks>
public static class DatagrammeTransport
{
	/// <summary>Premier type pair à pair, inclus.</summary>
	public const byte PremierTypePair = 32;
	/// <summary>Dernier type pair à pair, inclus.</summary>
	public const byte DernierTypePair = 63;
	/// <summary>Premier type serveur réservé aux messages clairs non chiffrés.</summary>
	public const byte PremierTypeServeur = 1;
	/// <summary>Dernier type serveur réservé aux messages clairs non chiffrés.</summary>
	public const byte DernierTypeServeur = 15;

	/// <summary>En-tête clair en octets : type (1) || connexion (4) || numéro (8).</summary>
	public const int EnTeteBytes = 13;
	/// <summary>Tag AEAD en octets.</summary>
	public const int TagBytes = 16;
	/// <summary>Surcoût : en-tête + tag = 29 octets.</summary>
	public const int SurcoutBytes = EnTeteBytes + TagBytes;
	/// <summary>Taille maximale d'un datagramme.</summary>
	public const int MaxDatagramBytes = 1200;
	/// <summary>Corps le plus grand tenant dans <see cref="MaxDatagramBytes"/>.</summary>
	public const int MaxCorpsBytes = MaxDatagramBytes - SurcoutBytes;
	public const int MaxMessageBytes = 12582950;
	public const int MaxMessageNonFiableBytes = 128 * 1024;
	public const int MinVideoClaireBytes = 22;
	public const int MaxVideoClaireBytes = 1184;
	/// <summary>Longueur d'une fin de voie d'entrées de contrôle.</summary>
	public const int LongueurFinVoieEntrees = 1;
	/// <summary>Marqueur fixe de l'octet 0 du nonce AEAD.</summary>
	public const byte NonceMarqueur = 0x54;
	/// <summary>Sens contrôleur vers hôte (octet 1 du nonce).</summary>
	public const byte NonceSensControleurVersAgent = 0x01;
	/// <summary>Sens hôte vers contrôleur.</summary>
	public const byte NonceSensAgentVersControleur = 0x02;

	/// <summary>True pour un type pair à pair (<see cref="PremierTypePair"/>..<see cref="DernierTypePair"/>).</summary>
	public static bool EstPairAPair(byte premier)
		=> premier is >= PremierTypePair and <= DernierTypePair;

	/// <summary>True pour une famille serveur non chiffrée.</summary>
	public static bool EstServeur(byte premier)
		=> premier is >= PremierTypeServeur and <= DernierTypeServeur;

	/// <summary>True pour les types pair à pair connus.</summary>
	public static bool EstTypeConnu(byte type)
		=> type is >= 32 and (<= 39 or 41 or 42);

	/// <summary>True pour le type vidéo claire.</summary>
	public static bool EstVideoClaire(byte type) => type == (byte)TypeDatagramme.VideoClaire;

	/// <summary>Lit le champ connexion (offset 1) du datagramme, ou faux si la trame n'est pas un datagramme pair à pair complet.</summary>
	public static bool TryLireConnexion(ReadOnlySpan<byte> datagramme, out uint connexion)
	{
		if (datagramme.IsEmpty || !EstPairAPair(datagramme[0])
			|| datagramme.Length < (EstVideoClaire(datagramme[0]) ? MinVideoClaireBytes : SurcoutBytes))
		{
			connexion = 0;
			return false;
		}

		connexion = BinaryPrimitives.ReadUInt32LittleEndian(datagramme[1..]);
		return true;
	}

	/// <summary>Écrit l'en-tête en clair de 13 octets (type, connexion, numéro) dans la destination.</summary>
	public static void EcrireEnTete(Span<byte> destination, TypeDatagramme type, uint connexion, ulong numero)
	{
		destination[0] = (byte)type;
		BinaryPrimitives.WriteUInt32LittleEndian(destination[1..], connexion);
		BinaryPrimitives.WriteUInt64LittleEndian(destination[5..], numero);
	}
	/// <summary>Écrit le nonce AEAD de 12 octets : <see cref="NonceMarqueur"/>, sens, 0, 0, numéro LE 8.</summary>
	public static void EcrireNonce(Span<byte> destination, byte sens, ulong numero)
	{
		destination[0] = NonceMarqueur;
		destination[1] = sens;
		destination[2] = 0;
		destination[3] = 0;
		BinaryPrimitives.WriteUInt64LittleEndian(destination[4..], numero);
	}
}
