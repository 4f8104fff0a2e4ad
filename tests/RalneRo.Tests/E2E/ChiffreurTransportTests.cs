using System.Security.Cryptography;
using Xunit;
using RalneRo.Protocol.E2E;
using RalneRo.Protocol.Transport;

namespace RalneRo.Tests.E2E;

public class ChiffreurTransportTests
{
    private const uint Connexion = 0x0A0B0C0D;

    private static (ChiffreurTransport Controleur, ChiffreurTransport Agent) Paire()
    {
        byte[] secret = TransportKeySchedule.DeriveSecretTransport(
            RandomNumberGenerator.GetBytes(32), RandomNumberGenerator.GetBytes(32));
        ClesTransport cles = TransportKeySchedule.DeriveClesConnexion(secret, Connexion);
        return (new ChiffreurTransport(cles, SecureChannelRole.Controller, Connexion),
            new ChiffreurTransport(cles, SecureChannelRole.Agent, Connexion));
    }

    [Fact]
    public void DatagrammeScelle_SOuvreChezLePair_UneSeuleFois()
    {
        var (controleur, agent) = Paire();
        using (controleur)
        using (agent)
        {
            _ = agent.Sceller(TypeDatagramme.Battement, [0]);
            byte[] datagramme = agent.Sceller(TypeDatagramme.Fiable, [7, 8, 9]);
            var corps = new byte[DatagrammeTransport.MaxCorpsBytes];

            Assert.Equal(DatagrammeTransport.SurcoutBytes + 3, datagramme.Length);
            Assert.True(controleur.TryOuvrir(datagramme, corps, out var type, out var longueur, out var numero));
            Assert.Equal((TypeDatagramme.Fiable, 3, 1UL), (type, longueur, numero));
            Assert.Equal([7, 8, 9], corps[..longueur]);
            Assert.False(controleur.TryOuvrir(datagramme, corps, out _, out _, out _));
            // Le sens est dans le nonce : un datagramme de l'agent ne s'ouvre pas chez l'agent.
            Assert.False(agent.TryOuvrir(agent.Sceller(TypeDatagramme.Fiable, [1]), corps, out _, out _, out _));
        }
    }

    // Octet altéré : type, connexion, numéro, corps, étiquette.
    [Theory]
    [InlineData(0)]
    [InlineData(1)]
    [InlineData(5)]
    [InlineData(13)]
    [InlineData(-1)]
    public void DatagrammeAltere_Refuse(int position)
    {
        var (controleur, agent) = Paire();
        using (controleur)
        using (agent)
        {
            byte[] datagramme = controleur.Sceller(TypeDatagramme.Fiable, [1, 2, 3]);
            byte[] altere = (byte[])datagramme.Clone();
            altere[position < 0 ? altere.Length + position : position] ^= 0x01;
            var corps = new byte[DatagrammeTransport.MaxCorpsBytes];

            Assert.False(agent.TryOuvrir(altere, corps, out _, out _, out _));
            Assert.True(agent.TryOuvrir(datagramme, corps, out _, out _, out _));
        }
    }
}
