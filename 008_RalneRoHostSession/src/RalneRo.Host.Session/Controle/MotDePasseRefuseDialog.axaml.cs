using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;

namespace RalneRo.Host.Session.Controle;

// Notification "mauvais mot de passe" : quand la machine refuse le mot de
// passe d'accès ou le code saisi par le technicien, ce dialogue nomme le
// refus, rappelle qu'un code à usage unique change à chaque génération,
// et propose soit de relancer la connexion (saisie d'un autre mot de
// passe), soit de fermer l'onglet.
public partial class MotDePasseRefuseDialog : Window
{
    // ID machine affiché dans le libellé d'en-tête. Renseigné par la
    // fenêtre parente avant l'affichage.
    public string? MachineId { get; set; }

    public MotDePasseRefuseDialog()
    {
        InitializeComponent();
        // Populated on Opened, not in the constructor, because the parent sets MachineId after
        // construction and before showing.
        Opened += SurOuverture;
        KeyDown += SurToucheEnfoncee;
    }

    private void SurRecommencer(object? sender, RoutedEventArgs e)
        => Close(true);    // relancer la connexion → nouvelle saisie du mot de passe.

    private void SurFermer(object? sender, RoutedEventArgs e)
        => Close(false);   // arrêter la connexion.

    private void SurOuverture(object? sender, System.EventArgs e)
    {
        // A null or empty id leaves the header blank instead of showing a bare "Machine ".
        CibleText.Text = string.IsNullOrEmpty(MachineId)
            ? "" : "Machine " + MainWindow.FormaterId(MachineId);
        // Keyboard focus starts on the retry action.
        RecommencerButton.Focus();
    }

    // Échap ferme (l'action qui arrête proprement).
    private void SurToucheEnfoncee(object? sender, KeyEventArgs e)
    {
        // Escape returns false, the same result as the close button.
        if (e.Key == Key.Escape)
            Close(false);
    }
}
