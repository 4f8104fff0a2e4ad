using Xunit;
using System.Net;
using RalneRo.Controller.Core.Machines;
using RalneRo.Protocol.Decouverte;

namespace RalneRo.Tests.Core;

/// <summary>Le client REST des machines contre un relais et contre le serveur local d'un poste.</summary>
public sealed class MachineListClientTests
{
    private const string Machine = """
        {"machineId":"123456789","name":"Bureau","version":"1.0","os":"Linux","online":true,
         "monitorsCount":1,"controllers":0,"memeReseau":true}
        """;

    [Fact]
    public async Task ListeLesMachinesEtObtientLeJetonViewerDuRelais()
    {
        using var relais = new ServeurBoucle(r => r.Url!.AbsolutePath switch
        {
            "/api/machines" => (200, $"[{Machine}]"),
            "/api/machines/123456789/token-viewer" => (200, """{"token":"jeton-relais"}"""),
            "/api/machines/987654321/token-viewer" =>
                (429, """{"code":"limite-sessions","erreur":"Une session à la fois."}"""),
            _ => (404, """{"erreur":"Introuvable"}"""),
        });
        var client = new MachineListClient();
        var ct = TestContext.Current.CancellationToken;

        var machines = await client.ListerMachinesAsync(relais.Url, ["123456789", "pas-un-id"], ct);
        Assert.Equal("Bureau", Assert.Single(machines).Name);
        Assert.True(machines[0].MemeReseau);
        Assert.Equal("/api/machines?ids=123456789", relais.Requetes[0].Chemin);

        Assert.Equal("jeton-relais", await client.ObtenirJetonViewerAsync(relais.Url, "123456789", ct, "droits", "prise"));
        Assert.Equal(("Bearer droits", "prise"), (relais.Requetes[1].Autorisation, relais.Requetes[1].Prise));

        var refus = await Assert.ThrowsAsync<ApiServeurException>(
            () => client.ObtenirJetonViewerAsync(relais.Url, "987654321", ct));
        Assert.True(refus.EstLimiteSessions && refus.EstRateLimited);
        Assert.Equal("Une session à la fois.", refus.MessageServeur);
        Assert.Null(await client.EtatMachineAsync(relais.Url, "111111111", ct));
    }

    [Fact]
    public async Task SeConnecteAuPosteParSonAdresseSurLeReseauLocal()
    {
        // Le serveur local d'un poste (AccesLocal) : /api/poste, puis un jeton viewer « jeton ».
        using var poste = new ServeurBoucle(r => r.Url!.AbsolutePath switch
        {
            AccesLocal.RoutePoste => (200, """{"machineId":"123456789","name":"Salon","os":"Linux","version":"1.0"}"""),
            "/api/machines/123456789/token-viewer" => (200, """{"jeton":"jeton-local"}"""),
            _ => (404, """{"erreur":"Introuvable"}"""),
        });
        var client = new MachineListClient();
        var ct = TestContext.Current.CancellationToken;
        var port = new Uri(poste.Url).Port;

        Assert.True(AccesLocal.TryLireAdresse($"127.0.0.1:{port}", out var url));
        var info = await client.PosteLocalAsync(url, ct);
        Assert.Equal(new PosteLocalInfo("123456789", "Salon", "Linux", "1.0"), info);
        Assert.Equal("jeton-local", await client.ObtenirJetonViewerAsync(url, info!.MachineId, ct));
        Assert.Equal($"ws://127.0.0.1:{port}/ws/machines/123456789/viewer?token=jeton-local",
            MachineListClient.UrlWebSocket(url, info.MachineId, "jeton-local").ToString());

        // Personne à l'adresse, ou un serveur qui n'est pas un poste : null, pas d'exception.
        using var autre = new ServeurBoucle(_ => (404, "{}"));
        Assert.Null(await client.PosteLocalAsync(autre.Url, ct));
        var libre = new System.Net.Sockets.TcpListener(IPAddress.Loopback, 0);
        libre.Start();
        var portLibre = ((IPEndPoint)libre.LocalEndpoint).Port;
        libre.Stop();
        Assert.Null(await client.PosteLocalAsync($"http://127.0.0.1:{portLibre}", ct));
    }
}
