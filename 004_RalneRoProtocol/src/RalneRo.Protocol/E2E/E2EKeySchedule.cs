using System.Text;
using System.Buffers.Binary;
using System.Security.Cryptography;

namespace RalneRo.Protocol.E2E;

/// <summary>
/// Schéma de clés du chiffrement entre pairs : générateur CPace sur X25519,
/// clés de session par HKDF-SHA256 et marqueurs de confirmation AES-GCM.
/// <para>
/// Les éléments de longueur variable sont écrits en longueur sur 4 octets
/// little-endian puis octets.
/// </para>
/// </summary>
public static class E2EKeySchedule
{
    /// <summary>Taille des clés symétriques.</summary>
    public const int KeySize = 32;
    /// <summary>Taille du nonce AEAD.</summary>
    public const int AeadNonceSize = 12;
    /// <summary>Taille des marqueurs de confirmation.</summary>
    public const int TagSize = 16;

    /// <summary>Domaine <c>info</c> HKDF des clés de session.</summary>
    public static readonly byte[] HkdfInfo = "RalneRo.v2"u8.ToArray();
    /// <summary>Domaine du générateur CPace.</summary>
    public static readonly byte[] GeneratorDomain = "RalneRo-CPace-X25519-v2"u8.ToArray();

    /// <summary>Texte du marqueur de confirmation de l'agent.</summary>
    public static readonly byte[] ConfirmTextAgent = "RalneRo-Confirm-A"u8.ToArray();
    /// <summary>Texte du marqueur de confirmation du contrôleur.</summary>
    public static readonly byte[] ConfirmTextController = "RalneRo-Confirm-C"u8.ToArray();

    /// <summary>Clés unidirectionnelles dérivées du secret partagé.</summary>
    /// <param name="KeyControllerToAgent">Clé des trames contrôleur vers agent.</param>
    /// <param name="KeyAgentToController">Clé des trames agent vers contrôleur.</param>
    public readonly record struct SessionKeys(
        byte[] KeyControllerToAgent,
        byte[] KeyAgentToController);

    /// <summary>
    /// Générateur CPace dérivé du mot de passe, de l'identifiant de machine et du
    /// nonce contrôleur.
    /// </summary>
    public static byte[] DeriveGenerator(string password, string machineId, ReadOnlySpan<byte> nonceController)
    {
        ArgumentNullException.ThrowIfNull(password);
        ArgumentNullException.ThrowIfNull(machineId);
        // The 16-byte nonce length reuses the TagSize constant, which is also 16.
        if (nonceController.Length != TagSize)
            throw new ArgumentException("Le nonce contrôleur fait 16 octets.", nameof(nonceController));

        using var stream = new MemoryStream();
        // The domain is written raw. Password, machine id and nonce each get a 4-byte length
        // prefix, so shifting bytes between fields changes the input. For example, "abc" becomes
        // 03 00 00 00 61 62 63.
        stream.Write(GeneratorDomain);
        EcrireLv(stream, Encoding.UTF8.GetBytes(password));
        EcrireLv(stream, Encoding.UTF8.GetBytes(machineId));
        EcrireLv(stream, nonceController);
        // Haché SHA-512 de la chaîne du générateur, projeté sur la courbe par Elligator2.
        return X25519.Elligator2(SHA512.HashData(stream.ToArray()));
    }

    /// <summary>
    /// Clés de session dérivées du secret brut <c>K</c>, des clés publiques des deux
    /// pairs, de l'identifiant de machine et des nonces de la poignée de main.
    /// </summary>
    public static SessionKeys DeriveSessionKeys(
        ReadOnlySpan<byte> sharedSecret,
        ReadOnlySpan<byte> controllerPublicKey,
        ReadOnlySpan<byte> agentPublicKey,
        string machineId,
        ReadOnlySpan<byte> nonceController,
        ReadOnlySpan<byte> nonceAgent)
    {
        if (sharedSecret.Length != KeySize || controllerPublicKey.Length != KeySize ||
            agentPublicKey.Length != KeySize)
            throw new ArgumentException($"K, YC et YA font {KeySize} octets.", nameof(sharedSecret));
        if (nonceController.Length != TagSize || nonceAgent.Length != TagSize)
            throw new ArgumentException("Les nonces du handshake font 16 octets.", nameof(nonceController));
        ArgumentNullException.ThrowIfNull(machineId);

        // info HKDF : domaine, clés publiques des deux pairs, identifiant de machine.
        using var entree = new MemoryStream();
        // The domain and both 32-byte public keys have fixed lengths and are written raw. Only the
        // machine id needs a length prefix.
        entree.Write(HkdfInfo);
        entree.Write(controllerPublicKey);
        entree.Write(agentPublicKey);
        EcrireLv(entree, Encoding.UTF8.GetBytes(machineId));

        // salt : nonce contrôleur puis nonce agent.
        var salt = new byte[KeySize];
        // The salt is 32 bytes: the controller nonce fills bytes 0–15 and the agent nonce fills
        // bytes 16–31. Both peers must use this order.
        nonceController.CopyTo(salt.AsSpan(0, TagSize));
        nonceAgent.CopyTo(salt.AsSpan(TagSize));

        // Les deux clés de trafic sortent ensemble d'une même dérivation de 64 octets.
        var okm = new byte[64];
        HKDF.DeriveKey(HashAlgorithmName.SHA256, sharedSecret,
            okm, salt, entree.ToArray());

        // Bytes 0–31 form the controller-to-agent key and bytes 32–63 the agent-to-controller key.
        // The range operator copies each half into its own array.
        return new SessionKeys(okm[..KeySize], okm[KeySize..]);
    }

    private static void EcrireLv(Stream flux, ReadOnlySpan<byte> valeur)
    {
        Span<byte> longueur = stackalloc byte[4];
        BinaryPrimitives.WriteUInt32LittleEndian(longueur, (uint)valeur.Length);
        flux.Write(longueur);
        flux.Write(valeur);
    }

    /// <summary>Nonce du marqueur de confirmation.</summary>
    public static byte[] ConfirmNonce() => new byte[AeadNonceSize];

    /// <summary>
    /// Marqueur de confirmation : étiquette AES-GCM d'un message vide, avec
    /// <paramref name="associatedData"/> comme données associées. Sous Android, elle
    /// est calculée par <see cref="GmacManuel"/>.
    /// </summary>
    public static byte[] ComputeConfirmTag(byte[] key, ReadOnlySpan<byte> associatedData)
    {
        // On Android the tag comes from GmacManuel instead of AesGcm. Both paths must give the
        // same 16 bytes, or a tag made on one platform fails on the other.
        if (System.OperatingSystem.IsAndroid())
            return GmacManuel(key, ConfirmNonce(), associatedData);

        var tag = new byte[TagSize];
        using var aes = new AesGcm(key, TagSize);
        // With empty plaintext and ciphertext, the only output is the tag over the associated
        // data.
        aes.Encrypt(ConfirmNonce(), [], [], tag, associatedData);
        return tag;
    }

    /// <summary>
    /// GMAC AES-GCM calculé à la main : étiquette d'un message vide sous le nonce
    /// donné, sur les données associées.
    /// </summary>
    internal static byte[] GmacManuel(byte[] key, ReadOnlySpan<byte> nonce12, ReadOnlySpan<byte> associatedData)
    {
        using var aes = Aes.Create();
        aes.Key = key;
        // H, the GHASH key, is the AES encryption of a zero block.
        var bloc = aes.EncryptEcb(new byte[TagSize], PaddingMode.None);

        var hHaut = BinaryPrimitives.ReadUInt64BigEndian(bloc);
        var hBas = BinaryPrimitives.ReadUInt64BigEndian(bloc.AsSpan(8));

        // GHASH(H, ad, {}) — le chiffré est vide, donc le bloc de longueurs
        // garde sa seconde moitié à zéro.
        ulong yHaut = 0, yBas = 0;
        Span<byte> bloc16 = stackalloc byte[TagSize];
        // The associated data is cut into 16-byte blocks, and the last partial block is
        // zero-padded. For example, 17 bytes give two blocks, followed by the length block.
        for (var off = 0; off < associatedData.Length; off += TagSize)
        {
            bloc16.Clear();
            associatedData.Slice(off, Math.Min(TagSize, associatedData.Length - off)).CopyTo(bloc16);
            MultiplierGhash(ref yHaut, ref yBas, bloc16, hHaut, hBas);
        }
        bloc16.Clear();
        // Lengths are in bits: 17 bytes of associated data put 136 in the first half. The
        // ciphertext length in the second half stays 0.
        BinaryPrimitives.WriteUInt64BigEndian(bloc16, (ulong)associatedData.Length * 8);
        MultiplierGhash(ref yHaut, ref yBas, bloc16, hHaut, hBas);

        // Étiquette de l'entrée vide sous J0 = nonce || 1, masquée par GHASH.
        var j0 = new byte[TagSize];
        nonce12.CopyTo(j0);
        // With a 12-byte nonce, the counter block J0 is the nonce followed by a 32-bit counter
        // equal to 1.
        j0[15] = 1;
        var masque = aes.EncryptEcb(j0, PaddingMode.None);
        BinaryPrimitives.WriteUInt64BigEndian(masque,
            BinaryPrimitives.ReadUInt64BigEndian(masque) ^ yHaut);
        BinaryPrimitives.WriteUInt64BigEndian(masque.AsSpan(8),
            BinaryPrimitives.ReadUInt64BigEndian(masque.AsSpan(8)) ^ yBas);
        return masque;
    }

    private static void MultiplierGhash(ref ulong yHaut, ref ulong yBas,
        ReadOnlySpan<byte> x, ulong hHaut, ulong hBas)
    {
        // Multiplication GF(2^128) de GCM sur deux mots de 64 bits big-endian ;
        // constante de réduction R = 0xe1 suivi de 120 bits nuls.
        const ulong reduction = 0xe100000000000000;
        ulong xh = yHaut ^ BinaryPrimitives.ReadUInt64BigEndian(x);
        ulong xb = yBas ^ BinaryPrimitives.ReadUInt64BigEndian(x.Slice(8));
        ulong zH = 0, zB = 0, vH = hHaut, vB = hBas;
        for (var i = 0; i < 128; i++)
        {
            // Bits are read most significant first. GCM's bit 0 is the top bit of the high word.
            var bit = i < 64 ? (xh >> (63 - i)) & 1 : (xb >> (127 - i)) & 1;
            if (bit != 0) { zH ^= vH; zB ^= vB; }
            var lsb = (vB & 1) != 0;
            vB = (vB >> 1) | (vH << 63);
            vH >>= 1;
            // Shifting right multiplies by x in GCM's reflected bit order. A bit shifted out of
            // the low end is folded back in with R.
            if (lsb) vH ^= reduction;
        }
        yHaut = zH;
        yBas = zB;
    }

    /// <summary>Vrai si le marqueur fourni correspond, comparaison en temps constant.</summary>
    public static bool VerifyConfirmTag(byte[] key, ReadOnlySpan<byte> associatedData, ReadOnlySpan<byte> tag)
    {
        // A tag of any other length returns false before reaching AesGcm or the fixed-time
        // comparison.
        if (tag.Length != TagSize) return false;

        if (System.OperatingSystem.IsAndroid())
        {
            // Sous Android : recalcul manuel puis comparaison en temps constant.
            var attendu = GmacManuel(key, ConfirmNonce(), associatedData);
            return CryptographicOperations.FixedTimeEquals(attendu, tag);
        }

        try
        {
            using var aes = new AesGcm(key, TagSize);
            // Decrypt throws a CryptographicException when the tag does not match. That is the
            // only failure mapped to false.
            aes.Decrypt(ConfirmNonce(), [], tag, [], associatedData);
            return true;
        }
        catch (CryptographicException)
        {
            return false;
        }
    }
}
