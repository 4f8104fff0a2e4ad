using System.Diagnostics;
using System.Reflection;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Interactivity;
using Avalonia.Threading;
using RalneRo.Host.Session;
using RalneRo.Host.Session.Identity;
using RalneRo.Host.Session.Interface;
using Xunit;

namespace RalneRo.Tests.Session;

/// <summary>
/// Le programme tel qu'il démarre : la fenêtre principale de <see cref="App"/> (agent dans le
/// même processus), les Paramètres, l'instance unique et <c>--print-id</c>.
/// </summary>
public sealed class InterfaceTests
{
    private static App Application => (App)Avalonia.Application.Current!;

    private static T Champ<T>(object objet, string nom) =>
        (T)objet.GetType().GetField(nom, BindingFlags.Instance | BindingFlags.NonPublic)!.GetValue(objet)!;

    private static void Cliquer(Button bouton)
    {
        bouton.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        Dispatcher.UIThread.RunJobs();
    }

    private static async Task AttendreAsync(Func<bool> condition)
    {
        for (var debut = Stopwatch.StartNew(); !condition(); await Task.Delay(50))
        {
            Assert.True(debut.Elapsed < TimeSpan.FromSeconds(30), "Condition jamais remplie.");
            Dispatcher.UIThread.RunJobs();
        }
    }

    [AvaloniaFact]
    public void FenetrePrincipaleMontreIdentifiantEtCodeUnique()
    {
        var fenetre = Champ<MainWindow>(Application, "_principale");
        var hote = Champ<IHoteLocal>(Application, "_hote");
        string id = new HostStateStore(InterfaceApplication.DossierEtat).ChargerSansCreer()!.MachineId;

        Assert.True(fenetre.IsVisible);
        Assert.Equal(MainWindow.FormaterId(id), fenetre.IdText.Text);

        Cliquer(fenetre.GenererOtpButton);
        string? code = hote.Instantane.MotDePasseTemporaire;
        Assert.False(string.IsNullOrEmpty(code));
        Assert.Equal(code, fenetre.OtpText.Text);
        Assert.True(fenetre.RevoquerOtpButton.IsEnabled);
    }

    [AvaloniaFact]
    public void ReglageDesParametresEnregistreDansLEtat()
    {
        var fenetre = Champ<MainWindow>(Application, "_principale");
        Cliquer(fenetre.ParametresButton);
        var parametres = Champ<ParametresWindow>(fenetre, "_parametres");
        try
        {
            parametres.NomMachineBox.Text = "Poste d'essai";
            parametres.DecouverteLocaleCheck.IsChecked = false;
            Cliquer(parametres.EnregistrerButton);

            var etat = new HostStateStore(InterfaceApplication.DossierEtat).ChargerSansCreer()!;
            Assert.Equal("Poste d'essai", etat.MachineName);
            Assert.False(etat.DecouverteLocale);
            Assert.Equal("Réglages enregistrés et appliqués.", parametres.PiedText.Text);
        }
        finally
        {
            parametres.Close();
        }
    }

    [AvaloniaFact]
    public async Task SupprimerRetireLeMotDePassePermanent()
    {
        var fenetre = Champ<MainWindow>(Application, "_principale");
        await Champ<IHoteLocal>(Application, "_hote").DefinirMotDePasseFixeAsync("cheval-correct");
        Cliquer(fenetre.ParametresButton);
        var parametres = Champ<ParametresWindow>(fenetre, "_parametres");
        try
        {
            Cliquer(parametres.SupprimerMdpButton);

            Assert.Null(new HostStateStore(InterfaceApplication.DossierEtat).ChargerSansCreer()!.MotDePasseDpapi);
            Assert.Equal("Mot de passe supprimé : l'accès non surveillé est désactivé.", parametres.MdpInfo.Text);
            await AttendreAsync(() => fenetre.AccesTitre.Text == "Désactivé");
        }
        finally
        {
            parametres.Close();
        }
    }

    [AvaloniaFact]
    public async Task GenererMontreLeMotDePasseQuEnregistrerMasque()
    {
        var fenetre = Champ<MainWindow>(Application, "_principale");
        Cliquer(fenetre.ParametresButton);
        var parametres = Champ<ParametresWindow>(fenetre, "_parametres");
        try
        {
            Cliquer(parametres.GenererMdpButton);
            Assert.Equal('\0', parametres.MdpBox.PasswordChar);

            Cliquer(parametres.EnregistrerMdpButton);
            await AttendreAsync(() => parametres.MdpInfo.Text == "Défini : l'accès non surveillé est actif.");
            Assert.Equal('•', parametres.MdpBox.PasswordChar);
        }
        finally
        {
            await Champ<IHoteLocal>(Application, "_hote").SupprimerMotDePasseFixeAsync();
            parametres.Close();
        }
    }

    [AvaloniaFact]
    public void SansAgentJoignableLeCodeUniqueResteInchange()
    {
        using var hote = new HoteLocalTuyau(new OptionsClientInterface { NomTuyau = "ralnero-test-" + Guid.NewGuid().ToString("N") });
        var fenetre = new MainWindow(hote);
        fenetre.Show();
        try
        {
            Cliquer(fenetre.GenererOtpButton);

            Assert.True(fenetre.IsVisible);
            Assert.False(fenetre.RevoquerOtpButton.IsEnabled);
        }
        finally
        {
            fenetre.Hide(); // fermée, la fenêtre principale arrêterait l'application des essais
        }
    }

    [AvaloniaFact]
    public async Task SansAgentJoignableLesParametresAffichentLErreur()
    {
        // La fenêtre de `--interface` quand aucun agent ne sert le tuyau local.
        using var hote = new HoteLocalTuyau(new OptionsClientInterface { NomTuyau = "ralnero-test-" + Guid.NewGuid().ToString("N") });
        var parametres = new ParametresWindow(hote);
        parametres.Show();
        try
        {
            Cliquer(parametres.EnregistrerButton);

            await AttendreAsync(() => parametres.PiedText.Text == "Réglages non enregistrés : L'agent RalneRo de cette session est injoignable.");
            Assert.True(parametres.IsVisible);
        }
        finally
        {
            parametres.Close();
        }
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public async Task InstanceUniqueReveilleLaPremiereOuLuiDemandeLeSalon(bool salon)
    {
        string dossier = Directory.CreateTempSubdirectory("ralnero-instance-").FullName;
        using var premiere = InstanceUnique.Acquerir(dossier, ".essai");
        var reveil = new TaskCompletionSource();
        var demandeSalon = new TaskCompletionSource();
        premiere.SurReveil(() => reveil.TrySetResult());
        premiere.SurDemandeSalon(() => demandeSalon.TrySetResult());

        using var seconde = InstanceUnique.Acquerir(dossier, ".essai");
        Assert.True(premiere.EstPremiere);
        Assert.False(seconde.EstPremiere);
        Assert.True(seconde.ReveillerInstanceEnCours(salon));
        await (salon ? demandeSalon : reveil).Task.WaitAsync(TimeSpan.FromSeconds(5), TestContext.Current.CancellationToken);
        Assert.False((salon ? reveil : demandeSalon).Task.IsCompleted);
    }

    [Fact]
    public void AfficherIdentifiantDonneDeuxFoisLeMeme()
    {
        string dossier = Directory.CreateTempSubdirectory("ralnero-print-id-").FullName;
        string premier = Lancer(dossier, "--print-id");
        string second = Lancer(dossier, "--print-id");

        Assert.Matches("^[0-9]{9}$", premier);
        Assert.Equal(premier, second);
        Assert.Equal(premier, new HostStateStore(dossier).ChargerSansCreer()!.MachineId);
    }

    /// <summary>Le programme tel qu'on le lance en ligne de commande, sur le dossier d'état <paramref name="dossierEtat"/>.</summary>
    internal static ProcessStartInfo Demarrage(string dossierEtat, bool redirige, params string[] arguments)
    {
        var demarrage = new ProcessStartInfo("dotnet") { RedirectStandardOutput = redirige, RedirectStandardError = redirige };
        demarrage.ArgumentList.Add(typeof(App).Assembly.Location);
        foreach (string argument in arguments)
            demarrage.ArgumentList.Add(argument);
        demarrage.Environment[HostStateDirectories.VariableEnvironnement] = dossierEtat;
        return demarrage;
    }

    /// <summary>Le programme, lancé comme en ligne de commande ; sa sortie sans la fin de ligne.</summary>
    private static string Lancer(string dossierEtat, params string[] arguments)
    {
        using var processus = Process.Start(Demarrage(dossierEtat, redirige: true, arguments))!;
        string sortie = processus.StandardOutput.ReadToEnd();
        string erreurs = processus.StandardError.ReadToEnd();
        Assert.True(processus.WaitForExit(60_000));
        Assert.True(processus.ExitCode == 0, erreurs);
        return sortie.Trim();
    }
}

/// <summary><c>--agent</c> : le programme entier, lancé seul, sans fenêtre.</summary>
[Collection(nameof(EssaisSeuls))]
public sealed class AgentSeulTests
{
    [Fact]
    public async Task AgentSeulEnLigneParLeRelaisSansFenetre()
    {
        string dossier = Directory.CreateTempSubdirectory("ralnero-agent-seul-").FullName;
        var magasin = new HostStateStore(dossier);
        var etat = magasin.ChargerOuCreer() with { ServeurUrl = ControleRelais.Url };
        magasin.Enregistrer(etat);
        using var agent = Process.Start(InterfaceTests.Demarrage(dossier, redirige: false, "--agent"))!;
        try
        {
            using var http = new HttpClient();
            for (var debut = Stopwatch.StartNew();
                 !(await (await http.GetAsync($"{ControleRelais.Url}/api/machines/{etat.MachineId}")).Content.ReadAsStringAsync()).Contains("\"online\":true");
                 await Task.Delay(200))
                Assert.True(debut.Elapsed < TimeSpan.FromSeconds(60) && !agent.HasExited, "Agent jamais en ligne.");
            await Task.Delay(1000);

            Assert.False(agent.HasExited);
            Assert.Equal(0, X11Tests.FenetresDuProcessus(agent.Id));
        }
        finally
        {
            agent.Kill(entireProcessTree: true);
        }
    }
}
