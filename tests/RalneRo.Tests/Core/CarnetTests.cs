using Xunit;
using RalneRo.Controller.Core.Carnet;
using RalneRo.Controller.Core.Comptes;
using RalneRo.Protocol.Comptes;

namespace RalneRo.Tests.Core;

/// <summary>Le carnet d'adresses : garde, retrouve, ordonne et relit ses fiches ; les mots de passe
/// y sont protégés par le fichier de clé.</summary>
[Collection(nameof(ProtectionGlobale))]
public sealed class CarnetTests
{
    [Fact]
    public void GardeRetrouveOrdonneEtRelitLesFiches()
    {
        var dossier = Directory.CreateTempSubdirectory("ralnero-carnet-").FullName;
        var avant = ProtectionSecrets.Courante;
        ProtectionSecrets.Courante = new ProtectionSecretsCleFichier(new ProtectionCleFichier(dossier));
        try
        {
            var carnet = new CarnetStore(dossier);
            carnet.Enregistrer(" 111111111 ", "Bureau", "secret-bureau", memoriserMotDePasse: true);
            carnet.Enregistrer("222222222", "Atelier", "oublie", memoriserMotDePasse: false);
            carnet.Toucher("333333333", "Salon");
            carnet.Toucher("111111111");
            Assert.True(carnet.BasculerFavori("222222222"));
            carnet.BasculerFavori("333333333");

            // Relu par un autre magasin : rien ne vit qu'en mémoire.
            var relu = new CarnetStore(dossier);
            Assert.Equal("secret-bureau", relu.Trouver("111111111").MotDePasse());
            Assert.Null(relu.Trouver("222222222").MotDePasse());
            Assert.Equal(["111111111", "333333333"], relu.Recents().Select(e => e.MachineId));
            Assert.Equal(["Atelier", "Salon"], relu.Favoris().Select(e => e.Nom));
            Assert.Equal(["Atelier", "Bureau", "Salon"], relu.Tous().Select(e => e.Nom));

            // Au repos : ni le mot de passe en clair, ni la clé lisible par d'autres.
            var json = File.ReadAllText(relu.CheminFichier);
            Assert.DoesNotContain("secret-bureau", json);
            Assert.StartsWith(ProtectionCleFichier.Prefixe, relu.Trouver("111111111").MotDePasseProtege);
            if (!OperatingSystem.IsWindows())
                Assert.Equal(UnixFileMode.UserRead | UnixFileMode.UserWrite,
                    File.GetUnixFileMode(Path.Combine(dossier, ProtectionCleFichier.NomFichier)));

            // Une autre clé ne lit pas le secret.
            var autre = new ProtectionCleFichier(Directory.CreateTempSubdirectory("ralnero-autre-").FullName);
            autre.Proteger("x");
            Assert.Null(autre.Deproteger(relu.Trouver("111111111").MotDePasseProtege));
        }
        finally
        {
            ProtectionSecrets.Courante = avant;
        }
    }

    [Fact]
    public void UnCarnetIlliblePourLInstantNEstPasEcrase()
    {
        var carnet = new CarnetStore(Directory.CreateTempSubdirectory("ralnero-carnet-").FullName);
        carnet.Toucher("111111111", "Bureau");

        // Le fichier tenu par un autre programme : la modification échoue sans vider le carnet.
        using (File.Open(carnet.CheminFichier, FileMode.Open, FileAccess.Read, FileShare.None))
            Assert.Throws<IOException>(() => carnet.Toucher("222222222", "Atelier"));

        Assert.Equal(["111111111"], carnet.Tous().Select(e => e.MachineId));
    }

    [Fact]
    public void UneFicheLieeSupprimeeNeRevientPasDuCompte()
    {
        var dossier = Directory.CreateTempSubdirectory("ralnero-carnet-").FullName;
        var carnet = new CarnetStore(dossier);
        carnet.Remplacer(_ => CarnetState.Vide with
        {
            Entrees =
            [
                new EntreeCarnet("111111111", "Lié", false, null, null) { CompteSynchronise = 7 },
                new EntreeCarnet("222222222", "Local", true, null, null),
                new EntreeCarnet("444444444", "Parti du compte", false, null, null) { CompteSynchronise = 7 },
            ],
        });
        carnet.Supprimer("111111111");

        var distants = new[]
        {
            new PosteCompte("111111111", "Lié", false, null),
            new PosteCompte("333333333", "Nouveau", true, null),
        };
        var plan = SynchronisationCarnet.Fusionner(carnet.Charger(), distants, 7, cle: null);

        Assert.Equal(["111111111"], plan.ASupprimer);
        Assert.Equal(["222222222"], plan.APousser.Select(p => p.MachineId));
        Assert.Equal(["222222222", "333333333"], plan.Carnet.Entrees.Select(e => e.MachineId).Order());
        Assert.All(plan.Carnet.Entrees, e => Assert.Equal(7, e.CompteSynchronise));
        Assert.Empty(plan.Carnet.Supprimes);
    }
}

/// <summary>Les essais qui changent la protection globale des secrets passent un à un.</summary>
[CollectionDefinition(nameof(ProtectionGlobale), DisableParallelization = true)]
public sealed class ProtectionGlobale;
