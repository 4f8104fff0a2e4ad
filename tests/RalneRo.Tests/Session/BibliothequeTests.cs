using System.Text;
using SkiaSharp;
using Xunit;
using RalneRo.Host.Session.Lanceur;
using RalneRo.Host.Session.Lanceur.Sources;
using RalneRo.Host.Session.Linux;
using RalneRo.Protocol;

namespace RalneRo.Tests.Session;

/// <summary>La bibliothèque de l'hôte (<c>--bibliotheque</c>, Salon) lue dans un dossier Steam et un
/// fichier d'entrées manuelles faits par le test, avec les sources dans l'ordre de <c>SalonLinux</c>.</summary>
public sealed class BibliothequeTests
{
    [Fact]
    public void JeuxDeSteamEtDesEntreesAvecJaquettesReduites()
    {
        var racine = Directory.CreateTempSubdirectory("ralnero-bibliotheque-").FullName;
        var steam = Path.Combine(racine, "Steam");
        var autre = Path.Combine(racine, "Bibliotheque2");
        Ecrire(Path.Combine(steam, "steamapps", "libraryfolders.vdf"),
            $"\"libraryfolders\"\n{{\n\t\"0\"\n\t{{\n\t\t\"path\"\t\t\"{steam}\"\n\t}}\n\t\"1\"\n\t{{\n\t\t\"path\"\t\t\"{autre}\"\n\t}}\n}}\n");
        Ecrire(Path.Combine(steam, "steamapps", "appmanifest_570.acf"), Manifeste("570", "Dota 2", 4, "1700000000"));
        Ecrire(Path.Combine(autre, "steamapps", "appmanifest_620.acf"), Manifeste("620", "Portal 2", 4, "0"));
        Ecrire(Path.Combine(autre, "steamapps", "appmanifest_1245040.acf"), Manifeste("1245040", "Proton 8.0", 4, "0"));
        Ecrire(Path.Combine(autre, "steamapps", "appmanifest_440.acf"), Manifeste("440", "Team Fortress 2", 1026, "0"));
        Image(Path.Combine(steam, "appcache", "librarycache", "570_library_600x900.jpg"), 600, 900);
        var config = Path.Combine(steam, "userdata", "1234", "config");
        Directory.CreateDirectory(config);
        File.WriteAllBytes(Path.Combine(config, "shortcuts.vdf"), Raccourci(-559038737, "Mon émulateur", "\"/usr/bin/retroarch\""));

        var entrees = EntreesManuelles.AvecAjout([], new EntreeManuelle
        {
            Nom = "Jeu ajouté",
            Programme = "/usr/bin/true",
            Jaquette = Image(Path.Combine(racine, "paysage.png"), 800, 400),
        }, out _);
        File.WriteAllText(EntreesManuelles.Chemin(racine), EntreesManuelles.Serialiser(entrees));

        var bibliotheque = new BibliothequeHote(
            [new SourceSpeciale(() => true), new SourceSteam(steam), new SourceRaccourcisSteam(steam),
             new SourceManuelle(EntreesManuelles.Chemin(racine))],
            new Jaquettes(new ReductionJaquetteSkia()));
        bibliotheque.Actualiser();

        // Entrées spéciales et manuelles d'abord, dans leur ordre ; puis par titre. Ni outil, ni jeu non installé.
        Assert.Equal(["special:bureau", "special:steam", "manuel:1", "steam:570", "steam-raccourci:3735928559", "steam:620"],
            bibliotheque.Jeux.Select(j => j.Id));
        Assert.Equal(new LancementUri("steam://rungameid/16045690981130960896"), bibliotheque.Resoudre("steam-raccourci:3735928559")!.Action);
        Assert.Equal(1700000000, bibliotheque.Resoudre("steam:570")!.DernierePartieUnix);

        foreach (var id in new[] { "steam:570", "manuel:1" })
        {
            var morceaux = bibliotheque.RepondreJaquette(RequeteSalonMessage.Jaquette(7, id));
            using var vignette = SKBitmap.Decode(morceaux.SelectMany(m => m.Donnees).ToArray());
            Assert.Equal((300, 450), (vignette.Width, vignette.Height));
        }
        Assert.Empty(bibliotheque.RepondreJaquette(RequeteSalonMessage.Jaquette(8, "steam:620")).SelectMany(m => m.Donnees));
    }

    private static string Manifeste(string appId, string nom, int drapeaux, string dernierePartie) =>
        $"\"AppState\"\n{{\n\t\"appid\"\t\t\"{appId}\"\n\t\"name\"\t\t\"{nom}\"\n\t\"StateFlags\"\t\t\"{drapeaux}\"\n"
        + $"\t\"installdir\"\t\t\"{nom}\"\n\t\"LastPlayed\"\t\t\"{dernierePartie}\"\n}}\n";

    private static void Ecrire(string chemin, string texte)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(chemin)!);
        File.WriteAllText(chemin, texte);
    }

    private static string Image(string chemin, int largeur, int hauteur)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(chemin)!);
        using var bitmap = new SKBitmap(largeur, hauteur);
        bitmap.Erase(SKColors.SteelBlue);
        using var donnees = bitmap.Encode(chemin.EndsWith(".png") ? SKEncodedImageFormat.Png : SKEncodedImageFormat.Jpeg, 90);
        File.WriteAllBytes(chemin, donnees.ToArray());
        return chemin;
    }

    /// <summary><c>shortcuts.vdf</c> à un raccourci, en VDF binaire.</summary>
    private static byte[] Raccourci(int appId, string nom, string exe)
    {
        var flux = new MemoryStream();
        void Cle(byte type, string cle) { flux.WriteByte(type); flux.Write(Encoding.UTF8.GetBytes(cle + "\0")); }
        Cle(0x00, "shortcuts");
        Cle(0x00, "0");
        Cle(0x02, "appid");
        flux.Write(BitConverter.GetBytes(appId));
        Cle(0x01, "AppName");
        flux.Write(Encoding.UTF8.GetBytes(nom + "\0"));
        Cle(0x01, "Exe");
        flux.Write(Encoding.UTF8.GetBytes(exe + "\0"));
        flux.Write([0x08, 0x08, 0x08]);
        return flux.ToArray();
    }
}
