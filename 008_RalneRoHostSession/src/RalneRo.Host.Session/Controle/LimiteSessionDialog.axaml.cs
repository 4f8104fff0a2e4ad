/*
 * Shows a notice that a session hit the free-version time limit and closes with true when the user
 * picks reconnect, or false on close or Escape. Set MachineId and Minutes before the window opens,
 * because the text is built only in the Opened handler.
 */
using System;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using RalneRo.Controller.Core;
using RalneRo.Controller.Core.Comptes;
using RalneRo.Protocol.Comptes;

namespace RalneRo.Host.Session.Controle;

public partial class LimiteSessionDialog : Window
{
    public string MachineId { get; set; } = "";
    /// <summary>Durée maximale en minutes.</summary>
    public int Minutes { get; set; }

    public LimiteSessionDialog()
    {
        InitializeComponent();
        OffresButton.Click += OnOffres;
        FermerButton.Click += OnFermer;
        ReconnecterButton.Click += OnReconnecter;
        Opened += Ouvert;
        KeyDown += SurToucheEnfoncee;
    }

    private void Ouvert(object? sender, EventArgs e)
    {
        // An empty MachineId leaves the target line blank instead of formatting it.
        CibleText.Text = string.IsNullOrEmpty(MachineId) ? "" : "Machine " + MainWindow.FormaterId(MachineId);

        // With Minutes of zero or less the message omits the number; for example, 30 yields
        // "limite chaque session à 30 minutes".
        MessageText.Text = Minutes > 0
            ? $"La version gratuite limite chaque session à {Minutes} minutes. Veuillez vous reconnecter."
              + " Les offres Pro et Gamer n'ont pas de limite de durée."
            : "La version gratuite limite la durée de chaque session. Veuillez vous reconnecter.";

        ReconnecterButton.Focus();
    }

    private void SurToucheEnfoncee(object? sender, KeyEventArgs e)
    {
        if (e.Key == Key.Escape) Close(false);
    }

    private void OnReconnecter(object? sender, RoutedEventArgs e) => Close(true);

    private void OnFermer(object? sender, RoutedEventArgs e) => Close(false);

    /// <summary>
    /// Any failure while building or launching the URI is swallowed, so the dialog stays open.
    /// </summary>
    private async void OnOffres(object? sender, RoutedEventArgs e)
    {
        try
        {
            // Page de tarification du site propre au serveur connecté.
            await Launcher.LaunchUriAsync(new Uri(
                SiteRalneRo.Pour(ServeurComptes.Courant) + "/#tarifs"));
        }
        catch { }
    }
}
