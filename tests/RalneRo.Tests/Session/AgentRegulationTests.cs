using RalneRo.Host.Session.Streaming;
using RalneRo.Protocol;
using Xunit;

namespace RalneRo.Tests.Session;

/// <summary>Régulation de l'agent : la qualité JPEG suit le coût des images, le débit vidéo suit les pertes rapportées.</summary>
public sealed class AgentRegulationTests
{
    [Fact]
    public void En_JPEG_la_qualite_baisse_quand_les_images_coutent_trop_puis_remonte()
    {
        var regulation = new VideoRegulation { DureeCooldown = TimeSpan.Zero };
        var periode = TimeSpan.FromSeconds(1.0 / regulation.Fps);

        var baisse = regulation.MesurerFrame(periode * 2);
        Assert.Equal(VideoRegulation.DefautQualite - 10, baisse?.Quality);

        for (int i = 0; i < 10; i++) regulation.MesurerFrame(TimeSpan.Zero);
        Assert.Equal(VideoRegulation.DefautQualite, regulation.Qualite);
    }

    [Fact]
    public void En_video_le_debit_baisse_sous_les_pertes_rapportees_puis_revient_au_nominal()
    {
        var regulation = new VideoRegulation();
        regulation.DefinirCodec("h264");
        long nominal = regulation.DebitVideoBits;
        var adaptation = new AdaptationDebit();
        var instant = DateTime.UtcNow;

        // 20 % d'images perdues chez un contrôleur, un autre sans perte : le plus mal servi décide.
        Assert.Null(adaptation.Rapporter("b", new RapportReceptionMessage(100, 0, 30), instant));
        var facteur = adaptation.Rapporter("a", new RapportReceptionMessage(80, 20, 30), instant);
        var accuse = regulation.DefinirFacteurAdaptation(facteur!.Value);
        Assert.Equal(80, accuse?.AdaptationPct);
        Assert.True(regulation.DebitVideoBits < nominal);

        // Sans perte, remontée par paliers après l'attente, jusqu'au nominal.
        double? dernier = null;
        for (int s = 1; s <= 30 && dernier != 1.0; s++)
            if (adaptation.Rapporter("a", new RapportReceptionMessage(100, 0, 30), instant.AddSeconds(s)) is { } f)
                regulation.DefinirFacteurAdaptation((dernier = f).Value);
        Assert.Equal(1.0, dernier);
        Assert.Equal(nominal, regulation.DebitVideoBits);
    }
}
