/*
 * A window where the operator signs in, creates an account, asks for a password reset, and opens
 * the subscription or billing portal, all through the shared GestionCompte instance. On opening,
 * it selects the sign-in tab, draws the current state, refreshes the account, then builds the list
 * of purchasable offers. The account's Change event repaints the view on the UI thread. Every
 * button-driven request first checks the _occupe flag set by Occuper, so a click during a running
 * request returns at once. Each of these requests gets its own timeout, and only sign-in and
 * sign-up store their token where closing the window can cancel it.
 */
using System;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using RalneRo.Controller.Core.Comptes;
using RalneRo.Host.Session.Manette;
using RalneRo.Protocol.Comptes;

namespace RalneRo.Host.Session.Controle;

/// <summary>
/// Inscription, connexion et abonnement, depuis le poste lui-même — sans navigateur pour l'opérateur.
///
/// Les formulaires accueillent les flux tandem qui continuent sur la page sécurisée du prestataire
/// de paiement : obtention du lien, ouverture dans le navigateur, rafraîchissement à la confirmation.
/// </summary>
public partial class CompteDialog : Window
{
    /// <summary>
    /// Shared account state taken from GestionCompte.Courant; the dialog reads Compte, Droits and
    /// Serveur from it and sends every server call through it.
    /// </summary>
    private readonly GestionCompte _compte;
    /// <summary>
    /// True while the sign-up tab is active; ValiderAsync uses it to choose the validation rules
    /// and whether to call InscrireAsync or ConnecterAsync.
    /// </summary>
    private bool _inscription;
    /// <summary>
    /// Busy flag, only written by Occuper; the first line of each action method checks it so
    /// actions never overlap.
    /// </summary>
    private bool _occupe;
    /// <summary>
    /// Holds the token source only during ValiderAsync, so SurFermeture can cancel an in-flight
    /// sign-in or sign-up; other actions use local sources that are out of reach here.
    /// </summary>
    private CancellationTokenSource? _annulation;

    /// <summary>
    /// Starts as the account's server address; Afficher uses it for the displayed host name and for
    /// the official-server check.
    /// </summary>
    public string? Serveur { get; set; }

    public CompteDialog()
    {
        InitializeComponent();
        _compte = GestionCompte.Courant;
        Serveur = _compte.Serveur;
        // Removed again in SurFermeture, so the account object stops calling Afficher on a closed
        // window.
        _compte.Change += SurChangement;
        OngletConnexion.Click += SurOngletConnexion;
        OngletInscription.Click += SurOngletInscription;
        ValiderButton.Click += SurValider;
        FermerButton.Click += SurFermer;
        DeconnecterButton.Click += SurDeconnecter;
        OubliButton.Click += SurOubli;
        PortailButton.Click += SurPortail;
        KeyDown += SurTouche;
        Opened += SurOuverture;
        Closed += SurFermeture;
    }

    /// <summary>
    /// Posting to the UI dispatcher lets Change be raised from any thread without touching controls
    /// off the UI thread.
    /// </summary>
    private void SurChangement() =>
        Avalonia.Threading.Dispatcher.UIThread.Post(Afficher);

    /// <summary>
    /// Switches the tab classes and the sign-up-only fields, and clears the message; the typed
    /// email and password are kept across tab changes.
    /// </summary>
    private void ChoisirMode(bool inscription)
    {
        _inscription = inscription;
        OngletConnexion.Classes.Set("actif", !inscription);
        OngletInscription.Classes.Set("actif", inscription);
        NomPanel.IsVisible = inscription;
        ConfirmationPanel.IsVisible = inscription;
        AideMotDePasseText.IsVisible = inscription;
        OubliButton.IsVisible = !inscription;
        AideMotDePasseText.Text =
            "Au moins 10 caractères. Il n'est jamais enregistré sur ce poste.";
        ValiderButton.Content = inscription ? "Créer mon compte" : "Se connecter";
        Message(null);
    }

    private void Afficher()
    {
        var compte = _compte.Compte;
        // The whole layout hinges on whether an account is loaded: the entry form when none, the
        // account panel and sign-out button when one is.
        var connecte = compte is not null;
        SaisiePanel.IsVisible = !connecte;
        ComptePanel.IsVisible = connecte;
        DeconnecterButton.IsVisible = connecte;
        ValiderButton.IsVisible = !connecte;
        FermerButton.Content = connecte ? "Fermer" : "Annuler";

        // Host part when Serveur parses as an absolute URI; otherwise the raw string, which may
        // itself be null.
        var hote = Uri.TryCreate(Serveur, UriKind.Absolute, out var u) ? u.Host : Serveur;
        if (!connecte)
        {
            TitreText.Text = "Compte RalneRo";
            SousTitreText.Text = ServeurComptes.EstOfficiel(Serveur)
                ? "Connectez-vous pour retrouver votre licence sur ce poste."
                : $"Compte du serveur de compte {hote}.";
            // Focus moves to the email box only when idle and the box is empty, so a repaint
            // triggered by Change does not pull focus during typing or a request.
            if (!_occupe && string.IsNullOrEmpty(EmailBox.Text))
                EmailBox.Focus();
            return;
        }

        // compte is not null here because the disconnected branch has already returned; the name
        // is preferred, with the email as fallback.
        TitreText.Text = string.IsNullOrWhiteSpace(compte!.Nom) ? compte.Email : compte.Nom;
        SousTitreText.Text = string.IsNullOrWhiteSpace(compte.Nom)
            ? $"Connecté sur {hote}"
            : $"{compte.Email} · {hote}";

        var droits = _compte.Droits;
        OffreText.Text = LibelleOffre(droits.Offre);
        // The end date is converted from UTC to local time; with no end date the line stays empty.
        EcheanceText.Text = droits.FinUtc is { } fin ? $"Valable jusqu'au {fin.ToLocalTime():dd/MM/yyyy}" : "";
        // Zero or negative means unlimited, 1 gets its own wording, and for example 3 gives
        // "Jusqu'à 3 postes contrôlés en même temps".
        SessionsText.Text = droits.SessionsSimultanees switch
        {
            var n when n <= 0 => "Postes contrôlés en même temps : sans limite",
            1 => "Un seul poste contrôlé à la fois",
            var n => $"Jusqu'à {n} postes contrôlés en même temps",
        };
        // Every known option is listed, marked with a check or a dash, and the ones not granted
        // get " (non compris)".
        OptionsList.ItemsSource = OptionsLicence.Toutes
            .Select(o => (droits.Permet(o) ? "✓  " : "—  ") + OptionsLicence.Libelle(o) +
                         (droits.Permet(o) ? "" : " (non compris)"))
            .ToList();
    }

    /// <summary>Les offres achetables directement, lue dans le catalogue du serveur.</summary>
    private async Task ChargerOffresAsync()
    {
        // The catalogue is fetched without a timeout, and the list is rebuilt from scratch each
        // time.
        var offres = await _compte.OffresAsync(CancellationToken.None);
        OffresListe.Children.Clear();
        foreach (var offre in offres.Where(o => o.Achetable))
        {
            // Example: 3 sessions and two options give "3 postes · A, B"; 0 gives "postes sans
            // limite" and no separator when Options is empty.
            var descriptif = (offre.SessionsSimultanees <= 0 ? "postes sans limite" :
                offre.SessionsSimultanees == 1 ? "1 poste" : $"{offre.SessionsSimultanees} postes")
                + (offre.Options.Count > 0
                    ? " · " + string.Join(", ", offre.Options.Select(OptionsLicence.Libelle))
                    : "");
            var souscrire = new Button
            {
                Content = "S'abonner",
                Classes = { "bouton-primaire", "compact" },
                VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center,
            };
            // Each button captures its own offer, and the click goes through OuvrirPaiementAsync,
            // so it obeys the busy guard and the 30-second limit.
            souscrire.Click += async (_, _) => await OuvrirPaiementAsync(ct =>
                _compte.OuvrirAbonnementAsync(offre.Id, ct));
            Grid.SetColumn(souscrire, 1);

            OffresListe.Children.Add(new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("*,Auto"),
                ColumnSpacing = 10,
                Children =
                {
                    new StackPanel
                    {
                        Spacing = 1,
                        Children =
                        {
                            new TextBlock
                            {
                                // The price is stored in cents; 1990 divided by 100m shows as
                                // 19,90 or 19.90 depending on the current culture.
                                Text = $"{offre.Nom} — {offre.PrixMensuelCentimes / 100m:0.00} € HT / mois",
                                FontWeight = FontWeight.SemiBold,
                                FontSize = 13,
                            },
                            new TextBlock { Text = descriptif, Classes = { "doux" }, FontSize = 11.5, TextWrapping = TextWrapping.Wrap },
                        },
                    },
                    souscrire,
                },
            });
        }
        // The offers section stays hidden when no offer is purchasable.
        OffresPanel.IsVisible = OffresListe.Children.Count > 0;
    }

    /// <summary>
    /// Obtient un lien vers le paiement ou le portail, ouvre le navigateur et attend la confirmation.
    /// L'opérateur reste entre ses mains pour saisir la carte : RalneRo ne la voit jamais.
    /// </summary>
    private async Task OuvrirPaiementAsync(Func<CancellationToken, Task<string>> demander)
    {
        // demander supplies the target address, so the same flow serves both a subscription and
        // the billing portal.
        if (_occupe)
            return;
        Occuper(true);
        try
        {
            // The timeout covers only fetching the address; nothing here waits for the payment
            // made in the browser.
            using var annulation = new CancellationTokenSource(TimeSpan.FromSeconds(30));
            var adresse = await demander(annulation.Token);
            if (OuvertureLien.Ouvrir(adresse, out _))
            {
                Message("La page de paiement sécurisée est ouverte dans votre navigateur. " +
                        "Votre licence s'active dès le paiement confirmé.");
                return;
            }
            // If the browser cannot be launched, the address is put in the message so the operator
            // can copy it.
            Message("Impossible d'ouvrir le navigateur. Ouvrez cette adresse : " + adresse, erreur: true);
        }
        catch (ErreurCompteException e)
        {
            // Account errors show the server's own text, while network failures, timeouts and
            // malformed addresses below share one generic message.
            Message(e.Message, erreur: true);
        }
        catch (Exception e) when (e is HttpRequestException or OperationCanceledException or UriFormatException)
        {
            Message("Serveur injoignable. Vérifiez votre connexion et réessayez.", erreur: true);
        }
        finally
        {
            Occuper(false);
        }
    }

    private async Task MotDePasseOublieAsync()
    {
        if (_occupe)
            return;
        var adresse = EmailBox.Text ?? "";
        // The email is checked locally before any request; on refusal the box gets focus so the
        // operator can fix it and click again.
        var refus = ReglesCompte.RefusEmail(adresse);
        if (refus is not null)
        {
            Message(refus + " Saisissez-la ci-dessus puis recliquez sur « Mot de passe oublié ? ».", erreur: true);
            EmailBox.Focus();
            return;
        }
        Occuper(true);
        try
        {
            using var annulation = new CancellationTokenSource(TimeSpan.FromSeconds(20));
            // This call has a 20-second limit, shorter than sign-in's 30 seconds.
            await _compte.DemanderReinitialisationAsync(adresse, annulation.Token);
            // Volontairement vague : répondre « non » dirait qu'il n'y a pas de compte.
            Message("Si un compte existe pour cette adresse, un e-mail vient de lui être envoyé " +
                    "avec un lien valable une heure.");
        }
        catch (ErreurCompteException e)
        {
            Message(e.Message, erreur: true);
        }
        catch (Exception e) when (e is HttpRequestException or OperationCanceledException or UriFormatException)
        {
            Message("Serveur injoignable. Vérifiez votre connexion et réessayez.", erreur: true);
        }
        finally
        {
            Occuper(false);
        }
    }

    /// <summary>
    /// Known offer codes get a label; any other code is shown unchanged.
    /// </summary>
    public static string LibelleOffre(string offre) => offre switch
    {
        "gratuit" => "Gratuit",
        "libre" => "Accès complet",
        _ => offre,
    };

    private async Task ValiderAsync()
    {
        if (_occupe)
            return;
        var email = EmailBox.Text ?? "";
        var motDePasse = MotDePasseBox.Text ?? "";

        // The first refusal wins: email, then for sign-up the password rules and the confirmation
        // match. Sign-in only requires a non-empty password. Example: a valid email and password
        // with a different confirmation gives the mismatch message.
        var refus = ReglesCompte.RefusEmail(email);
        if (refus is null && _inscription)
        {
            refus = ReglesCompte.RefusMotDePasse(motDePasse) ??
                    (motDePasse != (ConfirmationBox.Text ?? "") ? "Les deux mots de passe ne sont pas identiques." : null);
        }
        else if (refus is null && motDePasse.Length == 0)
        {
            refus = "Saisissez votre mot de passe.";
        }
        if (refus is not null)
        {
            Message(refus, erreur: true);
            return;
        }

        Occuper(true);
        Message(_inscription ? "Création du compte…" : "Connexion…");
        // Borné : sur un serveur qui ne répond pas, l'opérateur voit un message, pas un fil bloqué.
        var annulation = _annulation = new CancellationTokenSource(TimeSpan.FromSeconds(30));
        try
        {
            if (_inscription)
                await _compte.InscrireAsync(email, motDePasse, NomBox.Text, annulation.Token);
            else
                await _compte.ConnecterAsync(email, motDePasse, annulation.Token);

            // Passwords are cleared only on success; after a failure they stay for a retry.
            MotDePasseBox.Text = "";
            ConfirmationBox.Text = "";
            Message(null);
            Afficher();
        }
        catch (ErreurCompteException e)
        {
            Message(e.Message, erreur: true);
        }
        catch (Exception e) when (e is HttpRequestException or OperationCanceledException or UriFormatException)
        {
            Message("Serveur injoignable. Vérifiez votre connexion et réessayez.", erreur: true);
        }
        finally
        {
            annulation.Dispose();
            // The field is cleared only if it still holds this call's source, so a newer one is
            // never dropped.
            if (ReferenceEquals(_annulation, annulation))
                _annulation = null;
            Occuper(false);
        }
    }

    private async Task DeconnecterAsync()
    {
        if (_occupe)
            return;
        Occuper(true);
        try
        {
            // Sign-out has no catch: if it throws, Occuper(false) still runs, but the reset and
            // message after the finally block are skipped.
            using var annulation = new CancellationTokenSource(TimeSpan.FromSeconds(10));
            await _compte.DeconnecterAsync(annulation.Token);
        }
        finally
        {
            Occuper(false);
        }
        // After sign-out the form returns to the sign-in tab before repainting.
        ChoisirMode(inscription: false);
        Afficher();
        Message("Vous êtes déconnecté de votre compte sur ce poste.");
    }

    /// <summary>
    /// Disables the action buttons and both panels; FermerButton stays enabled, so the window can
    /// still be closed during a request.
    /// </summary>
    private void Occuper(bool occupe)
    {
        _occupe = occupe;
        ValiderButton.IsEnabled = !occupe;
        DeconnecterButton.IsEnabled = !occupe;
        ComptePanel.IsEnabled = !occupe;
        SaisiePanel.IsEnabled = !occupe;
    }

    /// <summary>
    /// A null or empty text hides the line; erreur picks the "erreur" style class, otherwise
    /// "doux".
    /// </summary>
    private void Message(string? texte, bool erreur = false)
    {
        MessageText.IsVisible = !string.IsNullOrEmpty(texte);
        MessageText.Text = texte ?? "";
        MessageText.Classes.Set("erreur", erreur);
        MessageText.Classes.Set("doux", !erreur);
    }

    private void SurOngletConnexion(object? sender, RoutedEventArgs e) => ChoisirMode(false);

    private void SurOngletInscription(object? sender, RoutedEventArgs e) => ChoisirMode(true);

    private async void SurValider(object? sender, RoutedEventArgs e) => await ValiderAsync();

    private void SurFermer(object? sender, RoutedEventArgs e) => Close();

    private async void SurDeconnecter(object? sender, RoutedEventArgs e) => await DeconnecterAsync();

    private async void SurOubli(object? sender, RoutedEventArgs e) => await MotDePasseOublieAsync();

    private async void SurPortail(object? sender, RoutedEventArgs e) =>
        await OuvrirPaiementAsync(ct => _compte.OuvrirPortailAsync(ct));

    private void SurTouche(object? sender, KeyEventArgs e)
    {
        // Escape closes like the close button, which also triggers SurFermeture.
        if (e.Key == Key.Escape)
            Close();
    }

    /// <summary>
    /// Only a running sign-in or sign-up is cancelled; payment, reset and sign-out requests run
    /// until their own timeouts.
    /// </summary>
    private void SurFermeture(object? sender, EventArgs e)
    {
        _compte.Change -= SurChangement;
        _annulation?.Cancel();
    }

    private async void SurOuverture(object? sender, EventArgs e)
    {
        // The view is drawn from the cached state first, then refreshed; the offers load only
        // after the refresh completes.
        ChoisirMode(false);
        Afficher();
        await _compte.RafraichirAsync(CancellationToken.None);
        await ChargerOffresAsync();
    }
}
