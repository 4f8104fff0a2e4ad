/*
 * Shows a modal Avalonia window that lists release notes. One static entry point asks
 * SuiviNouveautes for notes after an update. The other asks NotesVersion for the history. Each
 * passes its list to the constructor, which sets the title and version line and then adds one
 * block per note to NotesPanel. ConstruireNote turns a note into a date label above a bordered
 * card, with one row per line: a genre badge beside wrapped text.
 */
using System.Collections.Generic;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using RalneRo.Controller.Core.Nouveautes;

namespace RalneRo.Host.Session;

/// <summary>
/// La fenêtre des nouveautés : affichée une fois, juste après une mise<br/>
/// à jour de RalneRo, puis rappelable à la demande. Elle ne fait que<br/>
/// présenter ce que <see cref="SuiviNouveautes" /> a décidé d'afficher.
/// </summary>
public partial class NouveautesDialog : Window
{
    /// <summary>
    /// La fenêtre des dernières nouveautés, si <see cref="SuiviNouveautes" /><br/>
    /// en a à montrer et que la fenêtre propriétaire est visible.
    /// </summary>
    public static async System.Threading.Tasks.Task MontrerSiNouveauAsync(Window proprietaire)
    {
        IReadOnlyList<NoteAffichee> notes;
        // Only I/O and access errors are swallowed here, which skips the dialog for this run; any
        // other exception goes on to the caller.
        try
        {
            notes = new SuiviNouveautes().PrendreAMontrer(
                NotesVersion.Toutes, NotesVersion.PlateformeCourante);
        }
        catch (System.Exception erreur) when (erreur is System.IO.IOException
                                           or System.UnauthorizedAccessException)
        {
            return; // au prochain lancement peut-être
        }

        // No dialog opens when the list is empty or the owner window is not visible.
        if (notes.Count == 0 || !proprietaire.IsVisible)
        {
            return;
        }

        var fenetre = new NouveautesDialog(notes, historique: false);
        await fenetre.ShowDialog(proprietaire);
    }

    /// <summary>
    /// Les nouveautés des toutes dernières versions, à la demande.
    /// </summary>
    public static System.Threading.Tasks.Task MontrerHistoriqueAsync(Window proprietaire)
    {
        // Unlike the update path, this call has no try/catch, so an I/O error here reaches the
        // caller; 20 is passed straight to Historique.
        IReadOnlyList<NoteAffichee> notes = NotesVersion.Historique(
            NotesVersion.Toutes, NotesVersion.PlateformeCourante, 20);
        return new NouveautesDialog(notes, historique: true).ShowDialog(proprietaire);
    }

    /// <summary>
    /// The other constructor chains to this one, so the XAML controls and the close handler exist
    /// before the texts and notes are filled in.
    /// </summary>
    public NouveautesDialog()
    {
        InitializeComponent();
        FermerButton.Click += (_, _) => Close();
    }

    public NouveautesDialog(IReadOnlyList<NoteAffichee> notes, bool historique) : this()
    {
        TitreText.Text = historique ? "Nouveautés de RalneRo" : "RalneRo a été mis à jour";
        VersionText.Text = historique
            ? $"Version installée : {VersionApplication.Courte}"
            : $"Voici les nouveautés de la version {VersionApplication.Courte}.";

        // An empty list gets a placeholder text; in practice only the history path can reach this,
        // since the update path returns earlier on zero notes.
        if (notes.Count == 0)
        {
            NotesPanel.Children.Add(new TextBlock { Text = "Aucune note pour le moment.", Classes = { "doux" } });
        }

        foreach (NoteAffichee note in notes)
        {
            NotesPanel.Children.Add(ConstruireNote(note));
        }
    }

    private static Control ConstruireNote(NoteAffichee note)
    {
        var carte = new StackPanel { Spacing = 8 };

        foreach (LigneNouveaute ligne in note.Lignes)
        {
            // The Auto column fits the badge, and the star column gives the text the remaining
            // width so it can wrap.
            var grille = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*"), ColumnSpacing = 10 };

            var puce = new Border
            {
                Classes = { "puce" },
                Padding = new Thickness(8, 1),
                MinWidth = 74,
                VerticalAlignment = VerticalAlignment.Top,
                Child = new TextBlock
                {
                    Text = NotesVersion.LibelleGenre(ligne.Genre),
                    FontSize = 11,
                    FontWeight = FontWeight.SemiBold,
                    HorizontalAlignment = HorizontalAlignment.Center,
                },
            };
            // Les ajouts ressortent avec la couleur d'accent.
            if (ligne.Genre == GenreNouveaute.Nouveaute)
            {
                // A resource binding, rather than a fixed brush, lets the background follow
                // changes to the AccentDoux resource, such as a theme switch.
                puce.Bind(Border.BackgroundProperty, puce.GetResourceObservable("AccentDoux"));
            }
            grille.Children.Add(puce);

            var texte = new TextBlock
            {
                Text = ligne.Texte,
                TextWrapping = Avalonia.Media.TextWrapping.Wrap,
                FontSize = 13,
            };
            // The badge stays in column 0 by default, so only the text needs an explicit column.
            Grid.SetColumn(texte, 1);
            grille.Children.Add(texte);

            carte.Children.Add(grille);
        }

        // The date sits above the card instead of inside it.
        return new StackPanel
        {
            Spacing = 8,
            Children =
            {
                new TextBlock { Text = note.Date, Classes = { "etiquette" } },
                new Border
                {
                    Classes = { "carte" },
                    Padding = new Thickness(14, 12),
                    Child = carte,
                },
            },
        };
    }
}
