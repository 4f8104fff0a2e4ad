/*
 * Collects a manual entry (name, program, arguments, address and image) and closes with that
 * entry, or with null when the user cancels. The browse buttons fill the path boxes from a host
 * file picker. Valider normalises the fields and checks them, and only closes the window when
 * nothing is refused.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Platform.Storage;
using RalneRo.Host.Session.Lanceur.Sources;

namespace RalneRo.Host.Session;

public partial class EntreeSalonDialog : Window
{
    /// <summary>
    /// Renvoie l'entrée à <c>Close</c>.
    /// </summary>
    public EntreeSalonDialog()
    {
        InitializeComponent();

        AnnulerButton.Click += (_, _) => Close(null);
        AjouterButton.Click += (_, _) => Valider();
        ParcourirProgrammeButton.Click += async (_, _) =>
        {
            string? choix = await ChoisirAsync(
                "Choisir le programme",
                new FilePickerFileType("Programmes") { Patterns = ["*.exe", "*.bat", "*.cmd", "*.lnk"] });
            if (choix is null)
                return;
            ProgrammeBox.Text = choix;
            // A blank name defaults to the picked file's name without extension, so
            // "C:\Jeux\Demo.exe" gives "Demo".
            if (string.IsNullOrWhiteSpace(NomBox.Text))
                NomBox.Text = System.IO.Path.GetFileNameWithoutExtension(choix);
        };
        ParcourirImageButton.Click += async (_, _) =>
        {
            string? choix = await ChoisirAsync("Choisir l'image", FilePickerFileTypes.ImageAll);
            if (choix is not null) ImageBox.Text = choix;
        };
    }

    /// <summary>Ouvre un sélecteur de fichier côté hôte et renvoie son chemin.</summary>
    private async System.Threading.Tasks.Task<string?> ChoisirAsync(string titre, FilePickerFileType type)
    {
        var fichiers = await StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = titre,
            AllowMultiple = false,
            FileTypeFilter = [type],
        });
        // A cancelled picker, or a file with no local path, gives null, and the caller then leaves
        // its box unchanged.
        return fichiers.Count > 0 ? fichiers[0].TryGetLocalPath() : null;
    }

    /// <summary>Valide la saisie avant de fermer la fenêtre.</summary>
    private void Valider()
    {
        var entree = new EntreeManuelle
        {
            Nom = NomBox.Text?.Trim() ?? "",
            Programme = Vide(ProgrammeBox.Text),
            Arguments = Vide(ArgumentsBox.Text),
            Adresse = Vide(AdresseBox.Text),
            Jaquette = Vide(ImageBox.Text),
        };

        string? refus = EntreesManuelles.Refus(entree);
        // The file checks run only after Refus accepts the entry, and only for filled fields. The
        // first refusal found is the one shown.
        if (refus is null && entree.Programme is not null && !System.IO.File.Exists(entree.Programme))
            refus = "Ce programme est introuvable.";
        if (refus is null && entree.Jaquette is not null && !System.IO.File.Exists(entree.Jaquette))
            refus = "Cette image est introuvable.";

        if (refus is not null)
        {
            // The window stays open so the user can correct the input.
            ErreurText.Text = refus;
            return;
        }

        Close(entree);
    }

    /// <summary>
    /// Blank or whitespace-only text becomes null, so optional fields are absent rather than empty.
    /// Any other text is trimmed.
    /// </summary>
    private static string? Vide(string? texte) =>
        string.IsNullOrWhiteSpace(texte) ? null : texte.Trim();
}
