using System.Security.Cryptography;

namespace RalneRo.Protocol.E2E;

/// <summary>
/// Paire de clés X25519 (ECDH). La clé privée brute est effacée au <see cref="Dispose"/> ; l'import et l'export
/// passent par un format PKCS#8 fixe de 48 octets.
/// </summary>
public sealed class X25519KeyPair : IDisposable
{
    /// <summary>OID X25519 (RFC 8410).</summary>
    public const string CurveOid = "1.3.101.110";

    /// <summary>En-tête PKCS#8 d'une clé X25519 sans attributs ni clé publique imbriquée : SEQUENCE ( version 0,
    /// AlgorithmIdentifier id-X25519, OCTET STRING(OCTET STRING[32]) ), soit 16 + 32 octets.</summary>
    private static readonly byte[] Pkcs8Header =
    [
        0x30, 0x2e, 0x02, 0x01, 0x00, 0x30, 0x05, 0x06, 0x03, 0x2b, 0x65, 0x6e, 0x04, 0x22, 0x04, 0x20,
    ];

    public const int KeySize = 32;
    public const int Pkcs8Size = 48;

    /// <summary>Clé privée brute ; null après Dispose.</summary>
#pragma warning disable CA1508 // `_privateKey is null` est possible après Dispose.
    private byte[]? _privateKey;

#pragma warning restore CA1508

    /// <summary>
    /// The array is owned from here on and is zeroed on Dispose, so callers must not reuse it.
    /// PublicKey is computed once and stays readable after Dispose.
    /// </summary>
    private X25519KeyPair(byte[] privateKeyRaw)
    {
        _privateKey = privateKeyRaw;
        PublicKey = X25519.GetPublicKey(privateKeyRaw);
    }

    /// <summary>Clé publique brute (32 octets).</summary>
    public byte[] PublicKey { get; }

    /// <summary>Génère une nouvelle paire depuis le CSPRNG du système (<see cref="RandomNumberGenerator"/>).</summary>
    public static X25519KeyPair Generate()
    {
        byte[] privateKey = new byte[KeySize];
        RandomNumberGenerator.Fill(privateKey);
        return new X25519KeyPair(privateKey);
    }

    /// <summary>Importe une clé privée au format PKCS#8 (48 octets, en-tête X25519 fixe) ; tout autre format est
    /// rejeté.</summary>
    public static X25519KeyPair ImportPrivateKey(ReadOnlySpan<byte> pkcs8)
    {
        // Only this exact 48-byte layout is accepted. PKCS#8 encodings with attributes or an
        // embedded public key are rejected even when they hold a valid key.
        if (pkcs8.Length != Pkcs8Size || !pkcs8[..Pkcs8Header.Length].SequenceEqual(Pkcs8Header))
        {
            throw new CryptographicException($"PKCS#8 X25519 attendu ({Pkcs8Size} octets, en-tête 1.3.101.110).");
        }

        // ToArray copies the key, so zeroing on Dispose never touches the caller's buffer and the
        // caller's buffer cannot alter the key.
        return new X25519KeyPair(pkcs8[Pkcs8Header.Length..].ToArray());
    }

    /// <summary>Accord ECDH brut (32 octets) : les deux côtés obtiennent la même valeur.</summary>
    public byte[] DeriveRawSecretAgreement(ReadOnlySpan<byte> otherPublicKeyRaw) =>
        X25519.ComputeSharedSecret(ThrowIfDisposed(), otherPublicKeyRaw);

    /// <summary>Exporte la clé privée au format PKCS#8 (48 octets). La clé privée sort en clair.</summary>
    public byte[] ExportPrivateKeyPkcs8()
    {
        // After Dispose this throws ObjectDisposedException instead of exporting a zeroed key.
        byte[] raw = ThrowIfDisposed();

        byte[] pkcs8 = new byte[Pkcs8Size];
        Pkcs8Header.CopyTo(pkcs8, 0);
        raw.CopyTo(pkcs8.AsSpan(Pkcs8Header.Length));
        // The returned array holds the private key in clear and is not zeroed by Dispose; the
        // caller must clear it.
        return pkcs8;
    }

    private byte[] ThrowIfDisposed() =>
        _privateKey ?? throw new ObjectDisposedException(nameof(X25519KeyPair));

    public void Dispose()
    {
        // The null check makes repeated Dispose calls harmless.
        if (_privateKey is not null)
        {
            CryptographicOperations.ZeroMemory(_privateKey);
            _privateKey = null;
        }
    }
}
