using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using RalneRo.Host.Session.Interface;
using RalneRo.Host.Session.MiseAJour;

namespace RalneRo.Host.Session;

/// <summary>
/// Dialogue « Version et mises à jour » (hôte) : version courante, état du service relais, vérification
/// immédiate et installation différée d'une version téléchargée (le service installe quand aucune session
/// n'est ouverte, puis redémarre RalneRo).
/// </summary>
public partial class MiseAJourDialog : Window
{
    private readonly Avalonia.Threading.DispatcherTimer _rafraichissement;

    public MiseAJourDialog()
    {
        InitializeComponent();
    }

    /// <summary>
    /// this() runs InitializeComponent first, so the named controls exist before they are used
    /// here.
    /// </summary>
    public MiseAJourDialog(IHoteLocal hote) : this()
    {
        VersionTitre.Text = "RalneRo " + VersionApplication.Courte;
        VersionComplete.Text = VersionApplication.Complete;

        var panneau = new PanneauMiseAJour(hote, MajEtatText, VerifierMajButton, InstallerMajButton);

        FermerButton.Click += (_, _) => Close();
        NouveautesButton.Click += async (_, _) =>
            await NouveautesDialog.MontrerHistoriqueAsync(this);

        // Rafraîchissement léger : l'état du service change sans action de cette fenêtre
        // (téléchargement en cours, version prête, installation différée).
        _rafraichissement = new Avalonia.Threading.DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        _rafraichissement.Tick += (_, _) => panneau.Rafraichir();
        _rafraichissement.Start();
        // Refresh once now so the state shows without waiting for the first one-second tick.
        panneau.Rafraichir();
        // Stop the timer on close; a started DispatcherTimer keeps ticking and keeps refreshing
        // the panel of a closed window.
        Closed += (_, _) => _rafraichissement.Stop();
    }
}
