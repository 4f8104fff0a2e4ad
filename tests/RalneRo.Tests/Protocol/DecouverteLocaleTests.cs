using System.Net;
using RalneRo.Protocol.Decouverte;
using Xunit;

namespace RalneRo.Tests.Protocol;

public class DecouverteLocaleTests
{
    [Fact]
    public void Recherche_et_reponse_relues()
    {
        const ulong nonce = 0x0102030405060708;
        var recherche = DecouverteLocale.EcrireRecherche(nonce);
        Assert.True(DecouverteLocale.LireRecherche(recherche, out var nonceLu));
        Assert.Equal(nonce, nonceLu);

        var reponse = DecouverteLocale.EcrireReponse(nonceLu, new ReponseDecouverte("123456789", "  Salon\u0007 télé ", "linux", "1.0.0", 1));
        var lue = DecouverteLocale.LireReponse(reponse);
        Assert.NotNull(lue);
        Assert.Equal(nonce, lue.Value.nonce);
        Assert.Equal(new ReponseDecouverte("123456789", "Salon télé", "linux", "1.0.0", 1), lue.Value.reponse);
    }

    [Fact]
    public void Datagrammes_hors_format_refuses()
    {
        var recherche = DecouverteLocale.EcrireRecherche(1);
        recherche[^1] = 1; // bourrage non nul
        Assert.False(DecouverteLocale.LireRecherche(recherche, out _));
        Assert.False(DecouverteLocale.LireRecherche(DecouverteLocale.EcrireRecherche(1)[..63], out _));

        var reponse = DecouverteLocale.EcrireReponse(1, new ReponseDecouverte("123456789", "Poste", "linux", "1.0.0"));
        Assert.Null(DecouverteLocale.LireReponse(reponse[..^1]));  // chaîne tronquée
        Assert.Null(DecouverteLocale.LireReponse([.. reponse, 0]));  // octet en trop
        reponse[14] = (byte)'x';                                    // ID non numérique
        Assert.Null(DecouverteLocale.LireReponse(reponse));
        Assert.Throws<ArgumentException>(() =>
            DecouverteLocale.EcrireReponse(1, new ReponseDecouverte("12345", "Poste", "linux", "1.0.0")));
    }

    [Theory]
    [InlineData("192.168.1.20", true)]
    [InlineData("::ffff:10.0.0.5", true)]
    [InlineData("203.0.113.9", true)]   // dans le réseau déclaré
    [InlineData("198.51.100.9", false)]
    public void Reponse_reservee_aux_sources_locales(string source, bool admise)
    {
        var reseaux = new[] { (IPAddress.Parse("203.0.113.0"), 24) };
        Assert.Equal(admise, DecouverteLocale.SourceAdmise(IPAddress.Parse(source), reseaux));
    }
}
