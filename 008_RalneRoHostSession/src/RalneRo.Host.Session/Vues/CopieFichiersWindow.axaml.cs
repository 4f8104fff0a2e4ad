/*
 * Shows the progress of one file transfer in a small window. The constructor takes the first
 * progress update, picks the direction icon and displays it, and each later update goes through
 * Afficher. The first update that is not in progress latches the window as finished: the text
 * stays fixed, the button switches to closing the window and a timer closes it after
 * FermetureApresFin. While the transfer runs, a queue of timed byte counts gives the rate and
 * remaining time. The button cancels through the callback, passing the transfer id kept from the
 * first update.
 */
using System;
using System.Collections.Generic;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Threading;
using RalneRo.Controller.Client.PressePapiers;

namespace RalneRo.Host.Session.Vues;

/// <summary>Fenêtre de progression du transfert de fichiers Contrôleur↔hôte.
/// Petite, non modale, au premier plan mais sans voler le focus (l'opérateur continue
/// de travailler sur la machine distante). « Annuler » annule le
/// transfert dans son ensemble ; elle se ferme d'elle-même quelques secondes après la fin.</summary>
public partial class CopieFichiersWindow : Window
{
    public static readonly TimeSpan FermetureApresFin = TimeSpan.FromSeconds(4);

    private const string IconeEnvoi = "M9 16h6v-6h4l-7-7-7 7h4v6zm-4 2h14v2H5v-2z";
    private const string IconeReception = "M19 9h-4V3H9v6H5l7 7 7-7zM5 18v2h14v-2H5z";

    private readonly Action<uint>? _annuler;
    private readonly uint _transfert;
    private readonly DateTime _debut = DateTime.UtcNow;
    /// <summary>
    /// Timestamped byte counts that cover roughly the last three seconds, used only while the copy
    /// is in progress.
    /// </summary>
    private readonly Queue<(DateTime Instant, long Faits)> _echantillons = new();
    private DispatcherTimer? _fermeture;
    private bool _fini;

    public CopieFichiersWindow()
    {
        InitializeComponent();
    }

    /// <param name="premiere">Premier état à afficher.</param>
    /// <param name="annuler">Annule le transfert identifié par le paramètre.</param>
    public CopieFichiersWindow(ProgressionCopie premiere, Action<uint> annuler)
    {
        InitializeComponent();
        _transfert = premiere.Transfert;
        _annuler = annuler;
        IconeSens.Data = Geometry.Parse(premiere.Sens == SensCopie.Envoi ? IconeEnvoi : IconeReception);
        Afficher(premiere);
    }

    /// <summary>True une fois la copie terminée/annulée/abandonnée : le bouton ferme alors la fenêtre.</summary>
    public bool Fini => _fini;

    public void Afficher(ProgressionCopie p)
    {
        // Once a final state is shown, later updates are ignored so they cannot overwrite the
        // outcome or start a second close timer.
        if (_fini) return;

        TitreText.Text = p.Sens == SensCopie.Envoi && p.Etat == EtatCopie.EnCours ? "Envoi vers l'autre poste…"
            : p.Sens == SensCopie.Reception && p.Etat == EtatCopie.EnCours ? "Réception depuis l'autre poste…"
            : p.Etat switch { EtatCopie.Termine => "Copie terminée", EtatCopie.Annule => "Copie annulée", _ => "Copie interrompue" };
        Title = "RalneRo — " + TitreText.Text;
        LibelleText.Text = p.Libelle;
        Barre.Value = p.Fraction;
        AvancementText.Text = $"{Taille(p.Faits)} sur {Taille(p.Total)} ({p.Fraction:P0})";

        if (p.Etat == EtatCopie.EnCours)
        {
            DetailText.Text = Estimation(p);
            return;
        }

        _fini = true;
        DetailText.Text = p.Message ?? "";
        DetailText.Classes.Set("avert", p.Etat is EtatCopie.Erreur or EtatCopie.Annule);
        ActionBouton.Content = "Fermer";
        _fermeture = new DispatcherTimer { Interval = FermetureApresFin };
        _fermeture.Tick += (_, _) => Close();
        _fermeture.Start();
    }

    /// <summary>Débit + temps restant, calculés sur les derniers échantillons (fenêtre de 3 s).
    /// Avant ~300 ms d'écart le débit est trop instable pour l'afficher.</summary>
    private string Estimation(ProgressionCopie p)
    {
        var maintenant = DateTime.UtcNow;
        _echantillons.Enqueue((maintenant, p.Faits));
        // The sample just added is never removed because at least two always remain, so Peek below
        // cannot fail. At 3.5 s, a sample taken at 0 s is dropped and one taken at 1 s is kept.
        while (_echantillons.Count > 2 && maintenant - _echantillons.Peek().Instant > TimeSpan.FromSeconds(3))
            _echantillons.Dequeue();
        var (instant, faits) = _echantillons.Peek();
        var ecoule = (maintenant - instant).TotalSeconds;
        // With a too-short interval or no progress, the rate would be zero, negative or noisy. A
        // placeholder is shown instead: "Démarrage…" during the first second, "Calcul du débit…"
        // after it.
        if (ecoule < 0.3 || p.Faits <= faits)
            return maintenant - _debut < TimeSpan.FromSeconds(1) ? "Démarrage…" : "Calcul du débit…";
        var debit = (p.Faits - faits) / ecoule;
        // For example, 10 MiB total, 4 MiB done at 2 MiB/s gives 3 seconds remaining.
        var reste = Math.Max(0L, p.Total - p.Faits) / debit;
        return $"{Taille((long)debit)}/s — {Duree(reste)} restante(s)";
    }

    private void SurAction(object? sender, RoutedEventArgs e)
    {
        // The parameterless constructor leaves no callback, so the button can then only close the
        // window.
        if (_fini || _annuler == null) { Close(); return; }
        _annuler(_transfert);
        // Disabled so the transfer is cancelled only once; the final state that follows sets the
        // closing label.
        ActionBouton.IsEnabled = false;
        ActionBouton.Content = "Annulation…";
    }

    protected override void OnClosed(EventArgs e)
    {
        // Stops the pending close timer so it does not tick after the window has closed.
        _fermeture?.Stop();
        base.OnClosed(e);
    }

    /// <summary>
    /// Thresholds are powers of 1024, so 1536 bytes formats as 1.5 Ko.
    /// </summary>
    internal static string Taille(long octets) => octets switch
    {
        < 1024L => $"{octets} o",
        < 1024L * 1024 => $"{octets / 1024.0:0.#} Ko",
        < 1024L * 1024 * 1024 => $"{octets / (1024.0 * 1024):0.#} Mo",
        _ => $"{octets / (1024.0 * 1024 * 1024):0.##} Go"
    };

    internal static string Duree(double secondes)
    {
        if (secondes < 1) return "moins d'une seconde";
        // Rounded up, so 4.2 s reads as 5 s; 125 s gives 2 min 05 s and 3725 s gives 1 h 02 min.
        if (secondes < 60) return $"{Math.Ceiling(secondes):0} s";
        if (secondes < 3600) return $"{(int)(secondes / 60)} min {(int)(secondes % 60):00} s";
        return $"{(int)(secondes / 3600)} h {(int)(secondes % 3600 / 60):00} min";
    }
}
