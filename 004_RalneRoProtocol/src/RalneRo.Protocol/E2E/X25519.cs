using System.Numerics;

namespace RalneRo.Protocol.E2E;

/// <summary>
/// Fonction X25519 (RFC 7748) et projection Elligator2 sur curve25519 (RFC 9380, §6.7.1).
/// La multiplication scalaire est celle de BouncyCastle ; les coordonnées u font 32 octets
/// little-endian.
/// </summary>
public static class X25519
{
    /// <summary>Taille des scalaires et des coordonnées u.</summary>
    public const int Taille = 32;

    /// <summary>Premier du corps : 2^255 - 19.</summary>
    private static readonly BigInteger P = (BigInteger.One << 255) - 19;

    /// <summary>Coefficient A de curve25519 (v² = u³ + A·u² + u).</summary>
    private const int A = 486662;

    /// <summary>Clé publique : X25519(clé privée, 9).</summary>
    public static byte[] GetPublicKey(byte[] priv32)
    {
        VerifierTaille(priv32, nameof(priv32));
        var publique = new byte[Taille];
        Org.BouncyCastle.Math.EC.Rfc7748.X25519.ScalarMultBase(priv32, publique);
        return publique;
    }

    /// <summary>X25519(clé privée, u) : le scalaire est borné, le bit de poids fort de u ignoré
    /// (RFC 7748 §5). Un résultat nul n'est pas refusé ici : l'appelant le vérifie.</summary>
    public static byte[] ComputeSharedSecret(byte[] priv, ReadOnlySpan<byte> u)
    {
        VerifierTaille(priv, nameof(priv));
        if (u.Length != Taille)
            throw new ArgumentException($"La coordonnée u fait {Taille} octets.", nameof(u));
        var secret = new byte[Taille];
        Org.BouncyCastle.Math.EC.Rfc7748.X25519.ScalarMult(priv, u, secret);
        return secret;
    }

    /// <summary>
    /// Projette un haché SHA-512 sur curve25519 par Elligator2 et renvoie la coordonnée u du point.
    /// Comme le générateur CPace, l'élément du corps est tiré des 32 premiers octets, lus en
    /// little-endian, bit 255 effacé.
    /// </summary>
    /// <remarks>Calcul sur <see cref="BigInteger"/>, pas en temps constant.</remarks>
    public static byte[] Elligator2(byte[] sha512Hash64)
    {
        ArgumentNullException.ThrowIfNull(sha512Hash64);
        if (sha512Hash64.Length != 64)
            throw new ArgumentException("Le haché SHA-512 fait 64 octets.", nameof(sha512Hash64));

        byte[] octets = sha512Hash64[..Taille];
        octets[31] &= 0x7F;
        BigInteger r = new BigInteger(octets, isUnsigned: true) % P;

        // tv1 = Z·r² avec Z = 2 ; inv0(0) = 0, d'où tv1 = -1 ramené à 0.
        BigInteger tv1 = 2 * r * r % P;
        if (tv1 == P - 1) tv1 = 0;

        // x1 = -A / (1 + tv1), g(x1) = x1³ + A·x1² + x1.
        BigInteger x1 = (P - A) * BigInteger.ModPow(tv1 + 1, P - 2, P) % P;
        BigInteger gx1 = ((x1 * x1 + A * x1 + 1) % P) * x1 % P;

        // x2 = -x1 - A, où g(x2) = tv1·g(x1) : on garde x1 si g(x1) est un carré.
        BigInteger x = EstCarre(gx1) ? x1 : (2 * P - x1 - A) % P;

        var u = new byte[Taille];
        x.TryWriteBytes(u, out _, isUnsigned: true, isBigEndian: false);
        return u;
    }

    /// <summary>Critère d'Euler : a^((p-1)/2) vaut 1 pour un carré non nul.</summary>
    private static bool EstCarre(BigInteger a)
        => a.IsZero || BigInteger.ModPow(a, (P - 1) / 2, P).IsOne;

    private static void VerifierTaille(byte[] cle, string nom)
    {
        ArgumentNullException.ThrowIfNull(cle, nom);
        if (cle.Length != Taille)
            throw new ArgumentException($"La clé privée fait {Taille} octets.", nom);
    }
}
