/*
 * Settings-page logic of the host window. RemplirDepuisEtat copies the host's persisted state and
 * live snapshot into the controls. EnregistrerAsync gathers the controls into one
 * ModificationReglages and sends it to the host; only if the host accepts it does it commit and
 * save the per-user choices. Those per-user choices (always relay, start in living-room mode,
 * autostart) live in a local settings store or the OS, not in the host state. The _chargement flag
 * mutes theme writes while the page fills itself, _salonBranche keeps the living-room handlers
 * from being attached twice, and _panneauMaj owns the update controls.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Threading;
using RalneRo.Host.Session.Interface;
using RalneRo.Host.Session.Lanceur;
using RalneRo.Protocol;

namespace RalneRo.Host.Session;

public partial class ParametresWindow : Window
{
    /// <summary>
    /// Updates the status row of one encoder. An unknown codec is ignored. A null ok clears both
    /// style classes, giving a neutral look, and a null detail leaves the badge with no tooltip.
    /// </summary>
    private void PoserEtat(string codec, string texte, bool? ok, string? detail = null)
    {
        if (!_lignesEncodeurs.TryGetValue(codec, out var ligne)) return;
        ligne.Libelle.Text = texte;
        ligne.Etat.Classes.Set("ok", ok == true);
        ligne.Etat.Classes.Set("erreur", ok == false);
        ToolTip.SetTip(ligne.Etat, detail);
    }

    private void BrancherTheme()
    {
        // SurChoixTheme reads this flag, so the programmatic check below does not write the stored
        // theme back.
        _chargement = true;
        switch (Apparence.Lire())
        {
            case "sombre": ThemeSombre.IsChecked = true; break;
            case "systeme": ThemeSysteme.IsChecked = true; break;
            // Any stored value other than the two known codes falls back to the light theme.
            default: ThemeClair.IsChecked = true; break;
        }
        _chargement = false;
        ThemeClair.IsCheckedChanged += (_, _) => SurChoixTheme(ThemeClair, "clair");
        ThemeSombre.IsCheckedChanged += (_, _) => SurChoixTheme(ThemeSombre, "sombre");
        ThemeSysteme.IsCheckedChanged += (_, _) => SurChoixTheme(ThemeSysteme, "systeme");
    }

    /// <summary>Appliqué dès le clic : la page se change sous les yeux de l'opératrice.</summary>
    private void SurChoixTheme(RadioButton bouton, string theme)
    {
        // Unchecking the previous button fires too. The IsChecked test makes only the newly
        // selected button write, so one switch gives one write.
        if (!_chargement && bouton.IsChecked == true) Apparence.Definir(theme);
    }

    /// <summary>
    /// Most values come from the host's persisted state. Reasons a feature is unavailable come from
    /// the live snapshot and replace the explanatory texts. The always-relay box is read from the
    /// local settings store instead.
    /// </summary>
    private void RemplirDepuisEtat()
    {
        var etat = _hote.Etat;
        var instantane = _hote.Instantane;
        NomMachineBox.Text = etat.MachineName;
        ServeurUrlBox.Text = ServeurRelais.Personnalise(etat.ServeurUrl);
        ReduireTrayCheck.IsChecked = etat.ReduireBarreSysteme;
        MajAutoCheck.IsChecked = etat.MajAuto;
        OptimisationGpuCheck.IsChecked = etat.OptimisationGpu;
        PartageSonCheck.IsChecked = etat.PartageSon;
        PressePapiersCheck.IsChecked = etat.PressePapiers;
        TunnelsCheck.IsChecked = etat.Tunnels;
        ChargerSalon(etat);
        TransfertFichiersCheck.IsChecked = etat.TransfertFichiers;
        ConnexionDirecteCheck.IsChecked = etat.ConnexionDirecte;
        ChiffrerVideoDirecteCheck.IsChecked = etat.ChiffrerVideoDirecte;
        DecouverteLocaleCheck.IsChecked = etat.DecouverteLocale;
        AccesLocalCheck.IsChecked = etat.AccesLocal;
        ToujoursRelaisCheck.IsChecked = new Controller.Core.Reglages.ReglagesStore().Charger().ToujoursRelais;
        ManetteCheck.IsChecked = etat.Manette;
        AfficherPiloteManette(instantane.MotifManetteIndisponible);
        ChargerMicro(etat, instantane.MotifMicroIndisponible);
        var raisonSon = instantane.MotifSonIndisponible;
        // The text is replaced only when a reason exists; otherwise the text set in the markup
        // stays.
        if (raisonSon != null) PartageSonText.Text = $"Son indisponible sur cette machine : {raisonSon}.";
        try
        {
            // Autostart is read from the store of the running platform. If that read throws, the
            // box is disabled rather than showing a guessed value.
            AutoDemarrageCheck.IsChecked =
                OperatingSystem.IsWindows() ? Identity.AutostartManager.EstActive() : Linux.AutostartLinux.EstActive();
        }
        catch (Exception)
        {
            AutoDemarrageCheck.IsEnabled = false; // registre inaccessible : contrôle grisé, rien à inventer
        }
    }

    /// <summary>Lecture seule : le débit et l'encodeur mesurés en continu sur le mode
    /// fluide, pour que l'opératrice voie si une cible est tenable sur sa ligne.</summary>
    private void RafraichirRegulation()
    {
        // Does nothing while no host is attached.
        if (_hote == null) return;
        var instantane = _hote.Instantane;
        var r = instantane.Regulation;
        // Example: Fps 30, Qualite 70, Scale 100, QualiteAuto true, FpsAuto false, target 0 gives
        // "En service : 30 ips · qualité 70 · échelle 100 %" then "Auto : qualité oui, fluidité
        // non". The target segment appears only when it is above zero.
        ReglageActifText.Text =
            $"En service : {r.Fps} ips · qualité {r.Qualite} · échelle {r.Scale} %\n" +
            $"Auto : qualité {(r.QualiteAuto ? "oui" : "non")}, fluidité {(r.FpsAuto ? "oui" : "non")}" +
            (r.CibleDebitKoParSeconde > 0 ? $" · cible {r.CibleDebitKoParSeconde} ko/s" : "");
        var codec = instantane.CodecVideoActif;
        // The friendly name comes from the encoder choice list. It falls back to the raw codec
        // code, then to an empty string.
        var nom = ChoixEncodeurs.FirstOrDefault(c => c.Code == codec).Libelle ?? codec ?? "";
        CodecActifText.Text = codec == null
            ? "Aucun encodage vidéo en cours : le mode « fluide » démarre quand un contrôleur le demande."
            : $"Encodeur en service : {nom} ({codec}).";
    }

    /// <summary>
    /// Hides the settings that act only on Windows: GPU tuning, automatic updates, the driver
    /// download, and the living-room resolution and startup cards. The update text is replaced with
    /// the package-manager note.
    /// </summary>
    private void MasquerReglagesWindows()
    {
        // Hides the enclosing Border card, not just the checkbox. With no Border ancestor, Ancetre
        // returns null and Masquer returns at once.
        Masquer(Ancetre<Border>(OptimisationGpuCheck));
        if (Ancetre<Grid>(MajAutoCheck) is { } bloc) Masquer(bloc, separateur: true);
        // With the panel cleared, RafraichirMiseAJour does nothing.
        _panneauMaj = null;
        InstallerMajButton.IsVisible = false;
        VerifierMajButton.IsVisible = false;
        MajEtatText.Text = "Mises à jour par le gestionnaire de paquets (apt) depuis le paquet .deb.";

        TelechargerViGEmButton.IsVisible = false;

        Masquer(CarteResolutionSalon);
        // Only this card is hidden; a separator above it is left in place.
        CarteDemarrageSalon.IsVisible = false;
    }

    /// <summary>
    /// The search starts at the parent, so the control itself never matches. It returns null when
    /// the chain ends or reaches a parent that is not a Control.
    /// </summary>
    private static T? Ancetre<T>(Control controle) where T : Control
    {
        Control? c = controle.Parent as Control;
        while (c != null && c is not T)
            c = c.Parent as Control;
        return c as T;
    }

    /// <summary>Masque un contrôle et, si demandé, sa ligne de titre ou son séparateur
    /// juste au-dessus.</summary>
    private static void Masquer(Control controle, bool avecTitre = false, bool separateur = false)
    {
        if (controle == null) return;
        controle.IsVisible = false;
        if ((avecTitre || separateur) && controle.Parent is Panel panel)
        {
            var i = panel.Children.IndexOf(controle);
            // avecTitre wins when both flags are set, and then only a StackPanel title is hidden.
            // Example: children [Border, Grid]; hiding the Grid with separateur also hides the
            // Border at index 0. The i > 0 test protects a first child.
            if (i > 0 && (avecTitre ? panel.Children[i - 1] is StackPanel : panel.Children[i - 1] is Border))
                panel.Children[i - 1].IsVisible = false;
        }
    }

    private void RafraichirProfilGpu()
    {
        var e = LireEtatProfilGpu(_hote.DossierEtat);
        // The service's message is preferred, then its phase. A missing or unreadable state shows
        // the unknown-state text.
        GpuEtatText.Text = e != null ? e.Message ?? e.Phase : "État inconnu : service RalneRo absent ou pas encore passé.";
    }

    /// <summary>État que le service tient du profil graphique : lu là où il l'écrit,
    /// sans jamais faire échouer la page.</summary>
    internal static EtatProfilGpu? LireEtatProfilGpu(string dossierEtat)
    {
        // A missing file, an I/O or access error, and malformed JSON all give null, so callers
        // treat an unreadable state like an absent one.
        try
        {
            var fichier = Path.Combine(dossierEtat, "gpu.json");
            return File.Exists(fichier)
                ? JsonSerializer.Deserialize<EtatProfilGpu>(File.ReadAllBytes(fichier))
                : null;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            return null;
        }
    }

    private void BrancherMiseAJour(IHoteLocal hote)
    {
        MajVersionText.Text = "Version installée : " + VersionApplication.Courte;
        // The panel receives the status text and both buttons and drives them from then on;
        // RafraichirMiseAJour only forwards to it.
        _panneauMaj = new MiseAJour.PanneauMiseAJour(hote, MajEtatText, VerifierMajButton, InstallerMajButton);
    }

    /// <summary>Suit l'activité du panneau de mise à jour.</summary>
    private void RafraichirMiseAJour() => _panneauMaj?.Rafraichir();

    /// <summary>Sous Windows, le pilote vit dans le programme lui-même : on dit où s'en
    /// remettre, pas de le télécharger séparément.</summary>
    private void AfficherPiloteManette(string? motif)
    {
        // The green style applies only when there is no reason the driver is unavailable.
        PiloteManetteText.Classes.Set("ok", motif == null);
        PiloteManetteText.Text = motif == null
            ? "Installé ✓ — les contrôleurs en Mode jeu peuvent utiliser leur manette."
            : OperatingSystem.IsWindows()
                ? $"Non disponible : {motif}. Le pilote s'installe avec RalneRo : réinstallez RalneRo (ou installez ViGEmBus vous-même), puis cliquez sur « Revérifier »."
                : $"Non disponible : {motif}.";
        // The download button shows only on Windows with a missing driver; MasquerReglagesWindows
        // hides it again elsewhere.
        TelechargerViGEmButton.IsVisible = OperatingSystem.IsWindows() && motif != null;
    }

    private void SurTelechargerViGEm(object? sender, RoutedEventArgs e)
    {
        // A null result means the browser opened. On Windows the opener's description becomes the
        // error; other systems get a fixed message and nothing is opened.
        var erreur = OperatingSystem.IsWindows()
            ? (Manette.OuvertureLien.Ouvrir("https://github.com/nefarius/ViGEmBus/releases", out var d) ? null : d)
            : "navigateur non pris en charge sur cet OS";
        if (erreur is not null)
            PiloteManetteText.Text = "Ouverture du navigateur impossible (" + erreur + ")" +
                (OperatingSystem.IsWindows() ? " — adresse : https://github.com/nefarius/ViGEmBus/releases" : "");
    }

    private async Task EnregistrerAsync()
    {
        // The host is captured once so the lambda below uses the same instance as the rest of the
        // save.
        var hote = _hote;
        var modif = new ModificationReglages
        {
            MachineName = NomMachineBox.Text?.Trim() ?? "",
            ServeurUrl = ServeurUrlBox.Text?.Trim() ?? "",
            ReduireBarreSysteme = ReduireTrayCheck.IsChecked == true,
            MajAuto = MajAutoCheck.IsChecked == true,
            EncodeurVideo = EncodeurChoisi(),
            OptimisationGpu = OptimisationGpuCheck.IsChecked == true,
            PartageSon = PartageSonCheck.IsChecked == true,
            PressePapiers = PressePapiersCheck.IsChecked == true,
            Tunnels = TunnelsCheck.IsChecked == true,
            ModeSalon = ModeSalonCheck.IsChecked == true,
            SalonResolutionAssortie = ResolutionSalonCheck.IsChecked == true,
            TransfertFichiers = TransfertFichiersCheck.IsChecked == true,
            ConnexionDirecte = ConnexionDirecteCheck.IsChecked == true,
            ChiffrerVideoDirecte = ChiffrerVideoDirecteCheck.IsChecked == true,
            DecouverteLocale = DecouverteLocaleCheck.IsChecked == true,
            AccesLocal = AccesLocalCheck.IsChecked == true,
            Manette = ManetteCheck.IsChecked == true,
        };

        // Telemetry fields, then microphone fields, are layered on with copies made by with; the
        // microphone values are set last.
        modif = AvecMicro(AvecTelemetrie(modif));

        // If the host rejects the change, the footer shows why and the method returns. Nothing is
        // committed, and no local setting or autostart change is written.
        if (!await TenterAsync(
                () => hote.AppliquerAsync(modif, CancellationToken.None),
                m =>
                {
                    PiedText.Classes.Set("ok", false);
                    PiedText.Text = "Réglages non enregistrés : " + m;
                }))
            return;
        // Local-only settings are written only after the host has accepted and committed its own.
        await CommitAsync();
        EnregistrerReglagesUtilisateur();
        ConfirmerEnregistrement();
    }

    /// <summary>Les réglages personnels sont enregistrés localement en même temps que ceux de l'hôte,
    /// avec l'inscription au démarrage.</summary>
    private void EnregistrerReglagesUtilisateur()
    {
        var store = new Controller.Core.Reglages.ReglagesStore();
        var voulu = ToujoursRelaisCheck.IsChecked == true;
        // The store is written only when the value changed. The copy is based on a fresh load so
        // other stored fields are kept.
        if (store.Charger().ToujoursRelais != voulu)
            store.Sauvegarder(store.Charger() with { ToujoursRelais = voulu });
        try
        {
            // A failure is swallowed and the checkbox is not reverted; the real state shows on the
            // next fill.
            if (OperatingSystem.IsWindows())
                Identity.AutostartManager.DefinirActif(AutoDemarrageCheck.IsChecked == true);
            else
                Linux.AutostartLinux.DefinirActif(AutoDemarrageCheck.IsChecked == true);
        }
        catch (Exception) { /* inscription inaccessible : le réglage suit, l'état réel reste affiché */ }
    }

    /// <summary>Une confirmation discrète, dans le pied de page et sur le bouton.</summary>
    private void ConfirmerEnregistrement()
    {
        PiedText.Classes.Set("ok", true);
        PiedText.Text = "Réglages enregistrés et appliqués.";
        EnregistrerButton.Content = "Enregistré ✓";
        // The button label comes back after two seconds; each save schedules its own restore.
        DispatcherTimer.RunOnce(() => EnregistrerButton.Content = "Enregistrer", TimeSpan.FromSeconds(2));
    }

    /// <summary>Sous Windows le câble audio virtuel (VB-CABLE) est sollicité automatiquement :
    /// on l'offre aussi dans le choix, sous un intitulé explicite.</summary>
    private static bool SortieAutomatique => OperatingSystem.IsWindows();

    /// <summary>
    /// List order on Windows: 0 automatic, 1 default output, then the device names. Elsewhere: 0
    /// default output, then the device names.
    /// </summary>
    private void ChargerMicro(Identity.HostState etat, string? motifIndisponible)
    {
        MicroCheck.IsChecked = etat.Micro;
        if (motifIndisponible != null) MicroText.Text = $"Micro indisponible sur cette machine : {motifIndisponible}.";

        IReadOnlyList<string> sorties = OperatingSystem.IsLinux()
            ? Linux.MicroVirtuelPulse.Lister()
            : OperatingSystem.IsWindows()
                ? Micro.SortiesAudio.Lister()
                : Array.Empty<string>();
        // Le câble virtuel n'est cherché que sous Windows.
        var cable = SortieAutomatique ? Micro.SortiesAudio.CableVirtuel(sorties) : null;
        SortieMicroCombo.Items.Clear();
        if (SortieAutomatique)
            SortieMicroCombo.Items.Add(cable == null
                ? "Automatique — sortie par défaut (aucun câble audio virtuel installé)"
                : "Automatique — " + cable);
        SortieMicroCombo.Items.Add(LibelleSortieParDefaut);
        foreach (var s in sorties) SortieMicroCombo.Items.Add(s);
        var index = 0;
        // The default-output marker maps to slot 1 only when the automatic entry exists. A null
        // saved output keeps index 0.
        if (SortieAutomatique && etat.SortieMicro == "*sortie-par-defaut") index = 1;
        else if (etat.SortieMicro is { } s)
        {
            index = SortieMicroCombo.Items.IndexOf(s);
            // A saved device that is no longer listed is appended and selected, so the stored
            // choice stays visible.
            if (index < 0) { SortieMicroCombo.Items.Add(s); index = SortieMicroCombo.ItemCount - 1; } // mémorisée absente : on la montre
        }
        SortieMicroCombo.SelectedIndex = index;
        // The cable download button shows only on Windows when no virtual cable was found.
        ObtenirVbCableButton.IsVisible = SortieAutomatique && cable == null;
    }

    /// <summary>
    /// ChangerSortieMicro is always true, so the chosen output, null included, is always sent.
    /// </summary>
    private ModificationReglages AvecMicro(ModificationReglages modification) =>
        modification with { Micro = MicroCheck.IsChecked == true,
                SortieMicro = SortieMicroChoisie(),
                ChangerSortieMicro = true };

    /// <summary>Ce qui a été choisi dans la liste : null (automatique), le marqueur de sortie par défaut, ou un nom de sortie.</summary>
    private string? SortieMicroChoisie()
    {
        var i = SortieMicroCombo.SelectedIndex;
        // Windows example: index 0 gives null, 1 gives the marker, 3 gives that device name.
        // Elsewhere index 0 (default) and -1 (no selection) both give null.
        if (SortieAutomatique) return i switch { <= 0 => null, 1 => "*sortie-par-defaut", _ => SortieMicroCombo.SelectedItem as string };
        return i <= 0 ? null : SortieMicroCombo.SelectedItem as string;
    }

    /// <summary>Lien vers le câble audio virtuel.</summary>
    private void SurObtenirVbCable(object? sender, RoutedEventArgs e)
    {
        // Does nothing off Windows; a failure shows the error and the page in the microphone text.
        if (OperatingSystem.IsWindows() && !Manette.OuvertureLien.Ouvrir("https://vb-audio.com/Cable/", out var erreur))
            MicroText.Text = "Ouverture du navigateur impossible (" + erreur + ") — adresse : https://vb-audio.com/Cable/";
    }

    // ── Salon ────────────────────────────────────────────────────────────────

    private string FichierEntreesSalon => RalneRo.Host.Session.Lanceur.Sources.EntreesManuelles.Chemin(_hote.DossierEtat);

    private void ChargerSalon(Identity.HostState etat)
    {
        ModeSalonCheck.IsChecked = etat.ModeSalon;
        ResolutionSalonCheck.IsChecked = etat.SalonResolutionAssortie;
        DemarrerSalonCheck.IsChecked = new Controller.Core.Reglages.ReglagesStore().Charger().DemarrerEnSalon;
        // The key box is always emptied; MAJCleSteamGridDb shows whether a key exists.
        CleSteamGridDbBox.Text = ""; // jamais pré-remplie : la clé n'est pas relue
        MAJCleSteamGridDb();
        // The page can be filled again, but its handlers are attached only on the first pass.
        if (!_salonBranche)
        {
            _salonBranche = true;
            RaccourciSalonButton.Click += (_, _) => CreerRaccourciSalon();
            ModeSalonCheck.IsCheckedChanged += (_, _) => MAJCarteEntreesSalon();
            EntreesSalonList.SelectionChanged += (_, _) => MAJCarteEntreesSalon();
            AjouterEntreeSalonButton.Click += async (_, _) => await AjouterEntreeSalonAsync();
            RetirerEntreeSalonButton.Click += async (_, _) => await RetirerEntreeSalonAsync();
            PageSteamGridDbButton.Click += (_, _) =>
            {
                var erreur = "navigateur non pris en charge sur cet OS";
                // The message depends only on whether the opener succeeded; its out value replaces
                // the initial error text.
                CleSteamGridDbText.Text = Manette.OuvertureLien.Ouvrir(PageCleSteamGridDb, out erreur)
                    ? "Page des clés d'API ouverte dans votre navigateur."
                    : "Ouverture du navigateur impossible (" + erreur + ") — adresse : https://www.steamgriddb.com/profile/preferences/api";
            };
            RetirerCleSteamGridDbButton.Click += async (_, _) =>
            {
                // With no host the call is skipped and the box is cleared anyway. A failed removal
                // keeps the error message and leaves the box as it is.
                if (_hote != null && !await TenterAsync(() => _hote.DefinirCleSteamGridDbAsync(null, CancellationToken.None),
                        m => CleSteamGridDbText.Text = "Clé non retirée : " + m))
                    return;
                CleSteamGridDbBox.Text = "";
                MAJCleSteamGridDb();
            };
        }
        RafraichirEntreesSalon();
    }

    private void MAJCleSteamGridDb()
    {
        // A missing host counts as no stored key.
        var definie = _hote?.Instantane.CleSteamGridDbDefinie == true;
        CleSteamGridDbBox.PlaceholderText = definie ? "Clé enregistrée — coller une autre clé pour la remplacer" : "Coller la clé d'API";
        RetirerCleSteamGridDbButton.IsEnabled = definie;
        CleSteamGridDbText.Text = definie
            ? "Clé enregistrée : les jeux sans jaquette sont aussi cherchés sur SteamGridDB."
            : "Aucune clé : seul Steam est interrogé.";
    }

    private void RafraichirEntreesSalon()
    {
        // Entries are read again from the state folder's file on each refresh and wrapped as list
        // rows.
        EntreesSalonList.ItemsSource = RalneRo.Host.Session.Lanceur.Sources.EntreesManuelles.Lire(FichierEntreesSalon)
            .Select(e => new LigneEntreeSalon(e)).ToArray();
        MAJCarteEntreesSalon();
    }

    /// <summary>Grisé hors mode salon (on n'efface rien) ; les boutons suivent la sélection.</summary>
    private void MAJCarteEntreesSalon()
    {
        // Every living-room card is disabled and dimmed to 0.55 rather than hidden; nothing it
        // holds is erased.
        var actif = ModeSalonCheck.IsChecked == true;
        CarteEntreesSalon.IsEnabled = actif;
        CarteEntreesSalon.Opacity = actif ? 1 : 0.55;
        // Inopérante hors du mode salon : grisée comme l'autre, pas cachée — sinon
        // la page gagne de la hauteur d'un seul coup quand on coche la case.
        CarteResolutionSalon.IsEnabled = actif;
        CarteResolutionSalon.Opacity = actif ? 1 : 0.55;
        // Idem : Démarrage n'a d'effet qu'une fois le mode salon actif, et la page
        // ne doit pas gagner sa hauteur d'un seul coup sur un seul clic.
        CarteDemarrageSalon.IsEnabled = actif;
        CarteDemarrageSalon.Opacity = actif ? 1 : 0.55;
        CarteJaquettesSalon.IsEnabled = actif;
        CarteJaquettesSalon.Opacity = actif ? 1 : 0.55;
        // The shortcut label is computed only on Windows, from whether the shortcut already
        // exists.
        if (OperatingSystem.IsWindows())
            RaccourciSalonButton.Content = RalneRo.Host.Session.Salon.RaccourciSalon.Existe() ? "Recréer le raccourci" : "Créer le raccourci";
        // An empty list is swapped for its placeholder text.
        var vide = EntreesSalonList.ItemCount == 0;
        EntreesSalonList.IsVisible = !vide;
        EntreesSalonVideText.IsVisible = vide;
        // Removal needs a selected entry.
        RetirerEntreeSalonButton.IsEnabled = EntreesSalonList.SelectedItem != null;
    }

    private void CreerRaccourciSalon()
    {
        // Shortcuts are created only on Windows; elsewhere the click does nothing.
        if (!OperatingSystem.IsWindows()) return;
        RaccourciSalonText.Text = RalneRo.Host.Session.Salon.RaccourciSalon.Creer(out var resume)
            ? "Raccourci « RalneRo Salon » créé sur le Bureau et dans le menu Démarrer."
            : "Raccourci non créé : " + resume;
        // Refreshing the card turns the button label into "Recréer" once the shortcut exists.
        MAJCarteEntreesSalon();
    }
}
