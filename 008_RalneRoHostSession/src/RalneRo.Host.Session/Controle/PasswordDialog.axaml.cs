using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;

namespace RalneRo.Host.Session.Controle;

/// <summary>
/// Boîte de connexion : demande le mot de passe, ou le code à usage unique,
/// affiché sur le poste distant.
/// </summary>
public partial class PasswordDialog : Window
{
    /// <summary>
    /// Machine visée, affichée sous le titre de la boîte.
    /// </summary>
    public string MachineId { get; set; } = "";

    public PasswordDialog()
    {
        InitializeComponent();
        // MachineId is set after construction, so the target label is filled only when the window
        // opens.
        Opened += (_, _) =>
        {
            CibleText.Text = string.IsNullOrEmpty(MachineId) ? "" : $"Machine {MainWindow.FormaterId(MachineId)}";
            MdpBox.Focus();
        };
    }

    /// <summary>
    /// The caller gets the typed text as the dialog result; null means cancelled.
    /// </summary>
    private void SurOk(object? sender, RoutedEventArgs e) => Close(MdpBox.Text);
    private void SurAnnuler(object? sender, RoutedEventArgs e) => Close(null);
    private void SurKeyDown(object? sender, KeyEventArgs e)
    {
        if (e.Key == Key.Escape) Close(null);
    }
}
