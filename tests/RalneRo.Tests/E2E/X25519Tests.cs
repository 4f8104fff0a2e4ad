using System.Numerics;
using Xunit;
using RalneRo.Protocol.E2E;

namespace RalneRo.Tests.E2E;

public class X25519Tests
{
    // RFC 7748 §5.2 : scalaire, u, résultat.
    [Theory]
    [InlineData("a546e36bf0527c9d3b16154b82465edd62144c0ac1fc5a18506a2244ba449ac4",
        "e6db6867583030db3594c1a424b15f7c726624ec26b3353b10a903a6d0ab1c4c",
        "c3da55379de9c6908e94ea4df28d084f32eccf03491c71f754b4075577a28552")]
    [InlineData("4b66e9d4d1b4673c5ad22691957d6af5c11b6421e0ea01d42ca4169e7918ba0d",
        "e5210f12786811d3f4b7959d0538ae2c31dbe7106fc03c3efc4cd549c715a493",
        "95cbde9476e8907d7aade45cb4b873f88b595a68799fa152e6f8f7647aac7957")]
    public void MultiplicationScalaire_VecteursRfc7748(string scalaire, string u, string attendu)
        => Assert.Equal(attendu, Convert.ToHexStringLower(
            X25519.ComputeSharedSecret(Convert.FromHexString(scalaire), Convert.FromHexString(u))));

    // RFC 7748 §6.1 : Alice et Bob obtiennent le même secret.
    [Fact]
    public void DiffieHellman_AliceEtBob_Rfc7748()
    {
        byte[] alice = Convert.FromHexString("77076d0a7318a57d3c16c17251b26645df4c2f87ebc0992ab177fba51db92c2a");
        byte[] bob = Convert.FromHexString("5dab087e624a8a4b79e17f8b83800ee66f3bb1292618b6fd1c2f8b27ff88e0eb");
        byte[] publiqueAlice = X25519.GetPublicKey(alice);
        byte[] publiqueBob = X25519.GetPublicKey(bob);

        Assert.Equal("8520f0098930a754748b7ddcb43ef75a0dbf3a0d26381af4eba4a98eaa9b4e6a", Convert.ToHexStringLower(publiqueAlice));
        Assert.Equal("de9edb7d7b7dc1b4d35b61c2ece435373f8343c85b78674dadfc7e146f882b4f", Convert.ToHexStringLower(publiqueBob));
        const string k = "4a5d9d5ba4ce2de1728e3bf480350f25e07e21c947d19e3376f09b3c1e161742";
        Assert.Equal(k, Convert.ToHexStringLower(X25519.ComputeSharedSecret(alice, publiqueBob)));
        Assert.Equal(k, Convert.ToHexStringLower(X25519.ComputeSharedSecret(bob, publiqueAlice)));
    }

    // RFC 9380, curve25519_XMD:SHA-512_ELL2_NU_ : u[0] (élément du corps) donne Q.x (grand-boutistes).
    [Theory]
    [InlineData("65d61dfa58cf932cd60f65f24739d1afe89442e4a3b2e6ea9d65b0865f148901",
        "1241e151a4da26769778a6c8aa5a219ff608c6c31bea49a0558487a102bf6355")]
    [InlineData("1393600fd74775f0d19a8ebd282b05349641a8b079c71030bf1bf370c41acef9",
        "25c758d9c7a11a43e72d3ddd7976458330fa9e37f63991457fac99a70253cfba")]
    public void Elligator2_VecteursRfc9380(string u, string qx)
    {
        // L'élément est lu en little-endian dans les 32 premiers octets du haché.
        var hache = new byte[64];
        BigInteger.Parse("0" + u, System.Globalization.NumberStyles.HexNumber)
            .TryWriteBytes(hache, out _, isUnsigned: true, isBigEndian: false);

        byte[] resultat = X25519.Elligator2(hache);

        Assert.Equal(qx, Convert.ToHexStringLower(resultat.Reverse().ToArray()));
    }
}
