using System.Security.Cryptography;
using Xunit;
using RalneRo.Protocol.Control;
using RalneRo.Protocol.E2E;

namespace RalneRo.Tests.E2E;

public class E2EHandshakeTests
{
    private const string MachineId = "123456789";

    /// <summary>Poignée de main complète, les messages passant par leur forme e2e-* comme sur le relais.</summary>
    private static (SecureChannel Controleur, SecureChannel Agent) Poignee(string motControleur, string motAgent)
    {
        using var controleur = E2EHandshake.StartController(motControleur, MachineId);
        using var agent = E2EHandshake.StartAgent();
        Assert.True(E2EOfferMessage.From(controleur.CreateOfferMessage()).TryUnpack(out var offre));
        Assert.True(E2EAckMessage.From(agent.CreateAckMessage(offre, motAgent, MachineId)).TryUnpack(out var ack));
        Assert.True(E2EConfirmMessage.From(controleur.Complete(ack)).TryUnpack(out var confirm));
        agent.Complete(confirm);
        return (controleur.OpenChannel(), agent.OpenChannel());
    }

    private static byte[] Chiffrer(SecureChannel canal, FluxE2E flux, byte[] clair) => flux switch
    {
        FluxE2E.Principal => canal.Encrypt(clair),
        FluxE2E.Audio => canal.EncryptAudio(clair),
        FluxE2E.PressePapiers => canal.EncryptPressePapiers(clair),
        FluxE2E.Tunnels => canal.EncryptTunnel(clair),
        FluxE2E.TunnelsDatagrammes => canal.EncryptTunnelDatagramme(clair),
        FluxE2E.Manette => canal.EncryptManette(clair),
        FluxE2E.Micro => canal.EncryptMicro(clair),
        FluxE2E.Mesure => canal.EncryptMesure(clair),
        FluxE2E.Salon => canal.EncryptSalon(clair),
        _ => throw new ArgumentOutOfRangeException(nameof(flux)),
    };

    private static byte[] Dechiffrer(SecureChannel canal, byte[] paquet, out FluxE2E flux, out int perdues)
    {
        perdues = -1;
        flux = (FluxE2E)255;
        return canal.Decrypt(paquet, ref perdues, ref flux);
    }

    [Theory]
    [MemberData(nameof(TousLesFlux))]
    public void BonMotDePasse_LesDeuxCanauxSeComprennent(FluxE2E flux)
    {
        var (controleur, agent) = Poignee("secret", "secret");
        using (controleur)
        using (agent)
        {
            byte[] versAgent = Chiffrer(controleur, flux, [1, 2, 3]);
            Assert.Equal((byte)flux, versAgent[2]);
            Assert.Equal([1, 2, 3], Dechiffrer(agent, versAgent, out var fluxRecu, out var perdues));
            Assert.Equal((flux, 0), (fluxRecu, perdues));

            byte[] versControleur = Chiffrer(agent, flux, [4, 5]);
            Assert.Equal([4, 5], Dechiffrer(controleur, versControleur, out fluxRecu, out perdues));
            Assert.Equal((flux, 0), (fluxRecu, perdues));
        }
    }

    public static TheoryData<FluxE2E> TousLesFlux() => new(Enum.GetValues<FluxE2E>());

    [Fact]
    public void MauvaisMotDePasse_ConfirmationRefusee()
    {
        using var controleur = E2EHandshake.StartController("secret", MachineId);
        using var agent = E2EHandshake.StartAgent();
        var ack = agent.CreateAckMessage(controleur.CreateOfferMessage(), "autre", MachineId);

        Assert.Throws<E2EAuthenticationException>(() => controleur.Complete(ack));
        Assert.Throws<InvalidOperationException>(() => controleur.OpenChannel());
    }

    [Fact]
    public void CompteurRejoueOuEnArriere_Refuse_TrouCompte()
    {
        var (controleur, agent) = Poignee("secret", "secret");
        using (controleur)
        using (agent)
        {
            byte[] premier = controleur.Encrypt([1]);
            _ = controleur.Encrypt([2]);
            byte[] troisieme = controleur.Encrypt([3]);

            Dechiffrer(agent, premier, out _, out _);
            Dechiffrer(agent, troisieme, out _, out var perdues);
            Assert.Equal(1, perdues);
            Assert.Throws<E2ECompteurAncienException>(() => Dechiffrer(agent, troisieme, out _, out _));
            Assert.Throws<E2ECompteurAncienException>(() => Dechiffrer(agent, premier, out _, out _));
        }
    }

    // Octet altéré : sens, flux, compteur, chiffré, étiquette.
    [Theory]
    [InlineData(1)]
    [InlineData(2)]
    [InlineData(5)]
    [InlineData(12)]
    [InlineData(-1)]
    public void EnveloppeAlteree_Refusee(int position)
    {
        var (controleur, agent) = Poignee("secret", "secret");
        using (controleur)
        using (agent)
        {
            byte[] paquet = controleur.EncryptAudio([1, 2, 3]);
            paquet[position < 0 ? paquet.Length + position : position] ^= 0x01;

            var ex = Assert.ThrowsAny<CryptographicException>(() => Dechiffrer(agent, paquet, out _, out _));
            Assert.IsNotType<E2ECompteurAncienException>(ex);
        }
    }
}
