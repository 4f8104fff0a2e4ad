/*
 * Add-or-edit dialog for an address-book entry: the caller sets MachineId, Nom and optionally
 * MotDePasseConnu before showing it, the Opened handler copies them into the fields, and OK
 * returns a CarnetFiche while cancel or Escape returns null.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using RalneRo.Host.Session.Vues;

namespace RalneRo.Host.Session.Controle;

public partial class CarnetDialog : Window
{
    public string MachineId { get; set; } = "";
    public string Nom { get; set; } = "";
    public string? MotDePasseConnu { get; set; }

    public CarnetDialog()
    {
        InitializeComponent();
        // Fields are filled on Opened because the caller sets the properties after construction.
        Opened += delegate
        {
            IdBox.Text = MachineId;
            NomBox.Text = Nom;
            CibleText.Text = string.IsNullOrEmpty(MachineId) ? "Ajouter une machine" : "Modifier la fiche";
            // An empty MachineId means adding, so only then is the ID editable.
            IdBox.IsEnabled = string.IsNullOrEmpty(MachineId);
            if (MotDePasseConnu is not null)
            {
                MdpBox.Text = MotDePasseConnu;
                MemoriserCheck.IsChecked = true;
            }
            (string.IsNullOrEmpty(MachineId) ? IdBox : NomBox).Focus();
        };
    }

    private void SurOk(object? sender, RoutedEventArgs e)
    {
        var id = IdBox.Text?.Trim() ?? "";
        // An invalid ID keeps the dialog open and only sets a placeholder hint.
        if (!ControlePanel.EstIdValide(id))
        {
            IdBox.PlaceholderText = "9 chiffres attendus";
            return;
        }
        // A blank name falls back to the ID, and a null checkbox state counts as unchecked.
        Close(new CarnetFiche(id,
            string.IsNullOrWhiteSpace(NomBox.Text) ? id : NomBox.Text.Trim(),
            MdpBox.Text,
            MemoriserCheck.IsChecked == true));
    }

    private void SurAnnuler(object? sender, RoutedEventArgs e) => Close(null);

    protected override void OnKeyDown(KeyEventArgs e)
    {
        if (e.Key == Key.Escape) Close(null);
        base.OnKeyDown(e);
    }
}
