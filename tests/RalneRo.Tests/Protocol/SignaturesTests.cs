using System.Security.Cryptography;
using RalneRo.Protocol.Comptes;
using RalneRo.Protocol.Relais;
using Xunit;

namespace RalneRo.Tests.Protocol;

/// <summary>Un artefact signé par une autre clé que la clé officielle embarquée est refusé, même
/// sous le kid officiel ; la même signature passe avec la clé du test, preuve que seule la clé
/// décide.</summary>
public class SignaturesTests
{
    private static readonly DateTimeOffset Maintenant = DateTimeOffset.UtcNow;
    private const string Relais = "https://relais.exemple.test";

    [Fact]
    public void Jeton_de_droits_d_une_autre_cle_refuse()
    {
        using var cle = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var jeton = JetonSigne.SignerDroits(42, 2, Relais, Maintenant, cle, JetonSigne.KidOfficiel);

        Assert.Null(JetonSigne.Verifier(jeton, TypeJeton.Droits, Relais, Maintenant));
        Assert.NotNull(JetonSigne.Verifier(jeton, TypeJeton.Droits, Relais, Maintenant, ClesDe(cle)));
    }

    [Fact]
    public void Licence_d_une_autre_cle_refusee()
    {
        using var cle = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var licence = LicenceSignee.Signer(DroitsLicence.GratuitParDefaut, 42, Maintenant, cle, JetonSigne.KidOfficiel);

        Assert.Null(LicenceSignee.Verifier(licence, Maintenant));
        Assert.NotNull(LicenceSignee.Verifier(licence, Maintenant, ClesDe(cle)));
    }

    [Fact]
    public void Liste_de_relais_d_une_autre_cle_refusee()
    {
        using var cle = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var liste = ListeRelais.Signer([new EntreeListeRelais { Url = Relais, Accepte = true }], true, Maintenant, cle, JetonSigne.KidOfficiel);

        Assert.Null(ListeRelais.Verifier(liste, Maintenant));
        Assert.NotNull(ListeRelais.Verifier(liste, Maintenant, ClesDe(cle)));
    }

    [Fact]
    public void Jeton_altere_ou_expire_refuse()
    {
        using var cle = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var cles = ClesDe(cle);
        var jeton = JetonSigne.SignerDroits(42, 2, Relais, Maintenant, cle, "test");
        var parties = jeton.Split('.');
        var altere = string.Join('.', parties[0], parties[1], parties[2] + "A", parties[3]);

        Assert.Null(JetonSigne.Verifier(altere, TypeJeton.Droits, Relais, Maintenant, cles));
        Assert.Null(JetonSigne.Verifier(jeton, TypeJeton.Droits, "https://autre.exemple.test", Maintenant, cles));
        Assert.Null(JetonSigne.Verifier(jeton, TypeJeton.Droits, Relais, Maintenant.AddHours(1), cles));
    }

    private static Dictionary<string, string> ClesDe(ECDsa cle) => new()
    {
        [JetonSigne.KidOfficiel] = Convert.ToBase64String(cle.ExportSubjectPublicKeyInfo()),
        ["test"] = Convert.ToBase64String(cle.ExportSubjectPublicKeyInfo()),
    };
}
