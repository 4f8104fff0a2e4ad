using Xunit;
using RalneRo.Controller.Core.Reglages;
using RalneRo.Controller.Core.Session;
using RalneRo.Protocol.Comptes;

namespace RalneRo.Tests.Core;

/// <summary>Réglages du contrôleur, préréglages de flux et choix du codec sous la licence gratuite.</summary>
public sealed class ReglagesTests
{
    [Fact]
    public void LesReglagesSontSauvesPuisRelus()
    {
        var dossier = Directory.CreateTempSubdirectory("ralnero-reglages-").FullName;
        var etat = new ControllerState
        {
            ServeurUrl = "http://127.0.0.1:9",
            Serveurs = [new ProfilServeur("Maison", "http://127.0.0.1:9")],
            Theme = ThemeApparence.Sombre,
            ToujoursRelais = true,
            CodecVideo = "h264",
        };
        new ReglagesStore(dossier).Sauvegarder(etat);

        var relu = new ReglagesStore(dossier).Charger();
        Assert.Equal(etat.ServeurUrl, relu.ServeurUrl);
        Assert.Equal(etat.Serveurs, relu.Serveurs);
        Assert.Equal((etat.Theme, etat.ToujoursRelais, etat.CodecVideo), (relu.Theme, relu.ToujoursRelais, relu.CodecVideo));

        File.WriteAllText(Path.Combine(dossier, ControllerState.NomFichier), "{ illisible");
        Assert.Equal("auto", new ReglagesStore(dossier).Charger().CodecVideo);
        Assert.Equal(dossier, ControllerStateDirectories.Resoudre(dossier, "/ailleurs"));
        Assert.Equal(Path.Combine("/appdata", "RalneRo"), ControllerStateDirectories.Resoudre(" ", "/appdata"));
    }

    [Fact]
    public void LaLicenceGratuiteBorneModeEtDebitSansToucherLeCodec()
    {
        var gratuit = DroitsLicence.GratuitParDefaut;
        var demande = new ReglagesConnexion(new ProfilFlux("ultra120", 800, "h265"), new ProfilFlux("gris", 3, "inconnu"))
        {
            SourisJeu = "Relative",
        };

        var limite = demande.Limiter(gratuit);

        Assert.Equal(new ProfilFlux("fluide", 200, "h265"), limite.Standard);
        Assert.Equal(new ProfilFlux("fluide", 0, "auto"), limite.Jeu);
        Assert.True(limite.SourisJeuRelative);
        Assert.False(ControllerPresets.Permis(ControllerPresets.ParCle("ultra"), gratuit));
        var ultra = new ProfilFlux("ultra", 0, "auto");
        Assert.Equal(ControllerPresets.Defaut, ReglagesFlux.PresetApplicable(ultra, accuseRecu: true, ultraAutorise: false));
        Assert.True(ReglagesFlux.PresetApplicable(ultra, accuseRecu: false, ultraAutorise: false).EstUltra);
    }

    [Fact]
    public void LesDecodeursMettentLeChoixEnTeteEtFinissentParJpeg()
    {
        var locaux = new[] { "h264", "h265", "vp9" };

        var ordre = ChoixCodecs.Decodeurs("h265", locaux);
        Assert.Equal("h265", ordre[0]);
        Assert.Equal("jpeg", ordre[^1]);
        Assert.Contains("h264", ordre);
        Assert.DoesNotContain("vp9", ordre);
        Assert.Equal(["jpeg"], ChoixCodecs.Decodeurs("jpeg", locaux));
        Assert.Equal("jpeg", ChoixCodecs.Decodeurs("av1", [])[^1]);
        Assert.Equal(ChoixCodecs.Auto, ChoixCodecs.Normaliser("av2"));
    }
}
