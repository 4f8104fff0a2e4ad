/*
 * Builds and drives the host's settings window. The constructor that takes an IHoteLocal fills the
 * controls from the host state, builds the H.264 encoder list and wires every button. It then
 * starts a one-second timer that refreshes the regulation, update, GPU-profile and telemetry
 * panels, and stops the timer when the window closes. The permanent-password section reads,
 * defines and deletes the password through the host and redraws its status from the host snapshot
 * after each attempt. Encoder rows are built in code as grouped radio buttons. Each row is indexed
 * by encoder code, so that the checked one can be read back.
 */
using System.Net.Http.Json;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input.Platform;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using RalneRo.Media;
using RalneRo.Host.Session.Interface;
using RalneRo.Host.Session.MiseAJour;
using RalneRo.Host.Session.Salon;
using RalneRo.Host.Session.Telemetrie;
using Microsoft.Win32;

namespace RalneRo.Host.Session;

/// <summary>
/// Fenêtre Paramètres RalneRo : identité du poste, sécurité, presse-papiers, thème.
/// </summary>
public partial class ParametresWindow : Window
{
  /// <summary>
  /// Stays null when the parameterless constructor is used alone; the password code dereferences it
  /// with `!`, so that code assumes the host constructor was used.
  /// </summary>
  private readonly IHoteLocal? _hote;

  private readonly DispatcherTimer _rafraichissement;

  private bool _chargement;

  // Vrai une fois les encodeurs testés dans cette fenêtre : le passage sur
  // l'onglet H.264 ne relance alors pas le test.
  private bool _encodeursTestes = false;
  private bool _testEnCours = false;

  private MiseAJour.PanneauMiseAJour? _panneauMaj;

  private const string LibelleSortieParDefaut = "Sortie audio par défaut";

  private bool _salonBranche;

  private const string PageCleSteamGridDb = "https://www.steamgriddb.com/profile/preferences/api";

  public ParametresWindow()
  {
    InitializeComponent();

    VersionText.Text = "Version " + (System.Reflection.Assembly.GetExecutingAssembly()
      .GetName().Version?.ToString(3) ?? "?");

    BrancherTheme();

    AnnulerButton.Click += (_, _) => Close();
  }

  /// <summary>
  /// Chaining to this() runs InitializeComponent first, so the named controls exist before they are
  /// filled and wired here.
  /// </summary>
  public ParametresWindow(IHoteLocal hote) : this()
  {
    ArgumentNullException.ThrowIfNull(hote);
    _hote = hote;

    RemplirDepuisEtat();
    ConstruireListeEncodeurs(hote.Etat.EncodeurVideo);
    EnregistrerButton.Click += async (_, _) => await EnregistrerAsync();
    TesterEncodeursButton.Click += async (_, _) => await TesterEncodeursAsync();
    TelechargerViGEmButton.Click += SurTelechargerViGEm;
    ObtenirVbCableButton.Click += SurObtenirVbCable;
    ReverifierManetteButton.Click += async (_, _) => await ReverifierPiloteManetteAsync();
    BrancherMiseAJour(hote);
    BrancherMotDePasse();
    BrancherTelemetrie();

    if (!OperatingSystem.IsWindows())
    {
      MasquerReglagesWindows();
    }

    // The encoder test runs automatically the first time the H.264 tab is selected, and again on
    // later selections for as long as _encodeursTestes stays false.
    Sections.SelectionChanged += async (_, _) =>
    {
      if (Sections.SelectedItem == OngletH264 && !_encodeursTestes)
      {
        await TesterEncodeursAsync();
      }
    };

    // Ticks every second on the UI thread; the three direct calls below fill the panels at once
    // instead of after the first tick. Telemetry is refreshed only by the tick.
    _rafraichissement = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
    _rafraichissement.Tick += (_, _) =>
    {
      RafraichirRegulation();
      RafraichirMiseAJour();
      RafraichirProfilGpu();
      RafraichirTelemetrie();
    };
    _rafraichissement.Start();
    RafraichirRegulation();
    RafraichirMiseAJour();
    RafraichirProfilGpu();

    // Stopping the timer on close prevents ticks from updating controls of a closed window.
    Closed += (_, _) => _rafraichissement.Stop();
  }

  /// <summary>
  /// Pointe directement sur l'onglet Sécurité.
  /// </summary>
  public void AfficherSecurite()
  {
    Sections.SelectedItem = OngletSecurite;
  }

  // -----------------------------------------------------------------
  //  Sécurité — mot de passe permanent

  private void BrancherMotDePasse()
  {
    // The read is started but not awaited, so the status and handlers below are set up before it
    // finishes; the result is written only if the box is still empty then.
    ChargerMotDePasseAsync(_hote!);
    AfficherEtatMotDePasse();
    InfoMotDePasse(
      "Chiffré pour cet utilisateur Windows et jamais transmis : le serveur relais ne le voit pas. Enregistré immédiatement, sans passer par le bouton du bas.");

    AfficherMdpButton.IsCheckedChanged += (_, _) =>
    {
      // La case à cocher est vraie quand le mot de passe est affiché :
      // dans ce cas le bouton propose de le « Masquer ».
      bool affiche = AfficherMdpButton.IsChecked == true;
      // '\0' disables masking, so the text is shown in clear.
      MdpBox.PasswordChar = affiche ? '\0' : '•';
      AfficherMdpButton.Content = affiche ? "Masquer" : "Afficher";
      ToolTip.SetTip(AfficherMdpButton, affiche
        ? "Masquer le mot de passe."
        : "Afficher le mot de passe en clair, pour le relire. Par défaut il est masqué, comme dans l'aperçu ci-dessous.");
    };

    GenererMdpButton.Click += (_, _) =>
    {
      MdpBox.Text = GenererMotDePasse();
      // A generated password is revealed so that it can be read back before saving.
      AfficherMdpButton.IsChecked = true;
    };

    EnregistrerMdpButton.Click += async (_, _) =>
    {
      string mdp = MdpBox.Text ?? "";
      try
      {
        // An empty box means delete the stored password; any other text replaces it.
        await (string.IsNullOrEmpty(mdp) ? _hote!.SupprimerMotDePasseFixeAsync() : _hote!.DefinirMotDePasseFixeAsync(mdp));
        if (!string.IsNullOrEmpty(mdp))
        {
          InfoMotDePasse("Défini : l'accès non surveillé est actif.", ok: true);
          // After saving, the field goes back to masked. After a deletion it is left unmasked,
          // which only shows an empty box.
          AfficherMdpButton.IsChecked = false;
        }
        else
        {
          InfoMotDePasse("Supprimé : l'accès non surveillé est désactivé.", ok: true);
          AfficherMdpButton.IsChecked = true;
        }
      }
      catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidOperationException or ArgumentException or OperationCanceledException or TimeoutException)
      {
        // Only these exception types are reported in the info line; any other type escapes the
        // handler.
        InfoMotDePasse(ex.Message, erreur: true);
      }

      // Runs on success and on failure, so the status always reflects the host snapshot rather
      // than the outcome of the click.
      AfficherEtatMotDePasse();
    };

    CopierMdpButton.Click += async (_, _) =>
    {
      string mdp = MdpBox.Text ?? "";
      if (string.IsNullOrEmpty(mdp))
      {
        return;
      }

      if (TopLevel.GetTopLevel(this) is { } fenetre)
      {
        await fenetre.Clipboard!.SetTextAsync(mdp);
      }
    };

    SupprimerMdpButton.Click += async (_, _) =>
    {
      // The box is cleared before the host call, so it stays empty even when the deletion fails.
      MdpBox.Text = "";
      try
      {
        await _hote!.SupprimerMotDePasseFixeAsync();
        InfoMotDePasse("Mot de passe supprimé : l'accès non surveillé est désactivé.", ok: true);
        AfficherMdpButton.IsChecked = false;
      }
      catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidOperationException or ArgumentException or OperationCanceledException or TimeoutException)
      {
        InfoMotDePasse(ex.Message, erreur: true);
      }

      AfficherEtatMotDePasse();
    };
  }

  private async Task ChargerMotDePasseAsync(IHoteLocal hote)
  {
    string? mdp = null;
    // TenterAsync reports a failure through InfoMotDePasseNonEnregistre and returns false, leaving
    // the box untouched. On success, text the user typed in the meantime is kept.
    if (await TenterAsync(async () => mdp = await hote.LireMotDePasseFixeAsync(), InfoMotDePasseNonEnregistre) && string.IsNullOrEmpty(MdpBox.Text))
    {
      MdpBox.Text = mdp ?? "";
    }
  }

  /// <summary>Proposition de mot de passe permanent, à relire avant de l'enregistrer.</summary>
  private static string GenererMotDePasse() => Identity.HostIdentity.ProposerMotDePasseFixe();

  private void InfoMotDePasseNonEnregistre(string motif)
  {
    InfoMotDePasse("Hôte injoignable : " + motif, erreur: true);
  }

  /// <summary>
  /// Exécute <paramref name="appel"/> et, en cas d'exception d'E/S ou d'RPC
  /// attendue, transmet son message à <paramref name="echec"/> et signale
  /// l'échec à l'appelant par un retour <c>false</c>.
  /// </summary>
  private static async Task<bool> TenterAsync(
    Func<Task> appel,
    Action<string> echec)
  {
    // Exceptions outside the listed types are not caught and reach the caller's await.
    try
    {
      await appel();
      return true;
    }
    catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidOperationException or ArgumentException or OperationCanceledException or TimeoutException)
    {
      echec(ex.Message);
      return false;
    }
  }

  private void AfficherEtatMotDePasse()
  {
    // Comparing with true treats a null host as "not defined".
    bool defini = _hote?.Instantane.MotDePasseFixeDefini == true;
    // Set adds the class when the flag is true and removes it otherwise, so repeated calls do not
    // stack classes.
    PastilleMdp.Classes.Set("succes", defini);
    StatutMdpText.Text = defini
      ? "Défini : l'accès non surveillé est actif."
      : "Aucun : l'accès non surveillé est désactivé. Seul un code à usage unique, affiché sur ce poste, permet de s'y connecter.";

    // Copy and delete are only offered while a password is stored on the host.
    CopierMdpButton.IsEnabled = defini;
    SupprimerMdpButton.IsEnabled = defini;
  }

  private void InfoMotDePasse(string texte, bool erreur = false, bool ok = false)
  {
    MdpInfo.Text = texte;
    MdpInfo.Classes.Set("erreur", erreur);
    MdpInfo.Classes.Set("ok", ok);
  }

  // -----------------------------------------------------------------
  //  Choix de l'encodeur H.264

  private readonly Dictionary<string, (RadioButton Choix, Border Etat, TextBlock Libelle)> _lignesEncodeurs
    = [];

  private void ConstruireListeEncodeurs(string preference)
  {
    // The normalised preference is compared with each row code below, so exactly the matching row
    // starts checked; if nothing matches, no row is checked and EncodeurChoisi falls back to
    // "auto".
    string normalise = EncodeurH264.NormaliserPreference(preference);

    for (int i = 0; i < ChoixEncodeurs.Length; i++)
    {
      (string code, string nom, string detail) = ChoixEncodeurs[i];

      // « Non testé » est le seul état visible avant le premier usage :
      // plus utile qu'un blanc, qui ferait croire à un chargement raté.
      var etat = new TextBlock { FontSize = 11.5, FontWeight = FontWeight.SemiBold };
      var badge = new Border { Classes = { "etat" }, Child = etat, VerticalAlignment = VerticalAlignment.Center };
      // The "auto" row never shows a test badge.
      if (code == "auto") badge.IsVisible = false;

      var libelles = new StackPanel { Spacing = 1, VerticalAlignment = VerticalAlignment.Center };
      libelles.Children.Add(new TextBlock { Text = nom, FontWeight = FontWeight.SemiBold });
      libelles.Children.Add(new TextBlock { Text = detail, FontSize = 11.5, Classes = { "discret" }, TextWrapping = TextWrapping.Wrap });

      var grille = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto"), ColumnSpacing = 12 };
      grille.Children.Add(libelles);
      Grid.SetColumn(badge, 1);
      grille.Children.Add(badge);

      var choix = new RadioButton
      {
        Classes = { "ligne-encodeur" },
        GroupName = "encodeur",
        Content = grille,
        Tag = code,
        IsChecked = code == normalise,
      };
      ListeEncodeurs.Children.Add(new Border { Classes = { "ligne-encodeur" }, Child = choix });
      // Separators go only between rows: three encoders give three rows and two separators, five
      // children in all.
      if (i < ChoixEncodeurs.Length - 1)
      {
        ListeEncodeurs.Children.Add(new Border { Classes = { "separateur" }, Margin = new Thickness(10, 0) });
      }
      // Rows are indexed by code; a repeated code would replace the earlier entry while both rows
      // stay in the list.
      _lignesEncodeurs[code] = (choix, badge, etat);
      // Every row starts labelled "Non testé" until a test result replaces it.
      PoserEtat(code, "Non testé", null);
    }
  }

  /// <summary>
  /// Code d'encodeur retenu par la case cochée. <c>auto</c> par défaut, si
  /// aucune case n'est cochée.
  /// </summary>
  private string EncodeurChoisi() =>
    _lignesEncodeurs.Values.FirstOrDefault(l => l.Choix.IsChecked == true).Choix?.Tag as string ?? "auto";
}
