/*
 * Holds the settings window's actions. CommitAsync saves the start-in-living-room flag, removes
 * the living-room shortcut on Windows when that mode is unchecked, and passes a validated
 * SteamGridDB key to _hote. ReverifierPiloteManetteAsync asks _hote to re-detect the gamepad
 * driver. TesterEncodeursAsync loads FFmpeg and then probes each H.264 encoder choice. The commit
 * and driver re-check do nothing with the host when _hote is null, and _testEnCours keeps encoder
 * tests from overlapping.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media.Immutable;
using RalneRo.Controller.Core.Reglages;
using RalneRo.Host.Session.Diagnostic;
using RalneRo.Host.Session.Lanceur;
using RalneRo.Host.Session.Lanceur.Sources;
using RalneRo.Host.Session.Salon;
using RalneRo.Media;
using Microsoft.Extensions.Logging;

namespace RalneRo.Host.Session;

public partial class ParametresWindow : Window
{
    /// <summary>
    /// Modèle de contenu sans fond visible : le contenu occupe toute la largeur.
    /// </summary>
    private static readonly FuncControlTemplate ModeleContenuSansFond = new((_, scope) =>
        new ContentPresenter
        {
            Name = "PART_ContentPresenter",
            Background = new ImmutableSolidColorBrush(0x00FFFFFFu),
            HorizontalContentAlignment = HorizontalAlignment.Stretch,
            [!ContentPresenter.ContentProperty] = new TemplateBinding(ContentControl.ContentProperty),
            [!ContentPresenter.ContentTemplateProperty] = new TemplateBinding(ContentControl.ContentTemplateProperty),
        }.RegisterInNameScope(scope));

    private async Task CommitAsync()
    {
        // The checkbox is read once, before any await, so later steps all use the same value.
        bool salon = ModeSalonCheck.IsChecked == true;

        var store = new ReglagesStore();
        try
        {
            // Only DemarrerEnSalon changes; the other stored settings are reloaded and written
            // back as they are. I/O and permission errors are ignored so the shortcut and key
            // steps still run.
            store.Sauvegarder(store.Charger() with { DemarrerEnSalon = DemarrerSalonCheck.IsChecked == true });
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
        }

        if (!salon && OperatingSystem.IsWindows())
        {
            RaccourciSalon.Retirer();
        }

        string cle = (CleSteamGridDbBox.Text ?? "").Trim();
        // An empty or all-blank entry skips validation and the host call.
        if (cle.Length > 0)
        {
            if (!JaquettesSteamGridDb.EstCleValide(cle))
            {
                CleSteamGridDbText.Text = "Clé non enregistrée : une clé SteamGridDB ne contient que des lettres et des chiffres.";
                // Returning here skips MAJCleSteamGridDb, so the error message stays visible and
                // the typed key stays in the box.
                return;
            }

            if (_hote is not null)
            {
                await _hote.DefinirCleSteamGridDbAsync(cle);
            }

            // The box is cleared even when _hote is null.
            CleSteamGridDbBox.Text = "";
        }

        MAJCleSteamGridDb();
    }

    private async Task ReverifierPiloteManetteAsync()
    {
        if (_hote is null)
        {
            return;
        }

        ReverifierManetteButton.IsEnabled = false;
        PiloteManetteText.Classes.Set("ok", false);
        PiloteManetteText.Text = "Détection du pilote…";
        try
        {
            string? motif = null;
            // The first delegate stores the host's reason in motif. The driver state is shown only
            // when TenterAsync returns true.
            if (await TenterAsync(
                    async () => motif = await _hote!.ReverifierManetteAsync(),
                    m => PiloteManetteText.Text = "Détection impossible : " + m))
            {
                AfficherPiloteManette(motif);
            }
        }
        finally { ReverifierManetteButton.IsEnabled = true; }
    }

    private async Task TesterEncodeursAsync()
    {
        // A second click while a test is running does nothing.
        if (_testEnCours)
        {
            return;
        }

        _testEnCours = true;
        _encodeursTestes = true;
        TesterEncodeursButton.IsEnabled = false;
        try
        {
            // Loading runs on the thread pool so the window stays responsive.
            bool charge = await Task.Run(FFmpegChargement.TenterChargement);
            FfmpegBandeau.IsVisible = !charge;
            if (!charge)
            {
                FfmpegText.Text = "Bibliothèques FFmpeg introuvables à côté de l'application : le mode vidéo H.264 est indisponible, le mode image reste utilisé. (" + FFmpegChargement.DernierEchec + ")";
                // Every choice, including "auto", is marked unavailable when FFmpeg fails to load.
                foreach (var (code, _, _) in ChoixEncodeurs)
                {
                    PoserEtat(code, "Indisponible", false, null);
                }
                return;
            }

            // "auto" is not probed. The other codecs are tested one after another, and a null
            // refusal means the codec is available.
            foreach (var (codec, _, _) in ChoixEncodeurs.Where(c => c.Item1 != "auto"))
            {
                PoserEtat(codec, "Test…", null, null);
                string? refus = await Task.Run(() => EncodeurH264.Tester(codec));
                PoserEtat(codec, refus is null ? "Disponible" : "Indisponible", refus is null, refus);
                if (refus is null)
                {
                    JournalAgent.Courant.LogInformation("Test des encodeurs (Paramètres) : {Codec} disponible.", codec);
                }
                else
                {
                    JournalAgent.Courant.LogWarning("Test des encodeurs (Paramètres) : {Codec} indisponible — {Refus}", codec, refus);
                }
            }
        }
        finally
        {
            // The finally block runs even after the early return, so the button is always enabled
            // again.
            _testEnCours = false;
            TesterEncodeursButton.IsEnabled = true;
        }
    }

    private sealed record LigneEntreeSalon(EntreeManuelle Entree)
    {
        /// <summary>
        /// When the address is blank, the program and arguments are shown instead. For example, Nom
        /// "Jeu", Programme "jeu.exe" and empty Arguments give "Jeu  —  jeu.exe", because TrimEnd
        /// drops the trailing space.
        /// </summary>
        public override string ToString() => $"{Entree.Nom}  —  {(string.IsNullOrWhiteSpace(Entree.Adresse) ? (Entree.Programme + " " + Entree.Arguments).TrimEnd() : Entree.Adresse)}";
    }
}
