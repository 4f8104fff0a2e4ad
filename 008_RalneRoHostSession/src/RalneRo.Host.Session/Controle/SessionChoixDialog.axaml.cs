using System.Collections.Generic;
using System.Linq;
using Avalonia.Controls;
using RalneRo.Controller.Core.Session;
using RalneRo.Protocol;

namespace RalneRo.Host.Session.Controle;

/// <summary>Dialogue modal de choix de la session Bureau à distance quand une machine en porte
/// plusieurs : liste des sessions (libellés DRY de <see cref="ChoixSessionBureau.Libelle"/>),
/// session affichée ou session par défaut pré-sélectionnée, double-clic = « Se connecter »
/// (<c>Controle/SessionChoixDialog.axaml</c>). Le résultat du dialogue est la session choisie,
/// ou <c>null</c> pour rester sur la session actuelle.</summary>
public partial class SessionChoixDialog : Window
{
    public string MachineId { get; set; } = "";
    public IReadOnlyList<SessionBureau> Sessions { get; set; } = [];
    /// <summary>Session à afficher : on la pré-sélectionne (le
    /// défaut reste la session par défaut sinon).</summary>
    public bool PreselectionnerAffichee { get; set; }
    /// <summary>Poste encore en offre <b>Test</b> : le bouton « Se connecter » ouvre la
    /// page tarifs du site (ancre <c>#tarifs</c>) au lieu de tenter la connexion. Posé par
    /// l'appelant, jamais calculé ici.</summary>
    public bool ReserveeAuxOffres { get; set; }

    public SessionChoixDialog()
    {
        InitializeComponent();
        Opened += (_, _) =>
        {
            CibleText.Text = string.IsNullOrEmpty(MachineId) ? "" : $"Machine {MainWindow.FormaterId(MachineId)}";
            SessionsListe.ItemsSource = Sessions.Select(s => s.Courante ? ChoixSessionBureau.Libelle(s) + " (affichée)" : ChoixSessionBureau.Libelle(s)).ToList();
            var courante = Sessions.FirstOrDefault(s => s.Courante);
            BtnRester.Content = courante == null || courante.Genre == GenreSession.Console ? "Rester sur la console" : "Rester sur cette session";
            if (Sessions.Count > 0)
            {
                var idxCourante = courante == null ? -1 : Sessions.ToList().IndexOf(courante);
                SessionsListe.SelectedIndex = PreselectionnerAffichee && idxCourante >= 0 ? idxCourante : ChoixSessionBureau.IndexParDefaut(Sessions);
            }
            // Offre Test : la liste est désactivée et le bouton principal mène aux offres.
            if (ReserveeAuxOffres)
            {
                SessionsListe.IsEnabled = false;
                MessageOffre.Text = "Les sessions Bureau à distance de ce poste sont disponibles avec les offres Pro et Entreprise.";
                MessageOffre.IsVisible = true;
                BtnOk.Content = "Voir les offres";
                BtnRester.Content = "Fermer";
                BtnOk.Focus();
            }
            else SessionsListe.Focus();
        };
    }

    SessionBureau? Choisie => !ReserveeAuxOffres && SessionsListe.SelectedIndex >= 0 && SessionsListe.SelectedIndex < Sessions.Count
        ? Sessions[SessionsListe.SelectedIndex]
        : null;

    async void SurOk(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        if (ReserveeAuxOffres)   // offre Test : ouverture de la page tarifs au lieu de la connexion
        {
            try { await Launcher.LaunchUriAsync(new System.Uri(RalneRo.Controller.Core.Comptes.SiteRalneRo.Pour(RalneRo.Protocol.Comptes.ServeurComptes.Courant) + "/#tarifs")); }
            catch (System.Exception) { /* navigateur indisponible : on ferme sans rien dire */ }
            Close(null);
            return;
        }
        Close(Choisie);
    }

    void SurAnnuler(object? sender, Avalonia.Interactivity.RoutedEventArgs e) => Close(null);
    void SurDoubleTape(object? sender, Avalonia.Input.TappedEventArgs e) => Close(Choisie);

    void SurKeyDown(object? sender, Avalonia.Input.KeyEventArgs e)
    {
        if (e.Key == Avalonia.Input.Key.Escape) { Close(null); return; }
        if (e.Key == Avalonia.Input.Key.Enter) Close(Choisie);
    }
}
