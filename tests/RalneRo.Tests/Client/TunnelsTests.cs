using Xunit;
using System.Net;
using System.Net.Sockets;
using System.Text;
using Microsoft.Extensions.Logging.Abstractions;
using RalneRo.Controller.Client.Tunnels;
using RalneRo.Protocol;

namespace RalneRo.Tests.Client;

public sealed class TunnelsTests
{
    private static DataMessage Transit(DataMessage message) =>
        DataMessage.TryRead(message.ToByteArray(), out var lu) ? lu : throw new InvalidDataException(message.Type.ToString());

    [Theory]
    [InlineData(SensTunnel.LocalVersDistant)]
    [InlineData(SensTunnel.DistantVersLocal)]
    public async Task Un_tunnel_TCP_porte_les_octets_dans_les_deux_sens(SensTunnel sens)
    {
        using var controleur = new SessionTunnels(RoleTunnels.Controleur, NullLogger.Instance);
        using var hote = new SessionTunnels(RoleTunnels.Hote, NullLogger.Instance) { Autorises = true };
        controleur.Attacher((m, voie) => hote.Recevoir(Transit(m), voie == VoieTunnel.Datagramme));
        hote.Attacher((m, voie) => controleur.Recevoir(Transit(m), voie == VoieTunnel.Datagramme));

        var service = new TcpListener(IPAddress.Loopback, 0);
        service.Start();
        var portService = (ushort)((IPEndPoint)service.LocalEndpoint).Port;
        controleur.Ajouter(new DefinitionTunnel(sens, ProtocoleTunnel.Tcp, "127.0.0.1", 0, "127.0.0.1", portService));
        var tunnel = Assert.Single(controleur.Instantane());
        Assert.True(tunnel.Actif, tunnel.Etat);

        using var client = new TcpClient();
        await client.ConnectAsync(IPAddress.Loopback, tunnel.PortEffectif);
        using var servi = await service.AcceptTcpClientAsync().WaitAsync(TimeSpan.FromSeconds(10));
        await client.GetStream().WriteAsync(Encoding.ASCII.GetBytes("ping"));
        Assert.Equal("ping", await LireAsync(servi.GetStream(), 4));
        await servi.GetStream().WriteAsync(Encoding.ASCII.GetBytes("pong!"));
        Assert.Equal("pong!", await LireAsync(client.GetStream(), 5));
        service.Stop();
    }

    [Fact]
    public void Un_hote_qui_n_autorise_pas_les_tunnels_refuse_l_ecoute_distante()
    {
        using var controleur = new SessionTunnels(RoleTunnels.Controleur, NullLogger.Instance);
        using var hote = new SessionTunnels(RoleTunnels.Hote, NullLogger.Instance);
        controleur.Attacher((m, voie) => hote.Recevoir(Transit(m), voie == VoieTunnel.Datagramme));
        hote.Attacher((m, voie) => controleur.Recevoir(Transit(m), voie == VoieTunnel.Datagramme));

        controleur.Ajouter(new DefinitionTunnel(SensTunnel.DistantVersLocal, ProtocoleTunnel.Tcp, "", 0, "127.0.0.1", 80));

        var tunnel = Assert.Single(controleur.Instantane());
        Assert.False(tunnel.Actif);
        Assert.Contains("n'autorise pas", tunnel.Etat);
        Assert.Throws<ArgumentException>(() => controleur.Ajouter(
            new DefinitionTunnel(SensTunnel.LocalVersDistant, ProtocoleTunnel.Tcp, "pas une ip", 0, "127.0.0.1", 80)));
    }

    private static async Task<string> LireAsync(NetworkStream flux, int octets)
    {
        var tampon = new byte[octets];
        await flux.ReadExactlyAsync(tampon).AsTask().WaitAsync(TimeSpan.FromSeconds(10));
        return Encoding.ASCII.GetString(tampon);
    }
}
