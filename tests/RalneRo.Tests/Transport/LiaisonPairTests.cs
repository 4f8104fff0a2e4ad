using System.Collections.Concurrent;
using System.Net;
using System.Security.Cryptography;
using RalneRo.Protocol.Control;
using RalneRo.Protocol.E2E;
using RalneRo.Protocol.Transport;
using RalneRo.Transport;
using RalneRo.Transport.Simulation;
using Xunit;

namespace RalneRo.Tests.Transport;

/// <summary>
/// Deux bouts de <see cref="LiaisonPair"/> (contrôleur et hôte) montés comme le font le
/// contrôleur et l'hôte : secret de transport, prise, voie directe sur les candidats de l'autre.
/// </summary>
public sealed class LiaisonPairTests
{
    private const uint Connexion = 7;

    /// <summary>Un bout de liaison et ce qu'il a reçu.</summary>
    private sealed class Bout
    {
        public required LiaisonPair Liaison;
        public readonly ConcurrentQueue<byte[]> Recus = new();
        public readonly ConcurrentQueue<MessageVideo> Images = new();
    }

    private static (Bout controleur, Bout hote) Monter(IPrise priseControleur, IPrise priseHote,
        EndPoint pointControleur, EndPoint pointHote)
    {
        // Le secret vient des clés de session, comme E2EHandshake.ExportTransportSecret.
        byte[] secret = TransportKeySchedule.DeriveSecretTransport(
            RandomNumberGenerator.GetBytes(32), RandomNumberGenerator.GetBytes(32));
        Bout? c = null, h = null;
        c = new Bout { Liaison = new LiaisonPair(SecureChannelRole.Controller, secret, priseControleur, null,
            m => c!.Recus.Enqueue(m), new OptionsLiaison(), v => c!.Images.Enqueue(v)) };
        h = new Bout { Liaison = new LiaisonPair(SecureChannelRole.Agent, secret, priseHote, null,
            m => h!.Recus.Enqueue(m)) };
        Assert.True(c.Liaison.DemarrerDirect(Connexion, [Candidat(pointHote)]));
        Assert.True(h.Liaison.DemarrerDirect(Connexion, [Candidat(pointControleur)]));
        return (c, h);
    }

    private static CandidatInfo Candidat(EndPoint point) => new()
    {
        Type = "local", Adresse = ((IPEndPoint)point).Address.ToString(), Port = ((IPEndPoint)point).Port,
    };

    private static async Task AttendreAsync(Func<bool> condition, int secondes)
    {
        var limite = DateTime.UtcNow.AddSeconds(secondes);
        while (!condition())
        {
            Assert.True(DateTime.UtcNow < limite, "délai dépassé");
            await Task.Delay(20, TestContext.Current.CancellationToken);
        }
    }

    /// <summary>Enveloppe E2E factice : l'octet 2 porte le flux, qui choisit la voie.</summary>
    private static byte[] Enveloppe(FluxE2E flux, int numero, int taille)
    {
        var e = new byte[taille];
        e[2] = (byte)flux;
        BitConverter.TryWriteBytes(e.AsSpan(3), numero);
        return e;
    }

    /// <summary>Envoie les messages fiables du contrôleur ; la marque de route passe « par le WebSocket ».</summary>
    private static async Task<byte[][]> EnvoyerFiablesAsync(Bout de, Bout vers, int nombre, int secondes)
    {
        await AttendreAsync(() => de.Liaison.Route == RouteLiaison.DirectUdp
            && vers.Liaison.Route == RouteLiaison.DirectUdp, 10);
        var envoyes = Enumerable.Range(0, nombre)
            .Select(i => Enveloppe(FluxE2E.PressePapiers, i, 8 + i * 97 % 3000)).ToArray();
        foreach (byte[] e in envoyes)
        {
            Assert.True(de.Liaison.Envoyer(e, c => { vers.Liaison.SurMarqueur(c); return null; }).Pris);
        }
        await AttendreAsync(() => vers.Recus.Count >= nombre, secondes);
        return envoyes;
    }

    [Fact(Timeout = 30000)]
    public async Task BoucleLocale_LivreLesMessagesFiablesDansLOrdreEtLesImages()
    {
        var priseC = new PriseUdp(new IPEndPoint(IPAddress.Loopback, 0));
        var priseH = new PriseUdp(new IPEndPoint(IPAddress.Loopback, 0));
        var (c, h) = Monter(priseC, priseH, priseC.PointLocal, priseH.PointLocal);
        await using var _c = c.Liaison;
        await using var _h = h.Liaison;

        byte[][] envoyes = await EnvoyerFiablesAsync(c, h, 100, 10);
        Assert.Equal(envoyes, h.Recus.ToArray());

        // Images de l'hôte : flux principal, voie vidéo fragmentée, reçues par le canal d'affichage ;
        // le débit réglé fait lisser l'envoi, qui attend alors sur AttentePrecise.
        h.Liaison.ReglerDebitVideo(800_000);
        var images = Enumerable.Range(0, 3).Select(i => Enveloppe(FluxE2E.Principal, i, 5000 + i)).ToArray();
        foreach (byte[] image in images)
        {
            Assert.True(h.Liaison.Envoyer(image, c2 => { c.Liaison.SurMarqueur(c2); return null; }).Pris);
        }
        await AttendreAsync(() => c.Images.Count >= images.Length, 10);
        Assert.Equal(images, c.Images.Select(m => m.Charge).ToArray());
        Assert.Empty(c.Recus);
    }

    [Fact(Timeout = 40000)]
    public async Task PriseAvecPertes_LivreToujoursLesMessagesFiablesDansLOrdre()
    {
        var udpC = new PriseUdp(new IPEndPoint(IPAddress.Loopback, 0));
        var udpH = new PriseUdp(new IPEndPoint(IPAddress.Loopback, 0));
        var (c, h) = Monter(new PriseAvecPertes(udpC, 0.2, 1), new PriseAvecPertes(udpH, 0.2, 2),
            udpC.PointLocal, udpH.PointLocal);
        await using var _c = c.Liaison;
        await using var _h = h.Liaison;

        byte[][] envoyes = await EnvoyerFiablesAsync(c, h, 200, 20);
        Assert.Equal(envoyes, h.Recus.ToArray());
    }

    [Theory(Timeout = 30000)]
    [InlineData(0.3, false)]
    [InlineData(0.0, true)]
    public async Task DatagrammesRejouesOuAlteres_SontRefusesEtLaLivraisonTient(double duplication, bool alterer)
    {
        var reseau = new ReseauSimule(99) { Duplication = duplication };
        int rang = 0;
        // Un datagramme pair à pair sur cinq arrive alors avec un octet du chiffré altéré.
        reseau.Intercepteur = (d, _, _) =>
        {
            if (alterer && d.Length > 30 && d[0] >= 32 && Interlocked.Increment(ref rang) % 5 == 0)
                d[20] ^= 0x5A;
            return d;
        };
        var pointC = new IPEndPoint(IPAddress.Parse("10.0.0.1"), 5000);
        var pointH = new IPEndPoint(IPAddress.Parse("10.0.0.2"), 5000);
        var (c, h) = Monter(reseau.CreerPrise(pointC), reseau.CreerPrise(pointH), pointC, pointH);
        await using var _c = c.Liaison;
        await using var _h = h.Liaison;

        byte[][] envoyes = await EnvoyerFiablesAsync(c, h, 100, 15);
        Assert.Equal(envoyes, h.Recus.ToArray());
        Assert.True(h.Liaison.Statistiques?.DatagrammesRejetes > 0);
    }
}
