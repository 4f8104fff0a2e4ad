using Xunit;
using RalneRo.Controller.Core.Nouveautes;

namespace RalneRo.Tests.Core;

/// <summary>Les notes de version montrées après une mise à jour.</summary>
public sealed class NouveautesTests
{
    [Fact]
    public void LesNotesDeCetteVersionSontMontreesUneFoisApresUneMiseAJour()
    {
        var notes = NotesVersion.Toutes;
        Assert.NotEmpty(notes);
        Assert.All(notes, n => Assert.NotEmpty(NotesVersion.Preparer(n, NotesVersion.PlateformeCourante).Lignes));

        // Installation neuve : rien à annoncer.
        var neuve = new SuiviNouveautes(Directory.CreateTempSubdirectory("ralnero-neuf-").FullName);
        Assert.Empty(neuve.PrendreAMontrer(notes, NotesVersion.PlateformeCourante));

        // Poste déjà installé, mis à jour : la version courante, une seule fois.
        var dossier = Directory.CreateTempSubdirectory("ralnero-maj-").FullName;
        File.WriteAllText(Path.Combine(dossier, "controller.json"), "{}");
        var suivi = new SuiviNouveautes(dossier);
        var montrees = suivi.PrendreAMontrer(notes, NotesVersion.PlateformeCourante);
        Assert.Equal(NotesVersion.PlusRecente(notes), Assert.Single(montrees).Id);
        Assert.Empty(new SuiviNouveautes(dossier).PrendreAMontrer(notes, NotesVersion.PlateformeCourante));
    }

    [Fact]
    public void LesNotesSeFiltrentParPlateformeEtSeBornent()
    {
        var catalogue = NotesVersion.Lire("""
            {"notes":[
              {"id":"2026-01-01","elements":[{"genre":"correctif","texte":"Ancien"}]},
              {"id":"2026-03-01","elements":[
                {"genre":"nouveauté","texte":"Manette","plateformes":["android"]},
                {"genre":"technique"},{"genre":"technique","domaine":""},{"genre":"sécurité","texte":"détail"}]},
              {"id":"2026-05-01","elements":[{"genre":"inconnu","texte":"?"}]}
            ]}
            """);

        var montrees = NotesVersion.AMontrer(catalogue, "2026-01-01", installationExistante: true, "linux");
        var mars = Assert.Single(montrees);
        Assert.Equal("1er mars 2026", mars.Date);
        Assert.Equal([(GenreNouveaute.Securite, NotesVersion.TexteSecurite), (GenreNouveaute.Technique, NotesVersion.TexteTechniqueGeneral)],
            mars.Lignes.Select(l => (l.Genre, l.Texte)));
        Assert.Equal("Manette", NotesVersion.AMontrer(catalogue, "2026-01-01", true, "android")[0].Lignes[0].Texte);
    }
}
