using Xunit;
using RalneRo.Controller.Core.Carnet;
using RalneRo.Controller.Core.Comptes;
using RalneRo.Protocol.Comptes;

namespace RalneRo.Tests.Core;

/// <summary>Le compte : une licence non signée par les clés embarquées ne donne que l'offre gratuite.</summary>
public sealed class CompteTests
{
    private const string ToutPermis = """{"offre":"libre","sessionsSimultanees":0,"options":["ultra","manette"]}""";

    [Fact]
    public async Task SansLicenceSigneeLesDroitsRestentGratuitsEtLesJetonsDeRelaisSuivent()
    {
        var sessionMorte = false;
        using var serveur = new ServeurBoucle(r => r.Url!.AbsolutePath switch
        {
            "/api/comptes/droits" => (200, $$"""{"droits":{{ToutPermis}},"licence":"v1.fenleren1.e30.AAAA"}"""),
            "/api/comptes/connexion" => (200, $$"""{"jeton":"session","compte":{"id":7,"email":"a@b.c","nom":"A"},"droits":{{ToutPermis}},"licence":"v1.fenleren1.e30.AAAA"}"""),
            "/api/comptes/jeton-relais" => (200, """{"jeton":"droits-relais","expireUtc":"2099-01-01T00:00:00Z","prise":"ticket"}"""),
            "/api/comptes/moi" when sessionMorte => (401, """{"code":"jeton-invalide","erreur":"Session révoquée."}"""),
            _ => (404, "{}"),
        });
        var dossier = Directory.CreateTempSubdirectory("ralnero-compte-").FullName;
        var compte = new GestionCompte(dossier, protection: new ProtectionSecretsCleFichier(new ProtectionCleFichier(dossier)),
            serveurComptes: serveur.Url);
        var ct = TestContext.Current.CancellationToken;

        await compte.AssurerDroitsAsync(TimeSpan.FromSeconds(5), ct);
        Assert.Equal(DroitsLicence.GratuitParDefaut, compte.Droits);
        Assert.Same(ResultatJetonRelais.SansCompte, await compte.JetonRelaisAsync("https://relais.example", false, ct));

        await compte.ConnecterAsync("a@b.c", "mdp", ct);
        Assert.Equal(7, compte.Compte!.Id);
        Assert.Equal(DroitsLicence.GratuitParDefaut, compte.Droits);

        var premier = await compte.JetonRelaisAsync("https://relais.example", false, ct);
        var memorise = await compte.JetonRelaisAsync("https://relais.example", false, ct);
        var avecPoste = await compte.JetonRelaisAsync("https://relais.example", false, ct, "123456789");
        Assert.Equal(("droits-relais", "droits-relais", "ticket"), (premier.Jeton, memorise.Jeton, avecPoste.Prise));
        var demandes = serveur.Requetes.Where(q => q.Chemin.StartsWith("/api/comptes/jeton-relais")).ToList();
        Assert.Equal(2, demandes.Count);
        Assert.EndsWith("&poste=123456789", demandes[1].Chemin);
        Assert.Equal("Bearer session", demandes[1].Autorisation);

        sessionMorte = true;
        await compte.RafraichirAsync(ct);
        Assert.Null(compte.Compte);
        Assert.Equal(DroitsLicence.GratuitParDefaut, compte.Droits);
        Assert.Null(await new GestionCompte(dossier, serveurComptes: serveur.Url).SynchroniserCarnetAsync(new CarnetStore(dossier), ct));
    }
}
