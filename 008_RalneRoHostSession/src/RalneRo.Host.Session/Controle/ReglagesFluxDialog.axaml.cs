/*
 * Runs a modal Avalonia window for editing two stream profiles, standard and game, plus the game
 * mouse mode; it closes with a ResultatReglagesFlux or with null. The full constructor fills each
 * combo box with items whose Tag holds the key, disabling the ones the licence rights refuse, and
 * then shows the current settings. Afficher and Lire convert between a ProfilFlux and the combo
 * selections through those Tags. While the game card is disabled, the profile kept in _jeuAffiche
 * is returned as it was instead of being read from the locked controls.
 */
using RalneRo.Controller.Core.Comptes;
using Avalonia.Controls;
using Avalonia.Interactivity;
using RalneRo.Controller.Core.Reglages;
using RalneRo.Controller.Core.Session;
using RalneRo.Host.Session.Reglages;
using RalneRo.Protocol.Comptes;

namespace RalneRo.Host.Session.Controle;

public partial class ReglagesFluxDialog : Window
{
    public const string RaisonOffreSuperieure = "Disponible à partir de la version Pro ou Gamer";

    /// <summary>
    /// Only the parameterless constructor keeps this all-permitting value; the full constructor
    /// replaces it before any item is built.
    /// </summary>
    private readonly DroitsLicence _droits = DroitsLicence.ToutPermis;
    /// <summary>
    /// Holds the game profile as last displayed, so applying with the game card locked returns it
    /// unchanged.
    /// </summary>
    private ProfilFlux _jeuAffiche = ReglagesFlux.DefautJeu;

    public ReglagesFluxDialog()
    {
        InitializeComponent();
        DefautsButton.Click += OnReinitialiser;
        AnnulerButton.Click += OnAnnuler;
        AppliquerButton.Click += OnAppliquer;
        OffresButton.Click += OuvrirOffres;
        KeyDown += OnCleClavier;
    }

    /// <param name="machineId">Machine de la session, affichée sous le titre.</param>
    /// <param name="reglages">Réglages actuels de la connexion.</param>
    /// <param name="droits">Droits de la licence : ce qu'ils n'ouvrent pas reste visible mais verrouillé.</param>
    /// <param name="sourisRelative">La machine gère la souris relative.</param>
    /// <param name="ultraAutorise">La machine autorise les modes Ultra.</param>
    public ReglagesFluxDialog(string machineId, ReglagesConnexion reglages, DroitsLicence droits,
        bool sourisRelative, bool ultraAutorise) : this()
    {
        _droits = droits;
        CibleText.Text = "Machine " + MainWindow.FormaterId(machineId);

        // Les deux profils proposent les mêmes choix : mode, débit et codec.
        foreach (var (mode, debit, codec) in new[] { (StandardMode, StandardDebit, StandardCodec), (JeuMode, JeuDebit, JeuCodec) })
        {
            foreach (var preset in ControllerPresets.Tous)
                mode.Items.Add(Choix(preset.Cle, preset.Libelle, !CommandeVerrouilleeFluide(preset)));
            foreach (var choix in ControllerPresets.Debits)
                debit.Items.Add(Choix(choix.Valeur, choix.Libelle, _droits.PermetDebit(choix.Valeur)));
            foreach (var choix in ChoixCodecs.Tous)
                codec.Items.Add(Choix(choix.Cle, choix.Libelle, true));
        }
        JeuSouris.Items.Add(new ChoixSouris(ModesSouris.Absolue, "Absolue (bureau, menus)"));
        JeuSouris.Items.Add(new ChoixSouris(ModesSouris.Relative, "Relative (jeux en vue à la souris)"));

        // Version gratuite : le cadre dit ce qui reste ouvert ; le Mode jeu est voilé sans l'option.
        GratuitCadre.IsVisible = _droits.Offre == DroitsLicence.OffreGratuite;
        GratuitText.Text = $"Version gratuite : mode Fluide, jusqu'à {LibelleDebitMax()}. Les autres modes et débits "
            + "sont disponibles à partir de la version Pro ou Gamer.";
        // Without the game option the card is disabled and both overlays are shown.
        var jeuPermis = _droits.Permet(OptionsLicence.ModeJeu);
        CarteJeu.IsEnabled = jeuPermis;
        VoileJeu.IsVisible = !jeuPermis;
        VerrouJeu.IsVisible = !jeuPermis;
        SourisText.IsVisible = !sourisRelative;
        UltraText.IsVisible = !ultraAutorise;

        Afficher(reglages);
    }

    /// <summary>
    /// Uses the label of the bitrate entry equal to DebitMax and otherwise falls back to a computed
    /// one, dividing by ten: 150 gives "15 Mbit/s".
    /// </summary>
    private string LibelleDebitMax()
        => Array.Find(ControllerPresets.Debits, d => d.Valeur == _droits.DebitMax).Libelle
        ?? $"{_droits.DebitMax / 10.0:0.#} Mbit/s";

    private async void OuvrirOffres(object? sender, RoutedEventArgs e)
    {
        // Opening the link is best effort, so any failure is ignored.
        try { await Launcher.LaunchUriAsync(new Uri(SiteRalneRo.Pour(ServeurComptes.Courant) + "/#tarifs")); }
        catch (Exception) { /* lien ouvert au mieux */ }
    }

    private bool CommandeVerrouilleeFluide(PresetVideo preset)
        => !ControllerPresets.Permis(preset, _droits);

    private void Afficher(ReglagesConnexion reglages)
    {
        var r = reglages.Normaliser();
        Selectionner(StandardMode, StandardDebit, StandardCodec, ReglagesFlux.Limiter(r.Standard, _droits));
        // Limiter clamps the game profile only when the card is editable; a locked card keeps the
        // stored profile as it is.
        _jeuAffiche = CarteJeu.IsEnabled ? ReglagesFlux.Limiter(r.Jeu, _droits) : r.Jeu;
        Selectionner(JeuMode, JeuDebit, JeuCodec, _jeuAffiche);
        JeuSouris.SelectedIndex = r.SourisJeuRelative ? 1 : 0;
    }

    private static void Selectionner(ComboBox mode, ComboBox debit, ComboBox codec, ProfilFlux profil)
    {
        mode.SelectedIndex = Indice(mode, profil.Mode);
        // The cast makes the value a boxed ushort like the bitrate Tags, because Equals between a
        // boxed int and a boxed ushort is false.
        debit.SelectedIndex = Indice(debit, (ushort)profil.Debit);
        codec.SelectedIndex = Indice(codec, profil.Codec);
    }

    private static int Indice(ComboBox liste, object valeur)
    {
        for (int i = 0; i < liste.Items.Count; i++)
        {
            if (liste.Items[i] is ComboBoxItem item && item.Tag is { } tag && tag.Equals(valeur))
                return i;
        }
        // With no matching Tag, the first item is selected.
        return 0;
    }

    private static T? Valeur<T>(ComboBox liste)
        => liste.SelectedItem is ComboBoxItem { Tag: T v } ? v : default;

    private static ProfilFlux Lire(ComboBox mode, ComboBox debit, ComboBox codec)
        => new ProfilFlux(Valeur<string>(mode) ?? ControllerPresets.Defaut.Cle,
               Valeur<ushort>(debit), Valeur<string>(codec) ?? "auto").Normaliser();

    private static ComboBoxItem Choix(object valeur, string libelle, bool permis)
    {
        // Refused choices stay listed but disabled and suffixed, with a tooltip that still shows
        // while disabled.
        var item = new ComboBoxItem { Content = permis ? libelle : $"{libelle} — Pro ou Gamer", Tag = valeur, IsEnabled = permis };
        if (!permis)
        {
            ToolTip.SetTip(item, RaisonOffreSuperieure);
            ToolTip.SetShowOnDisabled(item, true);
        }
        return item;
    }

    private void OnReinitialiser(object? sender, RoutedEventArgs e)
        => Afficher(new ReglagesConnexion(ReglagesFlux.DefautStandard, ReglagesFlux.DefautJeu));

    private void OnAnnuler(object? sender, RoutedEventArgs e) => Close(null);

    private void OnAppliquer(object? sender, RoutedEventArgs e)
        => Close(new ResultatReglagesFlux(
            new ReglagesConnexion(Lire(StandardMode, StandardDebit, StandardCodec),
                CarteJeu.IsEnabled ? Lire(JeuMode, JeuDebit, JeuCodec) : _jeuAffiche)
            {
                SourisJeu = (JeuSouris.SelectedItem as ChoixSouris)?.Cle ?? "absolue"
            },
            MemoriserCheck.IsChecked == true));

    private void OnCleClavier(object? sender, Avalonia.Input.KeyEventArgs e)
    {
        // Escape closes with null, exactly like Annuler.
        if (e.Key == Avalonia.Input.Key.Escape) Close(null);
    }

    private sealed record ChoixSouris(string Cle, string Libelle)
    {
        /// <summary>
        /// Supplies the text the combo box shows for this item.
        /// </summary>
        public override string ToString() => Libelle;
    }
}
