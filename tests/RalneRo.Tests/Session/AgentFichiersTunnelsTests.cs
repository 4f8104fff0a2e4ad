using System.Net;
using System.Net.Sockets;
using System.Text;
using RalneRo.Controller.Client;
using RalneRo.Controller.Client.Fichiers;
using RalneRo.Controller.Client.Tunnels;
using RalneRo.Protocol;
using RalneRo.Protocol.Comptes;
using Xunit;

namespace RalneRo.Tests.Session;

/// <summary>Fichiers et tunnels de l'hôte, servis par l'agent à une session contrôleur par le relais.</summary>
public sealed class AgentFichiersTunnelsTests
{
    private static ControllerSession Session(AgentDeTest agent) =>
        new(ControleRelais.Url, agent.MachineId, [AgentDeTest.MotDePasse])
        {
            Droits = DroitsLicence.GratuitParDefaut with { Options = [OptionsLicence.Fichiers, OptionsLicence.Tunnels] },
        };

    [Fact]
    public async Task Un_fichier_de_l_hote_est_liste_puis_rapatrie()
    {
        var distant = Directory.CreateTempSubdirectory("ralnero-hote-fichiers-").FullName;
        var local = Directory.CreateTempSubdirectory("ralnero-controleur-fichiers-").FullName;
        File.WriteAllText(Path.Combine(distant, "note.txt"), "bonjour de l'hôte");
        using var agent = new AgentDeTest(ControleRelais.Url);
        await using var session = Session(agent);
        await AgentDeTest.AttendreQueAsync(() => session.FichiersDisponibles);

        var liste = await session.Fichiers.ListerAsync(distant);
        var bilan = await session.Fichiers.TelechargerAsync([Path.Combine(distant, "note.txt")], local,
            ConflitFichier.Remplacer, false, null, CancellationToken.None).WaitAsync(AgentDeTest.Delai);

        Assert.Contains(liste.Entrees, e => e.Nom == "note.txt");
        Assert.Equal(EtatFinTransfert.Termine, bilan.Etat);
        Assert.Equal("bonjour de l'hôte", File.ReadAllText(Path.Combine(local, "note.txt")));
    }

    [Fact]
    public async Task Un_tunnel_TCP_joint_un_service_de_l_hote()
    {
        using var service = new TcpListener(IPAddress.Loopback, 0);
        service.Start();
        _ = Task.Run(async () =>
        {
            using var client = await service.AcceptTcpClientAsync();
            var flux = client.GetStream();
            var tampon = new byte[64];
            int lus = await flux.ReadAsync(tampon);
            await flux.WriteAsync(tampon.AsMemory(0, lus));
            await Task.Delay(1000);
        });
        using var agent = new AgentDeTest(ControleRelais.Url);
        await using var session = Session(agent);
        await AgentDeTest.AttendreQueAsync(() => session.TunnelsDisponibles);

        session.Tunnels.Ajouter(new DefinitionTunnel(SensTunnel.LocalVersDistant, ProtocoleTunnel.Tcp,
            "127.0.0.1", 0, "127.0.0.1", (ushort)((IPEndPoint)service.LocalEndpoint).Port));
        using var entree = new TcpClient();
        await entree.ConnectAsync(IPAddress.Loopback, Assert.Single(session.Tunnels.Instantane()).PortEffectif);
        await entree.GetStream().WriteAsync(Encoding.ASCII.GetBytes("ping"));
        var echo = new byte[4];
        await entree.GetStream().ReadExactlyAsync(echo).AsTask().WaitAsync(AgentDeTest.Delai);

        Assert.Equal("ping", Encoding.ASCII.GetString(echo));
    }
}
