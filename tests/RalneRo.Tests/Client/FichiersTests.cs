using Xunit;
using Microsoft.Extensions.Logging.Abstractions;
using RalneRo.Controller.Client.Fichiers;
using RalneRo.Protocol;

namespace RalneRo.Tests.Client;

/// <summary>Contrôleur (ClientFichiers) et hôte (ServeurFichiers) reliés par une paire de messages
/// qui passent par leur forme binaire.</summary>
public sealed class FichiersTests : IDisposable
{
    private readonly string _racine = Directory.CreateTempSubdirectory("ralnero-fichiers-").FullName;
    private readonly ClientFichiers _client;
    private readonly ServeurFichiers _serveur;

    public FichiersTests()
    {
        ClientFichiers? client = null;
        ServeurFichiers? serveur = null;
        _client = client = new ClientFichiers(m => serveur!.Recevoir(Transit(m)), SystemeFichiersLocal.Instance, NullLogger.Instance);
        _serveur = serveur = new ServeurFichiers(m => client.Recevoir(Transit(m)), SystemeFichiersLocal.Instance, NullLogger.Instance);
    }

    private static DataMessage Transit(DataMessage message) =>
        DataMessage.TryRead(message.ToByteArray(), out var lu) ? lu : throw new InvalidDataException(message.Type.ToString());

    private string Dossier(string nom) => Directory.CreateDirectory(Path.Combine(_racine, nom)).FullName;

    [Fact]
    public async Task Le_listage_distant_rend_fichiers_et_dossiers()
    {
        var dossier = Dossier("distant");
        File.WriteAllText(Path.Combine(dossier, "notes.txt"), "abc");
        Directory.CreateDirectory(Path.Combine(dossier, "photos"));

        var liste = await _client.ListerAsync(dossier);

        Assert.Equal(dossier, liste.Chemin);
        Assert.Equal([("notes.txt", GenreEntreeFichier.Fichier, 3L), ("photos", GenreEntreeFichier.Dossier, -1L)],
            liste.Entrees.OrderBy(e => e.Nom).Select(e => (e.Nom, e.Genre, e.Taille)));
        await Assert.ThrowsAsync<FichiersDistantsException>(() => _client.ListerAsync(Path.Combine(dossier, "absent")));
    }

    [Theory]
    [InlineData(ConflitFichier.Remplacer, "rapport.txt", "neuf")]
    [InlineData(ConflitFichier.Ignorer, "rapport.txt", "ancien")]
    [InlineData(ConflitFichier.GarderLesDeux, "rapport (2).txt", "ancien")]
    public async Task L_envoi_vers_l_hote_applique_le_choix_en_cas_de_conflit(ConflitFichier conflit, string nomNeuf, string contenuOriginal)
    {
        var local = Dossier("local");
        var distant = Dossier("distant");
        var neuf = string.Concat(Enumerable.Repeat("neuf ", 40_000));
        File.WriteAllText(Path.Combine(local, "rapport.txt"), neuf);
        File.WriteAllText(Path.Combine(distant, "rapport.txt"), "ancien");

        var bilan = await _client.EnvoyerAsync([Path.Combine(local, "rapport.txt")], distant, conflit, true, null, default);

        Assert.Equal(EtatFinTransfert.Termine, bilan.Etat);
        Assert.StartsWith(contenuOriginal, File.ReadAllText(Path.Combine(distant, "rapport.txt")));
        if (conflit != ConflitFichier.Ignorer)
            Assert.Equal(neuf, File.ReadAllText(Path.Combine(distant, nomNeuf)));
        Assert.DoesNotContain(Directory.EnumerateFiles(distant), f => f.EndsWith(MoteurTransferts.SuffixePartiel));
    }

    [Fact]
    public async Task Le_telechargement_tire_un_dossier_de_l_hote()
    {
        var distant = Dossier("distant");
        Directory.CreateDirectory(Path.Combine(distant, "projet", "src"));
        File.WriteAllText(Path.Combine(distant, "projet", "src", "a.cs"), "class A {}");
        var local = Dossier("local");

        var bilan = await _client.TelechargerAsync([Path.Combine(distant, "projet")], local, ConflitFichier.GarderLesDeux, false, null, default);

        Assert.Equal(EtatFinTransfert.Termine, bilan.Etat);
        Assert.Equal("class A {}", File.ReadAllText(Path.Combine(local, "projet", "src", "a.cs")));
    }

    public void Dispose()
    {
        _client.Dispose();
        _serveur.Dispose();
        Directory.Delete(_racine, true);
    }
}
