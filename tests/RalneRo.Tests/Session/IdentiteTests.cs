using System.Security.Cryptography;
using Xunit;
using RalneRo.Controller.Core.Carnet;
using RalneRo.Host.Session.Identity;
using RalneRo.Protocol.Decouverte;

namespace RalneRo.Tests.Session;

/// <summary>L'identité de l'hôte (<c>--print-id</c>, <c>--mot-de-passe</c>) : créée une fois, relue
/// telle quelle, ses secrets protégés au repos par la clé du dossier d'état.</summary>
public sealed class IdentiteTests
{
    private static string Dossier() => Directory.CreateTempSubdirectory("ralnero-etat-").FullName;

    [Fact]
    public void EtatCreePuisReluAvecSaCleProtegee()
    {
        var dossier = Dossier();
        string id;
        byte[] publique;
        using (var identite = new HostIdentity(new HostStateStore(dossier)))
        {
            id = identite.MachineId;
            publique = identite.CleMachine().PublicKey;
            Assert.True(DecouverteLocale.EstIdValide(id));
            Assert.Equal(identite.MachineKeyPubBase64, Convert.ToBase64String(publique));
        }

        using var relue = new HostIdentity(new HostStateStore(dossier));
        Assert.Equal(id, relue.MachineId);
        Assert.Equal(publique, relue.CleMachine().PublicKey);
        var json = File.ReadAllText(Path.Combine(dossier, HostStateStore.NomFichier));
        Assert.StartsWith(ProtectionCleFichier.Prefixe, relue.Etat.MachineKeyPriveDpapi);
        Assert.DoesNotContain(Convert.ToBase64String(relue.CleMachine().ExportPrivateKeyPkcs8()), json);
    }

    [Fact]
    public void MotDePassePoseEtVerifie()
    {
        var dossier = Dossier();
        using (var identite = new HostIdentity(new HostStateStore(dossier)))
            identite.DefinirMotDePasseFixe("cheval-batterie-agrafe");

        using var relue = new HostIdentity(new HostStateStore(dossier));
        Assert.True(relue.MotDePasseFixeDefini);
        Assert.Equal(["cheval-batterie-agrafe"], relue.CandidatsMotDePasse());
        Assert.DoesNotContain("cheval-batterie-agrafe", File.ReadAllText(Path.Combine(dossier, HostStateStore.NomFichier)));
    }

    [Fact]
    public void UneCleRemplaceeRendLesSecretsIllisiblesSansChangerLIdentite()
    {
        var dossier = Dossier();
        string id;
        using (var identite = new HostIdentity(new HostStateStore(dossier)))
        {
            id = identite.MachineId;
            identite.DefinirMotDePasseFixe("secret");
        }
        File.WriteAllBytes(Path.Combine(dossier, ProtectionCleFichier.NomFichier), RandomNumberGenerator.GetBytes(32));

        using var relue = new HostIdentity(new HostStateStore(dossier));
        Assert.Equal(id, relue.MachineId);
        Assert.Null(relue.MotDePasseFixe);
        Assert.Empty(relue.CandidatsMotDePasse());
        Assert.Throws<CryptographicException>(() => relue.CleMachine());
    }

    [Fact]
    public void UnEtatIllisibleNEstJamaisRemplace()
    {
        var dossier = Dossier();
        var chemin = Path.Combine(dossier, HostStateStore.NomFichier);
        File.WriteAllText(chemin, "{ pas du json");

        var magasin = new HostStateStore(dossier);
        Assert.Throws<InvalidDataException>(() => magasin.ChargerOuCreer());
        Assert.Null(magasin.ChargerSansCreer());
        Assert.Equal("{ pas du json", File.ReadAllText(chemin));
    }

    [Fact]
    public void DeuxAuteursNEcrasentQueCeQuIlsOntChange()
    {
        var dossier = Dossier();
        using var fenetre = new HostIdentity(new HostStateStore(dossier));
        using var agent = new HostIdentity(new HostStateStore(dossier));

        fenetre.AppliquerEtEnregistrer(fenetre.Etat with { PressePapiers = false });
        // L'agent part d'un état périmé : seul son propre changement est fusionné.
        agent.AppliquerEtEnregistrer(agent.Etat with { Tunnels = false });

        var disque = new HostStateStore(dossier).ChargerSansCreer()!;
        Assert.False(disque.PressePapiers);
        Assert.False(disque.Tunnels);
        Assert.Equal(disque, agent.Etat);
    }
}
