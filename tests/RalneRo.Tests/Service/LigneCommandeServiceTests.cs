using RalneRo.Host.Service;
using RalneRo.Host.Service.PiloteManette;
using Xunit;

namespace RalneRo.Tests.Service;

[CollectionDefinition(nameof(ConsoleService), DisableParallelization = true)]
public class ConsoleService;

/// <summary>Les sous-modes par le point d'entrée du programme, sortie console capturée.</summary>
[Collection(nameof(ConsoleService))]
public class LigneCommandeServiceTests
{
    private static (int code, string sortie, string erreur) Lancer(params string[] args)
    {
        var (sortie, erreur) = (new StringWriter(), new StringWriter());
        var (ancienneSortie, ancienneErreur) = (Console.Out, Console.Error);
        Console.SetOut(sortie);
        Console.SetError(erreur);
        try
        {
            var code = (int)typeof(SuperviseurAgent).Assembly.EntryPoint!.Invoke(null, [args])!;
            return (code, sortie.ToString(), erreur.ToString());
        }
        finally
        {
            Console.SetOut(ancienneSortie);
            Console.SetError(ancienneErreur);
        }
    }

    [Theory]
    [InlineData("--profil-gpu", "etat", 0, "Aucun pilote NVIDIA sur ce poste.")]
    [InlineData("--profil-gpu", "appliquer", 0, "sans-nvidia : Aucun pilote NVIDIA sur ce poste")]
    [InlineData("--profil-gpu", "retirer", 0, "desactive : ")]
    [InlineData("--profil-gpu", "supprimer", 2, "Usage : --profil-gpu etat|appliquer|retirer")]
    [InlineData("--pilote-manette", "liste", 1, "Windows uniquement")]
    [InlineData("--pilote-manette", "reparer", 2, "Usage : --pilote-manette liste|installer|desinstaller")]
    public void Sous_mode_sans_pilote_ni_windows(string mode, string action, int codeAttendu, string texte)
    {
        Assert.SkipWhen(OperatingSystem.IsWindows(), "Chemins Linux : ni NvAPI ni SetupAPI ici.");

        var (code, sortie, erreur) = Lancer(mode, action);

        Assert.Equal(codeAttendu, code);
        Assert.Contains(texte, codeAttendu == 0 ? sortie : erreur);
    }

    private sealed class FauxBus(List<NoeudBus> noeuds) : IPeripheriquesBus
    {
        public List<string> Appels { get; } = [];
        public IReadOnlyList<NoeudBus> Lister() => noeuds;
        public string Creer() { Appels.Add("creer"); return @"ROOT\SYSTEM\0001"; }
        public string AjouterAuMagasin(string cheminInf) { Appels.Add("magasin"); return "oem7.inf"; }
        public bool InstallerPilote(string cheminInf) { Appels.Add("installer"); return false; }
        public void Supprimer(string instance) => Appels.Add($"supprimer {instance}");
        public void RetirerDuMagasin(string infOem) => Appels.Add($"retirer {infOem}");
    }

    [Fact]
    public void Pilote_manette_installe_un_seul_bus_et_retire_tous_les_noeuds_et_leurs_pilotes()
    {
        var inf = Path.GetTempFileName();
        try
        {
            var vide = new FauxBus([]);
            Assert.Equal(0, PiloteManetteEnLigne.Executer("installer", vide, inf));
            Assert.Equal(["creer", "magasin", "installer"], vide.Appels);

            var present = new FauxBus([new(@"ROOT\SYSTEM\0001", "oem7.inf")]);
            Assert.Equal(0, PiloteManetteEnLigne.Executer("installer", present, inf));
            Assert.Equal(["magasin", "installer"], present.Appels);

            var deux = new FauxBus([new(@"ROOT\SYSTEM\0001", "oem7.inf"), new(@"ROOT\SYSTEM\0002", "OEM7.INF"), new(@"ROOT\SYSTEM\0003", null)]);
            Assert.Equal(0, PiloteManetteEnLigne.Executer("desinstaller", deux, inf));
            Assert.Equal([@"supprimer ROOT\SYSTEM\0001", @"supprimer ROOT\SYSTEM\0002", @"supprimer ROOT\SYSTEM\0003", "retirer oem7.inf"], deux.Appels);

            Assert.Equal(1, PiloteManetteEnLigne.Executer("installer", new FauxBus([]), inf + ".absent"));
        }
        finally
        {
            File.Delete(inf);
        }
    }
}
