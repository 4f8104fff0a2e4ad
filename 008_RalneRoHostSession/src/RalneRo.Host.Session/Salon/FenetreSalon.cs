using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Platform;
using RalneRo.Controller.Core.Salon;
using RalneRo.Controller.Salon;
using RalneRo.Host.Session.Diagnostic;
using RalneRo.Host.Session.Interface;

namespace RalneRo.Host.Session.Salon;

/// <summary>
/// La fenêtre du Salon : plein écran, elle tient la racine du Salon et son présentateur, branchés
/// sur l'hôte du Salon de ce programme, la navigation au clavier et aux manettes et les sons.
/// La page jeu est transparente : la fenêtre de contrôle de la session se voit dessous.
/// </summary>
internal sealed class FenetreSalon : Window
{
    private readonly RacineSalon _racine = new(FormeSalon.Tele);
    private readonly HoteSalon _hote;
    private readonly PresentateurSalon _presentateur;
    private readonly EntreeNavigationSalon _navigation;
    private readonly LecteurSonsSalon _sons = new(JournalAgent.Courant);
    private readonly CancellationTokenSource _fermeture = new();

    public FenetreSalon(IHoteLocal? hoteLocal)
    {
        Title = "RalneRo Salon";
        Icon = new WindowIcon(AssetLoader.Open(new Uri(App.AdresseIcone)));
        WindowState = WindowState.FullScreen;
        TransparencyLevelHint = [WindowTransparencyLevel.Transparent];
        Background = Brushes.Transparent;
        _racine.Sons = _sons;
        Content = _racine;

        _hote = new HoteSalon(this, hoteLocal);
        _presentateur = new PresentateurSalon(_racine, _hote, JournalAgent.Courant);
        _navigation = new EntreeNavigationSalon(this);
        _navigation.Commande += _presentateur.Commande;
        _presentateur.ManetteAuJeuChange += SurManetteAuJeu;

        Opened += async (_, _) =>
        {
            _presentateur.Demarrer();
            _navigation.Demarrer();
            await RechercherLocauxAsync();
        };
        Closed += (_, _) =>
        {
            _fermeture.Cancel();
            _navigation.Dispose();
            _presentateur.Dispose();
            _sons.Dispose();
        };
    }

    /// <summary>La racine du Salon affichée.</summary>
    internal RacineSalon Racine => _racine;

    /// <summary>L'hôte du Salon de cette fenêtre.</summary>
    internal HoteSalon Hote => _hote;

    /// <summary>
    /// Ramène le Salon : en jeu, son menu (le Guide) ; sinon la fenêtre, au premier plan.
    /// </summary>
    public void Ramener()
    {
        if (_presentateur.ManetteAuJeu)
        {
            _presentateur.Commande(CommandeSalon.Guide);
            return;
        }
        Show();
        Activate();
    }

    /// <summary>
    /// La manette passe au jeu ou revient au Salon : la navigation n'entend plus que le Guide,
    /// et l'onglet de la session recopie (ou non) les manettes sur le poste.
    /// </summary>
    private void SurManetteAuJeu(bool jeu)
    {
        _navigation.EnJeu = jeu;
        if (_hote.Session is { } session
            && ((App)Avalonia.Application.Current!).FenetreDeSession(session)?.VueDeSession(session) is { } vue)
        {
            vue.DefinirManetteAuJeu(jeu);
        }
    }

    /// <summary>Les postes du réseau local rejoignent l'accueil dès qu'ils répondent.</summary>
    private async Task RechercherLocauxAsync()
    {
        await _hote.RechercherLocauxAsync(_fermeture.Token);
        if (!_fermeture.IsCancellationRequested && _racine.Page == PageSalon.Accueil && _presentateur.Poste is null)
        {
            _racine.Accueil.Remplir(_hote.Postes());
        }
    }
}
