using System.Reflection;
using System.Security.Cryptography;
using System.Text.Json;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.LogicalTree;
using Avalonia.Threading;
using Microsoft.Extensions.Logging.Abstractions;
using RalneRo.Controller.Core.Carnet;
using RalneRo.Controller.Core.Comptes;
using RalneRo.Controller.Core.Reglages;
using RalneRo.Controller.Salon;
using RalneRo.Host.Session;
using RalneRo.Host.Session.Capture;
using RalneRo.Host.Session.Diagnostic;
using RalneRo.Host.Session.Identity;
using RalneRo.Host.Session.Lanceur;
using RalneRo.Host.Session.Lanceur.Sources;
using RalneRo.Host.Session.Linux;
using RalneRo.Host.Session.Salon;
using RalneRo.Host.Session.Streaming;
using RalneRo.Protocol.Comptes;
using RalneRo.Tests.Core;
using Xunit;

namespace RalneRo.Tests.Session;

/// <summary>
/// Le Salon tel que le programme l'ouvre (<see cref="App.OuvrirSalon"/>) : l'accueil montre les
/// postes du carnet, le clavier y navigue et ouvre un poste, la bibliothèque d'un hôte arrive à
/// travers le remplaçant du relais et un lancement atteint son SalonHote ; sans les droits du
/// Mode Salon, le refus s'affiche.
/// </summary>
public sealed class SalonTests
{
    private static readonly TimeSpan Delai = TimeSpan.FromSeconds(40);
    private const string MotDePasse = "salon-correct";

    private static App Application => (App)Avalonia.Application.Current!;

    [AvaloniaFact]
    public void LAccueilMontreLesPostesDuCarnet()
    {
        new CarnetStore().Enregistrer("314159265", "Salon du bas", "", memoriserMotDePasse: false);
        var salon = Ouvrir();
        try
        {
            Assert.Equal(WindowState.FullScreen, salon.WindowState);
            Assert.Equal(PageSalon.Accueil, salon.Racine.Page);
            var textes = Textes(salon.Racine.Accueil);
            Assert.Contains("Salon du bas", textes);
            Assert.Contains("314 159 265", textes);
        }
        finally
        {
            salon.Close();
        }
    }

    [AvaloniaFact]
    public async Task LeClavierDeplaceLeFocusEtOuvreLePoste()
    {
        await using var droits = await DroitsSalon.AccorderAsync();
        var carnet = new CarnetStore();
        foreach (var (id, nom) in new[] { ("271828182", "Poste B"), ("161803398", "Poste A") })
        {
            carnet.Enregistrer(id, nom, "", memoriserMotDePasse: false);
            if (!carnet.Trouver(id).Favori)
                carnet.BasculerFavori(id);
            carnet.Toucher(id);
        }
        var salon = Ouvrir();
        try
        {
            var accueil = salon.Racine.Accueil;
            Assert.Equal("Poste A", accueil.PosteFocalise?.Nom);
            Appuyer(salon, Key.Right, PhysicalKey.ArrowRight);
            Assert.Equal("Poste B", accueil.PosteFocalise?.Nom);

            // Sans mot de passe mémorisé, ouvrir le poste demande le sien.
            Appuyer(salon, Key.Enter, PhysicalKey.Enter);
            Assert.True(salon.Racine.Pave.Affiche);
            Assert.Contains("Mot de passe de « Poste B »", Textes(salon.Racine.Pave));
        }
        finally
        {
            salon.Close();
        }
    }

    [AvaloniaFact]
    public async Task LaBibliothequeArriveEtLeLancementAtteintLHote()
    {
        await using var droits = await DroitsSalon.AccorderAsync();
        var lancement = new LancementEspion();
        using var hote = new HoteSalonSimule(lancement);
        var carnet = new CarnetStore();
        carnet.Enregistrer(hote.MachineId, "Salon simulé", "", memoriserMotDePasse: false);
        carnet.BasculerFavori(hote.MachineId);
        carnet.Toucher(hote.MachineId);
        var reglages = new ReglagesStore();
        var avant = reglages.Charger();
        reglages.Sauvegarder(avant with { ServeurUrl = ControleRelais.Url });
        var salon = Ouvrir();
        try
        {
            var racine = salon.Racine;
            Assert.Equal(hote.MachineId, racine.Accueil.PosteFocalise?.MachineId);
            Appuyer(salon, Key.Enter, PhysicalKey.Enter);
            // Le mot de passe, tapé au clavier dans le pavé du Salon.
            salon.KeyTextInput(MotDePasse);
            Appuyer(salon, Key.Enter, PhysicalKey.Enter);

            await AttendreAsync(() => racine.Page == PageSalon.Bibliotheque
                && racine.Bibliotheque.JeuFocalise?.Titre == "Jeu d'essai");
            Appuyer(salon, Key.Enter, PhysicalKey.Enter);

            var action = await lancement.Recue.Task.WaitAsync(Delai, TestContext.Current.CancellationToken);
            Assert.Equal("/bin/true", Assert.IsType<LancementProgramme>(action).Executable);
        }
        finally
        {
            salon.Close();
            reglages.Sauvegarder(avant);
        }
    }

    [AvaloniaFact]
    public void SansLesDroitsLeRefusSAffiche()
    {
        new CarnetStore().Enregistrer("141421356", "Poste sans droits", "", memoriserMotDePasse: false);
        var fenetres = Application.FenetresControle.Count;
        var salon = Ouvrir();
        try
        {
            Assert.Contains(Textes(salon.Racine.Accueil),
                t => t.StartsWith("Le Mode Salon n'est pas compris dans votre licence", StringComparison.Ordinal));

            Appuyer(salon, Key.Enter, PhysicalKey.Enter);
            Assert.True(salon.Racine.Message.Affiche);
            Assert.Contains("Mode Salon non compris dans votre licence", Textes(salon.Racine.Message));
            Assert.Null(salon.Hote.Session);
            Assert.Equal(fenetres, Application.FenetresControle.Count);
        }
        finally
        {
            salon.Close();
        }
    }

    /// <summary>Le Salon, ouvert comme le bouton Salon ou <c>--salon</c> l'ouvre.</summary>
    private static FenetreSalon Ouvrir()
    {
        Application.OuvrirSalon();
        Dispatcher.UIThread.RunJobs();
        var salon = (FenetreSalon)typeof(App).GetField("_salon", BindingFlags.Instance | BindingFlags.NonPublic)!
            .GetValue(Application)!;
        Assert.True(salon.IsVisible);
        return salon;
    }

    /// <summary>Une touche du clavier, enfoncée puis relâchée sur la fenêtre.</summary>
    private static void Appuyer(FenetreSalon salon, Key touche, PhysicalKey physique)
    {
        salon.KeyPress(touche, RawInputModifiers.None, physique, null);
        salon.KeyRelease(touche, RawInputModifiers.None, physique, null);
        Dispatcher.UIThread.RunJobs();
    }

    private static List<string> Textes(ILogical racine) =>
        racine.GetLogicalDescendants().OfType<TextBlock>().Select(t => t.Text ?? "").ToList();

    private static async Task AttendreAsync(Func<bool> condition)
    {
        for (var debut = DateTime.UtcNow; !condition(); await Task.Delay(50))
        {
            Dispatcher.UIThread.RunJobs();
            if (DateTime.UtcNow - debut > Delai)
                throw new TimeoutException("Condition jamais remplie.");
        }
    }

    /// <summary>
    /// Les droits « mode-jeu » posés par l'essai lui-même : une licence signée d'une clé de
    /// l'essai, vérifiée contre cette seule clé (les clés d'essai de GestionCompte) et relue par
    /// <see cref="GestionCompte.RafraichirAsync"/> sur le serveur de comptes de l'essai ; à la fin,
    /// la même relecture sans licence rend l'offre gratuite.
    /// </summary>
    private sealed class DroitsSalon : IAsyncDisposable
    {
        private static readonly PropertyInfo Cles =
            typeof(GestionCompte).GetProperty("ClesLicence", BindingFlags.Static | BindingFlags.NonPublic)!;

        private readonly ECDsa _cle = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        private readonly ServeurBoucle _serveur;
        private readonly object? _clesAvant = Cles.GetValue(null);
        private readonly string? _serveurAvant = Environment.GetEnvironmentVariable(ServeurComptes.VariableEnvironnement);
        private string _licence;

        private DroitsSalon()
        {
            var droits = new DroitsLicence { Offre = "essai", Options = [OptionsLicence.ModeJeu] };
            _licence = LicenceSignee.Signer(droits, 0, DateTimeOffset.UtcNow, _cle, "essai");
            _serveur = new ServeurBoucle(_ => (200, JsonSerializer.Serialize(new { droits, licence = _licence })));
        }

        public static async Task<DroitsSalon> AccorderAsync()
        {
            var droits = new DroitsSalon();
            Cles.SetValue(null, new Dictionary<string, string>
            {
                ["essai"] = Convert.ToBase64String(droits._cle.ExportSubjectPublicKeyInfo()),
            });
            Environment.SetEnvironmentVariable(ServeurComptes.VariableEnvironnement, droits._serveur.Url);
            await GestionCompte.Courant.RafraichirAsync(TestContext.Current.CancellationToken);
            Assert.True(GestionCompte.Courant.Droits.Permet(OptionsLicence.ModeJeu));
            return droits;
        }

        public async ValueTask DisposeAsync()
        {
            _licence = "";
            await GestionCompte.Courant.RafraichirAsync(CancellationToken.None);
            Environment.SetEnvironmentVariable(ServeurComptes.VariableEnvironnement, _serveurAvant);
            Cles.SetValue(null, _clesAvant);
            _serveur.Dispose();
            _cle.Dispose();
            Assert.Equal(DroitsLicence.GratuitParDefaut, GestionCompte.Courant.Droits);
        }
    }

    /// <summary>
    /// Un hôte comme celui de <c>--simulate</c>, attaché au remplaçant du relais, dont le Salon
    /// propose une entrée manuelle et confie ses lancements à l'essai.
    /// </summary>
    private sealed class HoteSalonSimule : IDisposable
    {
        private readonly HostIdentity _identite;
        private readonly StreamingEngine _moteur;

        public HoteSalonSimule(ILancementUtilisateur lancement)
        {
            string dossier = Directory.CreateTempSubdirectory("ralnero-hote-salon-").FullName;
            var entrees = EntreesManuelles.AvecAjout([],
                new EntreeManuelle { Nom = "Jeu d'essai", Programme = "/bin/true" }, out _);
            File.WriteAllText(EntreesManuelles.Chemin(dossier), EntreesManuelles.Serialiser(entrees));
            _identite = new HostIdentity(new HostStateStore(dossier));
            _identite.AppliquerEtEnregistrer(_identite.Etat with { ServeurUrl = ControleRelais.Url, MachineName = "SalonSimule" });
            _identite.DefinirMotDePasseFixe(MotDePasse);
            _moteur = new StreamingEngine(_identite, new StreamingOptions
            {
                Capturer = new SyntheticScreenCapturer(640, 360),
                Entree = new EntreeSimulateurJournalisee(NullLogger.Instance),
                Logger = NullLogger.Instance,
                FabriqueSalon = () => new DependancesSalon(
                    () => [new SourceManuelle(EntreesManuelles.Chemin(dossier))],
                    new ReductionJaquetteSkia(), lancement, new ProcessusLinux()),
            });
            _moteur.Start();
        }

        public string MachineId => _identite.MachineId;

        public void Dispose()
        {
            _moteur.Dispose();
            _identite.Dispose();
        }
    }

    /// <summary>Le lancement côté hôte, retenu par l'essai au lieu d'être exécuté.</summary>
    private sealed class LancementEspion : ILancementUtilisateur
    {
        public TaskCompletionSource<ActionLancement> Recue { get; } = new(TaskCreationOptions.RunContinuationsAsynchronously);

        public bool Lancer(ActionLancement action, out string erreur)
        {
            Recue.TrySetResult(action);
            erreur = "";
            return true;
        }
    }
}
