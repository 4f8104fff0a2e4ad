using System.IO.Pipes;
using System.Text;
using Xunit;
using RalneRo.Host.Session;
using RalneRo.Host.Session.Identity;
using RalneRo.Host.Session.Interface;

namespace RalneRo.Tests.Session;

/// <summary>Le canal local entre la fenêtre et l'agent : le client <see cref="HoteLocalTuyau"/> face à
/// un agent qui parle le contrat (une ligne JSON par message) sur un tuyau nommé.</summary>
public sealed class CanalLocalTests
{
    private static readonly TimeSpan Delai = TimeSpan.FromSeconds(10);

    [Fact]
    public async Task RequeteEtReponseAPresLaBienvenue()
    {
        var nom = "ralnero-test-" + Guid.NewGuid().ToString("N");
        await using var agent = new NamedPipeServerStream(nom, PipeDirection.InOut, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
        using var client = new HoteLocalTuyau(new OptionsClientInterface { NomTuyau = nom });
        await agent.WaitForConnectionAsync().WaitAsync(Delai);
        var lecteur = new LecteurLignes(agent, ContratInterface.TailleMaxLigne);
        using var ecrivain = new EcrivainLignes(agent);

        var bonjour = ContratInterface.Decoder((await lecteur.LireAsync(default))!, out _);
        Assert.Equal(("bonjour", VersionApplication.Courte), (bonjour!.T, bonjour.VersionExe));
        var etat = new HostState { MachineId = "123456789", MachineName = "Poste", MotDePasseDpapi = "mgsk1:protege" };
        await ecrivain.EcrireAsync(new MessageInterface
        {
            T = "bienvenue", DossierEtat = "/etat", Etat = ContratInterface.SansSecrets(etat), Instantane = InstantaneHote.Vide,
        }, default);
        await Attendre(() => client.Disponible);
        Assert.Equal(("Poste", ContratInterface.SecretRetire, "/etat"), (client.Etat.MachineName, client.Etat.MotDePasseDpapi, client.DossierEtat));

        var code = client.GenererMotDePasseTemporaireAsync();
        var requete = ContratInterface.Decoder((await lecteur.LireAsync(default))!, out _)!;
        Assert.Equal(("req", "genererCode"), (requete.T, requete.M));
        await ecrivain.EcrireAsync(new MessageInterface { T = "rep", Id = requete.Id, Ok = true, Texte = "K7M2P9QX" }, default);
        Assert.Equal("K7M2P9QX", await code.WaitAsync(Delai));

        var refusee = client.DefinirMotDePasseFixeAsync("court");
        requete = ContratInterface.Decoder((await lecteur.LireAsync(default))!, out _)!;
        Assert.Equal("court", requete.Texte);
        await ecrivain.EcrireAsync(new MessageInterface { T = "rep", Id = requete.Id, Ok = false, Erreur = "Mot de passe trop court." }, default);
        var erreur = await Assert.ThrowsAsync<HoteLocalException>(() => refusee.WaitAsync(Delai));
        Assert.Equal("Mot de passe trop court.", erreur.Message);
    }

    [Fact]
    public async Task UnAgentDUneAutreVersionDuCanalEstSignale()
    {
        var nom = "ralnero-test-" + Guid.NewGuid().ToString("N");
        await using var agent = new NamedPipeServerStream(nom, PipeDirection.InOut, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
        using var client = new HoteLocalTuyau(new OptionsClientInterface { NomTuyau = nom });
        await agent.WaitForConnectionAsync().WaitAsync(Delai);
        await new LecteurLignes(agent, ContratInterface.TailleMaxLigne).LireAsync(default);

        await agent.WriteAsync("{\"V\":2,\"T\":\"bienvenue\"}\n"u8.ToArray());

        await Attendre(() => client.VersionIncompatible);
        Assert.False(client.Disponible);
        Assert.Contains("version 2", client.MotifIncompatibilite);
        await Assert.ThrowsAsync<HoteLocalException>(() => client.RevoquerMotDePasseTemporaireAsync());
    }

    [Fact]
    public async Task UneLigneTropLongueEstRefuseeDesDeuxCotes()
    {
        var flux = new MemoryStream(Encoding.UTF8.GetBytes("{\"V\":1}\n" + new string('x', 64) + "\n"));
        var lecteur = new LecteurLignes(flux, 32);
        Assert.NotNull(await lecteur.LireAsync(default));
        await Assert.ThrowsAsync<LigneTropLongueException>(() => lecteur.LireAsync(default));

        var sortie = new MemoryStream();
        using var ecrivain = new EcrivainLignes(sortie);
        await Assert.ThrowsAsync<LigneTropLongueException>(() =>
            ecrivain.EcrireAsync(new MessageInterface { T = "rep", Texte = new string('x', ContratInterface.TailleMaxLigne) }, default));
        Assert.Equal(0, sortie.Length);
    }

    private static async Task Attendre(Func<bool> condition)
    {
        for (var debut = DateTime.UtcNow; !condition(); await Task.Delay(20))
            Assert.True(DateTime.UtcNow - debut < Delai, "condition jamais remplie");
    }
}
