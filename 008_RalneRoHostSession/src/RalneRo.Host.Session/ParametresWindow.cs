/*
 * Part of the settings window: it adds and removes manually entered salon entries and shows
 * telemetry status. To add or remove an entry, it re-reads the entries file, builds a new list,
 * writes it back through the host's state-file writer, reports the outcome in an info label and
 * refreshes the list. The telemetry checkboxes are loaded from host state. A status summary is
 * derived from the stored token and a status record read from the state folder. The checkbox
 * values are copied into a settings change record. It also holds the encoder choices offered to
 * the user.
 */
using System;
using Avalonia.Controls;
using Avalonia.Interactivity;
using System.IO;
using RalneRo.Host.Session.Identity;
using System.Threading.Tasks;
using RalneRo.Host.Session.Capture;
using PixelFormat = Vortice.DXGI.Format;
using RalneRo.Host.Session.Interface;
using Avalonia.Input;
using Avalonia.Media;
using RalneRo.Host.Session.Lanceur.Sources;
using RalneRo.Transport;
using Avalonia.Controls.Primitives;

namespace RalneRo.Host.Session;

/// <summary>Paramètres du service Hôte — les mêmes réglages que l'ancien Agent.</summary>
public partial class ParametresWindow : Window
{
    /// <summary>Encodeurs H.264 proposés : identifiant, libellé et description.</summary>
    internal static readonly (string Code, string Libelle, string Detail)[] ChoixEncodeurs =
    {
        ("auto", "Automatique", "Recommandé : carte graphique d'abord, logiciel en secours."),
        ("h264_nvenc", "NVIDIA NVENC", "Cartes GeForce, Quadro et RTX."),
        ("h264_qsv", "Intel Quick Sync", "Graphismes intégrés Intel et cartes Arc."),
        ("h264_amf", "AMD AMF", "Cartes et processeurs graphiques Radeon."),
        ("h264_mf", "Media Foundation", "Encodeur matériel générique de Windows."),
        ("libx264", "Logiciel (x264)", "Processeur uniquement : compatible partout, plus gourmand.")
    };

    /// <summary>Ajoute une entrée à la main, par la boîte de dialogue « Ajouter un jeu ».</summary>
    private async Task AjouterEntreeSalonAsync()
    {
        // A null result means the dialog was dismissed, so nothing is written and the list is not
        // refreshed.
        var entree = await new EntreeSalonDialog().ShowDialog<EntreeManuelle?>(this);
        if (entree is null)
        {
            return;
        }

        try
        {
            // Relit le fichier en direct avant d'y ajouter l'entrée.
            var entrees = EntreesManuelles.Lire(FichierEntreesSalon);
            // The name reported below comes from the out value ajoutee returned by AvecAjout, not
            // from the dialog result.
            var nouvelles = EntreesManuelles.AvecAjout(entrees, entree, out var ajoutee);
            await _hote.EcrireFichierEtatAsync(
                FichierEtat.EntreesSalon, EntreesManuelles.Serialiser(nouvelles));

            InfoEntreesSalon($"« {ajoutee.Nom} » ajouté.");
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or
            InvalidOperationException or ArgumentException)
        {
            // Only these four exception kinds are caught; any other exception leaves the method
            // before the list refresh.
            InfoEntreesSalon($"Entrée non enregistrée : {ex.Message}");
        }

        // The refresh runs after a successful write and after a caught failure alike.
        RafraichirEntreesSalon();
    }

    /// <summary>Retire l'entrée sélectionnée de la liste.</summary>
    private async Task RetirerEntreeSalonAsync()
    {
        // With no selected row of type LigneEntreeSalon, the method returns without writing or
        // refreshing.
        if (EntreesSalonList.SelectedItem is not LigneEntreeSalon ligne)
        {
            return;
        }

        try
        {
            // The entry is removed by Id from a fresh read of the file, not from the rows
            // currently displayed.
            var entrees = EntreesManuelles.SansEntree(EntreesManuelles.Lire(FichierEntreesSalon), ligne.Entree.Id);
            await _hote.EcrireFichierEtatAsync(
                FichierEtat.EntreesSalon, EntreesManuelles.Serialiser(entrees));

            InfoEntreesSalon($"« {ligne.Entree.Nom} » retiré.");
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or
            InvalidOperationException or ArgumentException)
        {
            InfoEntreesSalon($"Entrée non retirée : {ex.Message}");
        }

        RafraichirEntreesSalon();
    }

    private void InfoEntreesSalon(string texte)
    {
        EntreesSalonInfoText.Text = texte;
        EntreesSalonInfoText.IsVisible = true;
    }

    private void BrancherTelemetrie()
    {
        var etat = _hote.Etat;
        TelemetrieCheck.IsChecked = etat.Telemetrie;
        TelemetrieJournalCheck.IsChecked = etat.TelemetrieJournal;
        RafraichirTelemetrie();
    }

    private void RafraichirTelemetrie()
    {
        var hote = _hote;
        var etat = hote.Etat;
        // A non-empty DPAPI token string counts as an existing association.
        var association = !string.IsNullOrEmpty(etat.JetonTelemetrieDpapi);
        // Lire may yield null, which the null-conditional checks below treat as no error and no
        // send yet.
        var etatTelemetrie = Telemetrie.EtatTelemetrie.Lire(hote.DossierEtat);

        // The success class is set only when telemetry is on, a token is present and no error is
        // recorded; a missing status record counts as no error.
        PastilleTelemetrie.Classes.Set("succes", etat.Telemetrie && association && etatTelemetrie?.Erreur == null);
        CompteTelemetrieText.Text = !etat.Telemetrie ? "Télémétrie désactivée"
            : association ? "Télémétrie active"
            : "Télémétrie activée";
        // The checks run in priority order: the disabled message first, then the recorded error
        // text, then the waiting message when no send time exists, otherwise the elapsed time.
        EtatTelemetrieText.Text = !etat.Telemetrie ? "Aucune donnée n'est envoyée."
            : etatTelemetrie?.Erreur is { } erreur ? erreur
            : etatTelemetrie?.DernierEnvoiUtc is not { } dernier ? "En attente du premier envoi…"
            : $"Dernier envoi : {Depuis(dernier)}.";
    }

    private static string Depuis(DateTime utc)
    {
        // For example, an elapsed time of 45 s gives "il y a quelques secondes", 59.9 min
        // truncates to "il y a 59 min", and 2 h falls back to a local date and time.
        var ecart = DateTime.UtcNow - utc;
        return ecart.TotalSeconds < 60 ? "il y a quelques secondes"
            : ecart.TotalMinutes < 60 ? $"il y a {(int)ecart.TotalMinutes} min"
            : $"le {utc.ToLocalTime():dd/MM à HH:mm}";
    }

    /// <summary>
    /// Returns a copy of the modification with only the two telemetry fields replaced; an unchecked
    /// or indeterminate (null) box becomes false.
    /// </summary>
    private ModificationReglages AvecTelemetrie(ModificationReglages modification)
        => modification with
        {
            Telemetrie = TelemetrieCheck.IsChecked ?? false,
            TelemetrieJournal = TelemetrieJournalCheck.IsChecked ?? false
        };

    private void DetectionManetteImpossible(string message)
    {
        PiloteManetteText.Text = $"Détection impossible : {message}";
    }
}
