using System.Security.Cryptography;
using System.Text;
using RalneRo.Host.Service.MiseAJour;
using RalneRo.Protocol.MiseAJour;
using Xunit;

namespace RalneRo.Tests.Service;

public class DecisionMiseAJourTests
{
    [Theory]
    [InlineData("1.2.3+abcdef", "1.2.4", true, false, false, null, "Installer", "installation")]
    [InlineData("1.2.3", "1.2.3", true, false, false, null, "Rien", "a-jour")]
    [InlineData("1.2.3", "1.2.2", true, true, false, null, "Rien", "a-jour")]
    [InlineData("1.2.3", null, true, true, false, null, "Rien", "a-jour")]
    [InlineData("1.2.3", "1.10.0", true, false, true, null, "Attendre", "attente-inactivite")]
    [InlineData("1.2.3", "1.2.4", false, false, false, null, "Proposer", "disponible")]
    [InlineData("1.2.3", "1.2.4", false, true, false, null, "Installer", "installation")]
    [InlineData("1.2.3", "1.2.4", false, true, true, null, "Attendre", "attente-inactivite")]
    [InlineData("1.2.3", "1.2.4", true, false, false, "1.2.4", "Bloquer", "echec")]
    [InlineData("1.2.3", "1.2.4", true, true, false, "1.2.4", "Installer", "installation")]
    [InlineData("1.2.3", "1.2.5", true, false, false, "1.2.4", "Installer", "installation")]
    public void Decider_selon_versions_politique_occupation_et_echec(
        string courante, string? publiee, bool majAuto, bool demande, bool occupe, string? enEchec,
        string action, string phase)
    {
        var manifeste = publiee is null ? null : new ManifesteMiseAJour { Produit = "RalneRo", Version = publiee };

        var decision = DecisionMiseAJour.Decider(
            DecisionMiseAJour.VersionSansCommit(courante), manifeste, majAuto, demande, occupe, enEchec);

        Assert.Equal(action, decision.ToString());
        Assert.Equal(phase, DecisionMiseAJour.Phase(decision));
    }

    [Fact]
    public void Occupe_ne_compte_que_les_activites_fraiches_et_les_illisibles()
    {
        var maintenant = new DateTime(2026, 1, 1, 12, 0, 0, DateTimeKind.Utc);
        var libre = new ActiviteAgent();
        var controle = new ActiviteAgent { Controleurs = 1 };
        var sortante = new ActiviteAgent { SessionsSortantes = 1 };

        Assert.False(DecisionMiseAJour.Occupe([], maintenant));
        Assert.False(DecisionMiseAJour.Occupe([(maintenant.AddSeconds(-5), libre)], maintenant));
        Assert.True(DecisionMiseAJour.Occupe([(maintenant.AddSeconds(-5), libre), (maintenant.AddSeconds(-30), controle)], maintenant));
        Assert.True(DecisionMiseAJour.Occupe([(maintenant.AddSeconds(-5), sortante)], maintenant));
        Assert.False(DecisionMiseAJour.Occupe([(maintenant.AddMinutes(-5), controle)], maintenant));
        Assert.True(DecisionMiseAJour.Occupe([(maintenant, null)], maintenant));
    }

    [Fact]
    public void Manifeste_signe_par_une_autre_cle_que_la_cle_integree_est_refuse()
    {
        byte[] manifeste = Encoding.UTF8.GetBytes(
            """{"produit":"RalneRo","version":"9.9.9","fichiers":[{"nom":"RalneRo-9.9.9-x64.msi","architecture":"x64","sha256":"""
            + $"\"{new string('a', 64)}\",\"taille\":1}}]}}");
        using var autreCle = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var enveloppe = new EnveloppeMiseAJour
        {
            Manifeste = Convert.ToBase64String(manifeste),
            Signature = Convert.ToBase64String(
                autreCle.SignData(manifeste, HashAlgorithmName.SHA256, DSASignatureFormat.Rfc3279DerSequence)),
        };

        // Le même manifeste est bien formé : seule la clé fait la différence.
        Assert.NotNull(VerificationMiseAJour.Verifier(enveloppe, autreCle.ExportSubjectPublicKeyInfo()));
        Assert.Null(VerificationMiseAJour.Verifier(enveloppe));
    }
}
