using Xunit;
using RalneRo.Controller.Core.Salon;
using RalneRo.Protocol;

namespace RalneRo.Tests.Core;

/// <summary>Le Salon : grille de la bibliothèque et cache disque du catalogue.</summary>
public sealed class SalonTests
{
    private static readonly JeuSalon[] Catalogue =
    [
        new("steam-1", "Zelda", SourceJeu.Steam, DrapeauxJeu.Aucun, 300, 0),
        new("epic-1", "Alan Wake", SourceJeu.Epic, DrapeauxJeu.Aucun, 0, 0xCAFE),
        new("bureau", "Bureau", SourceJeu.Speciale, DrapeauxJeu.Aucun, 0, 0),
        new("steam-2", "Portal", SourceJeu.Steam, DrapeauxJeu.EnCours, 100, 0),
        new("gog-1", "Baldur", SourceJeu.Gog, DrapeauxJeu.Aucun, 200, 0),
    ];

    [Fact]
    public void LaGrilleTrieFiltreEtSeParcourt()
    {
        var grille = new NavigationGrille(colonnes: 2);
        grille.Remplacer(Catalogue);

        // Raccourcis en tête, le jeu en cours épinglé, puis les plus récents.
        Assert.Equal(["bureau", "steam-2", "steam-1", "gog-1", "epic-1"], grille.Elements.Select(j => j.Id));
        Assert.Equal(0, grille.Focus);
        Assert.False(grille.Deplacer(DirectionNavigation.Gauche));
        Assert.True(grille.Deplacer(DirectionNavigation.Droite));
        Assert.False(grille.Deplacer(DirectionNavigation.Droite));
        Assert.True(grille.Deplacer(DirectionNavigation.Bas));
        Assert.True(grille.Deplacer(DirectionNavigation.Bas)); // rangée incomplète : dernier élément
        Assert.Equal("epic-1", grille.JeuFocalise!.Id);
        Assert.False(grille.Deplacer(DirectionNavigation.Bas));

        grille.Tri = TriBibliotheque.Alphabetique;
        Assert.Equal("epic-1", grille.JeuFocalise!.Id);
        Assert.Equal(["bureau", "steam-2", "epic-1", "gog-1", "steam-1"], grille.Elements.Select(j => j.Id));

        Assert.Equal([SourceJeu.Steam, SourceJeu.Epic, SourceJeu.Gog], grille.SourcesPresentes);
        Assert.Equal(SourceJeu.Steam, grille.FiltreSuivant());
        Assert.Equal(["bureau", "steam-2", "steam-1"], grille.Elements.Select(j => j.Id));
        Assert.Null(grille.FiltreSuivant(-1));
        Assert.Equal(SourceJeu.Gog, grille.FiltreSuivant(-1));

        grille.Remplacer([Catalogue[0]]);
        Assert.Null(grille.Filtre);
    }

    [Fact]
    public void LeCacheGardeLeCatalogueEtLesJaquettesDuPoste()
    {
        var etat = Directory.CreateTempSubdirectory("ralnero-salon-").FullName;
        var cache = CacheBibliotheque.PourPoste("123456789", etat);
        Assert.Null(cache.LireCatalogue());

        cache.EcrireCatalogue(42, Catalogue);
        cache.EcrireJaquette(0xCAFE, [0xFF, 0xD8, 0xFF, 0xE0]);

        var relu = CacheBibliotheque.PourPoste("123456789", etat);
        var catalogue = relu.LireCatalogue();
        Assert.Equal(42u, catalogue!.Version);
        Assert.Equal(Catalogue, catalogue.Jeux);
        Assert.Equal([0xFF, 0xD8, 0xFF, 0xE0], relu.LireJaquette(Catalogue[1]));
        Assert.Empty(relu.JaquettesManquantes(Catalogue));
        Assert.Equal(1, relu.PurgerJaquettes([Catalogue[0]]));
        Assert.Null(relu.LireJaquette(0xCAFE));

        // Une seule entrée aberrante invalide le catalogue ; un id de poste hors charte est refusé.
        File.WriteAllText(relu.CheminCatalogue, File.ReadAllText(relu.CheminCatalogue).Replace("steam-1", "steam 1"));
        Assert.Null(relu.LireCatalogue());
        Assert.Throws<ArgumentException>(() => CacheBibliotheque.PourPoste("../123", etat));
    }
}
