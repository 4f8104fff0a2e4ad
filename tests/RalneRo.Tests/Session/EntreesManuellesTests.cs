using Xunit;
using RalneRo.Host.Session.Lanceur.Sources;

namespace RalneRo.Tests.Session;

/// <summary>Les entrées ajoutées à la main au Salon : ce qui est refusé, et la numérotation.</summary>
public sealed class EntreesManuellesTests
{
    [Theory]
    [InlineData(" ", "/usr/bin/true", null, null, "nom")]
    [InlineData("Jeu", null, null, null, "programme à lancer ou son adresse")]
    [InlineData("Jeu", "/usr/bin/true", "steam://rungameid/570", null, "pas les deux")]
    [InlineData("Jeu", "jeux/jeu.exe", null, null, "chemin complet")]
    [InlineData("Jeu", null, "rungameid/570", null, "Adresse")]
    [InlineData("Jeu", null, "file:///usr/bin/true", null, "Adresse")]
    [InlineData("Jeu", null, "steam://rungameid/570", "images/jeu.png", "image")]
    [InlineData("Jeu", null, "steam://rungameid/570", null, null)]
    public void Refus(string nom, string? programme, string? adresse, string? jaquette, string? motif)
    {
        var entree = new EntreeManuelle { Nom = nom, Programme = programme, Adresse = adresse, Jaquette = jaquette };

        var refus = EntreesManuelles.Refus(entree);

        if (motif is null)
            Assert.Null(refus);
        else
        {
            Assert.Contains(motif, refus);
            Assert.Throws<ArgumentException>(() => EntreesManuelles.AvecAjout([], entree, out _));
        }
    }

    [Fact]
    public void UnAjoutPrendLeNumeroSuivantLePlusGrand()
    {
        var chemin = EntreesManuelles.Chemin(Directory.CreateTempSubdirectory("ralnero-entrees-").FullName);
        var jeu = new EntreeManuelle { Nom = "Jeu", Adresse = "steam://rungameid/570" };
        var liste = EntreesManuelles.AvecAjout([], jeu, out _);
        liste = EntreesManuelles.AvecAjout(liste, jeu, out _);
        liste = EntreesManuelles.SansEntree(liste, 1);
        File.WriteAllText(chemin, EntreesManuelles.Serialiser(liste));

        EntreesManuelles.AvecAjout(EntreesManuelles.Lire(chemin), jeu, out var ajoutee);

        Assert.Equal(3, ajoutee.Id);
        Assert.Empty(EntreesManuelles.Lire(chemin + ".absent"));
    }
}
