using System.Reflection;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Threading;
using RalneRo.Controller.Core.Carnet;
using RalneRo.Controller.Core.Reglages;
using RalneRo.Controller.Core.Session;
using RalneRo.Host.Session;
using RalneRo.Host.Session.Controle;
using RalneRo.Host.Session.Vues;
using Xunit;

namespace RalneRo.Tests.Session;

/// <summary>
/// Le contrôleur du programme : le panneau de connexion de la fenêtre principale ouvre, par
/// l'identifiant et à travers le remplaçant du relais, une session vers un hôte à écran
/// synthétique ; son onglet, le refus du mot de passe et le transfert de fichiers.
/// </summary>
public sealed class ControleTests
{
    private static readonly TimeSpan Delai = TimeSpan.FromSeconds(40);

    private static App Application => (App)Avalonia.Application.Current!;

    [AvaloniaFact]
    public async Task ConnexionParIdentifiantMontreLaPremiereImage()
    {
        using var hote = new AgentDeTest(ControleRelais.Url, son: new CaptureSilence());
        try
        {
            var vue = await ConnecterAsync(hote.MachineId, AgentDeTest.MotDePasse);

            await AttendreAsync(() => vue.Image.Source is not null && !vue.AttentePanel.IsVisible);
            Assert.Equal(EtatSession.Direct, vue.Session!.Etat);
            // La licence gratuite n'a pas le son : l'onglet ne l'écoute pas et l'hôte ne le partage pas.
            Assert.False(vue.Session.SonActif);
            Assert.False(hote.Runtime.Moteur.SonEnCours);
            // Le nom annoncé par la machine devient le titre de l'onglet.
            var onglet = Onglets().Single(t => t.Content == vue);
            await AttendreAsync(() => ((StackPanel)onglet.Header!).Children.OfType<TextBlock>().First().Text == "AgentDeTest");
        }
        finally
        {
            FermerFenetresControle();
        }
    }

    [AvaloniaFact]
    public async Task SourisMoletteEtClavierDeLOngletAtteignentLHote()
    {
        using var hote = new AgentDeTest(ControleRelais.Url);
        try
        {
            var vue = await ConnecterAsync(hote.MachineId, AgentDeTest.MotDePasse);
            await AttendreAsync(() => vue.Image.Source is not null);
            var fenetre = (Window)TopLevel.GetTopLevel(vue)!;

            // Le centre de l'écran de l'onglet est le centre de l'image 640×360 de l'hôte.
            var centre = vue.Ecran.TranslatePoint(new Point(vue.Ecran.Bounds.Width / 2, vue.Ecran.Bounds.Height / 2), fenetre)!.Value;
            fenetre.MouseDown(centre, MouseButton.Right);
            var souris = await hote.Entrees.AttendreAsync("Entrée (simulée) : souris (");
            Assert.Equal("Entrée (simulée) : bouton Right pressé", await hote.Entrees.AttendreAsync("Entrée (simulée) : bouton"));
            Assert.Matches(@"souris \((319|320),(179|180)\)$", souris);
            fenetre.MouseUp(centre, MouseButton.Right);

            fenetre.MouseWheel(centre, new Vector(0, -1));
            Assert.Equal("Entrée (simulée) : molette -120", await hote.Entrees.AttendreAsync("Entrée (simulée) : molette"));
            fenetre.KeyPress(Key.A, RawInputModifiers.None, PhysicalKey.A, "a");
            Assert.Equal("Entrée (simulée) : touche 0x41 pressée", await hote.Entrees.AttendreAsync("Entrée (simulée) : touche"));

            // Ctrl+Alt+F tenue : la répétition automatique de F ne rebascule pas le plein écran.
            const RawInputModifiers ctrlAlt = RawInputModifiers.Control | RawInputModifiers.Alt;
            fenetre.KeyPress(Key.LeftCtrl, RawInputModifiers.Control, PhysicalKey.ControlLeft, null);
            fenetre.KeyPress(Key.LeftAlt, ctrlAlt, PhysicalKey.AltLeft, null);
            fenetre.KeyPress(Key.F, ctrlAlt, PhysicalKey.F, "f");
            fenetre.KeyPress(Key.F, ctrlAlt, PhysicalKey.F, "f");
            Assert.False(vue.Barre.IsVisible);
        }
        finally
        {
            FermerFenetresControle();
        }
    }

    [AvaloniaFact]
    public async Task ParametresDuFluxBornesParLaLicenceSAppliquentEtSeMemorisent()
    {
        using var hote = new AgentDeTest(ControleRelais.Url);
        try
        {
            var vue = await ConnecterAsync(hote.MachineId, AgentDeTest.MotDePasse);
            Cliquer(vue.ReglagesButton);
            var fenetre = Application.FenetreDeSession(vue.Session!)!;
            var dialogue = await AttendreAsync(() => fenetre.OwnedWindows.OfType<ReglagesFluxDialog>().FirstOrDefault());

            // Licence gratuite : débit plafonné à 20 Mbit/s, Mode jeu voilé.
            ComboBoxItem Debit(ushort valeur) => dialogue.StandardDebit.Items.OfType<ComboBoxItem>().Single(i => Equals(i.Tag, valeur));
            Assert.True(dialogue.GratuitCadre.IsVisible);
            Assert.True(dialogue.VoileJeu.IsVisible);
            Assert.False(Debit(300).IsEnabled);
            dialogue.StandardDebit.SelectedItem = Debit(50);
            Cliquer(dialogue.AppliquerButton);

            await AttendreAsync(() => vue.Session!.DebitVideo == 50);
            Assert.Equal(50, new CarnetStore().Trouver(hote.MachineId).Flux!.Standard.Debit);
        }
        finally
        {
            FermerFenetresControle();
        }
    }

    [AvaloniaFact]
    public async Task MauvaisMotDePasseOuvreLeRefusPuisFermeLOnglet()
    {
        using var hote = new AgentDeTest(ControleRelais.Url);
        try
        {
            var vue = await ConnecterAsync(hote.MachineId, "mauvais");
            var fenetre = Application.FenetreDeSession(vue.Session!)!;

            var refus = await AttendreAsync(() => fenetre.OwnedWindows.OfType<MotDePasseRefuseDialog>().FirstOrDefault());
            Assert.Equal("Machine " + MainWindow.FormaterId(hote.MachineId), refus.CibleText.Text);
            Assert.Equal(EtatSession.Echec, vue.Session!.Etat);

            // « Fermer » arrête la connexion : l'onglet s'en va.
            refus.Close(false);
            await AttendreAsync(() => !Onglets().Any(t => t.Content == vue));
        }
        finally
        {
            FermerFenetresControle();
        }
    }

    [AvaloniaFact]
    public async Task TransfertDeFichiersListeLesDeuxPostes()
    {
        using var hote = new AgentDeTest(ControleRelais.Url);
        try
        {
            var vue = await ConnecterAsync(hote.MachineId, AgentDeTest.MotDePasse);
            await AttendreAsync(() => vue.Session!.FichiersDisponibles && vue.FichiersButton.IsEnabled);

            Cliquer(vue.FichiersButton);
            var fenetre = Application.FenetreDeSession(vue.Session!)!;
            var fichiers = await AttendreAsync(() => fenetre.OwnedWindows.OfType<TransfertFichiersWindow>().FirstOrDefault());

            await AttendreAsync(() => fichiers.VoletLocal.Liste.ItemCount > 0 && fichiers.VoletDistant.Liste.ItemCount > 0);
            Assert.True(fichiers.VoletDistant.Disponible);

            // Un fichier choisi à gauche, un dossier ouvert à droite : Envoyer le transfère.
            string source = Directory.CreateTempSubdirectory("ralnero-envoi-").FullName;
            string destination = Directory.CreateTempSubdirectory("ralnero-reception-").FullName;
            File.WriteAllText(Path.Combine(source, "note.txt"), "bonjour");
            await fichiers.VoletLocal.NaviguerAsync(source);
            await fichiers.VoletDistant.NaviguerAsync(destination);
            fichiers.VoletLocal.Liste.SelectedIndex = 0;
            Dispatcher.UIThread.RunJobs();
            Assert.True(fichiers.BtnEnvoyer.IsEnabled);
            Cliquer(fichiers.BtnEnvoyer);
            await AttendreAsync(() => File.Exists(Path.Combine(destination, "note.txt")));
        }
        finally
        {
            FermerFenetresControle();
        }
    }

    /// <summary>
    /// Saisit l'identifiant dans le panneau de la fenêtre principale (le mot de passe est celui
    /// du carnet, le serveur celui du remplaçant du relais) et rend l'onglet de la session.
    /// </summary>
    private static async Task<SessionView> ConnecterAsync(string machineId, string motDePasse)
    {
        // Comme PlateformeLinux.Installer au lancement : les mots de passe du carnet sont
        // protégés par la clé du dossier d'état.
        ProtectionSecrets.Courante = new ProtectionSecretsCleFichier(new ProtectionCleFichier(ControllerStateDirectories.Resoudre()));
        new CarnetStore().Enregistrer(machineId, "Machine d'essai", motDePasse, memoriserMotDePasse: true);
        var panneau = Champ<MainWindow>(Application, "_principale").PanneauControle;
        panneau.ServeurPersonnaliseCheck.IsChecked = true;
        panneau.ServeurBox.Text = ControleRelais.Url;
        panneau.IdBox.Text = machineId;
        Cliquer(panneau.ConnecterButton);
        return await AttendreAsync(() => Onglets().Select(t => t.Content).OfType<SessionView>()
            .FirstOrDefault(v => v.Session?.MachineId == machineId));
    }

    private static IEnumerable<TabItem> Onglets() =>
        Application.FenetresControle.SelectMany(f => f.Onglets.Items.OfType<TabItem>()).ToList();

    private static void FermerFenetresControle()
    {
        foreach (var fenetre in Application.FenetresControle.ToArray())
            fenetre.Close();
        Dispatcher.UIThread.RunJobs();
    }

    private static void Cliquer(Button bouton)
    {
        bouton.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        Dispatcher.UIThread.RunJobs();
    }

    private static async Task AttendreAsync(Func<bool> condition) =>
        await AttendreAsync(() => condition() ? condition : null);

    private static async Task<T> AttendreAsync<T>(Func<T?> valeur) where T : class
    {
        for (var debut = DateTime.UtcNow; DateTime.UtcNow - debut < Delai; await Task.Delay(50))
        {
            Dispatcher.UIThread.RunJobs();
            if (valeur() is { } trouve)
                return trouve;
        }
        throw new TimeoutException("Condition jamais remplie.");
    }

    private static T Champ<T>(object objet, string nom) =>
        (T)objet.GetType().GetField(nom, BindingFlags.Instance | BindingFlags.NonPublic)!.GetValue(objet)!;
}
