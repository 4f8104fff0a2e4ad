using System.Net.Sockets;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Threading;
using RalneRo.Controller.Client;
using RalneRo.Controller.Core.Carnet;
using RalneRo.Controller.Core.Comptes;
using RalneRo.Controller.Core.Machines;
using RalneRo.Controller.Core.Reglages;
using RalneRo.Controller.Salon;
using RalneRo.Host.Session.Controle;
using RalneRo.Host.Session.Interface;
using RalneRo.Host.Session.Vues;
using RalneRo.Protocol.Comptes;
using RalneRo.Protocol.Decouverte;

namespace RalneRo.Host.Session.Salon;

/// <summary>
/// Le Salon dans ce programme : les postes du carnet et ceux trouvés sur le réseau local, les
/// mots de passe mémorisés du carnet, la session ouverte comme le panneau de connexion l'ouvre,
/// dans une fenêtre de contrôle, les droits du compte et le dossier d'état du contrôleur.
/// </summary>
internal sealed class HoteSalon : IHoteSalon
{
    private readonly CarnetStore _carnet = new();
    private readonly ReglagesStore _reglages = new();
    private readonly Window _salon;
    private readonly IHoteLocal? _hoteLocal;
    private IReadOnlyList<PosteDecouvert> _postesLocaux = [];
    private ControllerSession? _session;

    /// <param name="salon">La fenêtre du Salon : elle revient devant quand le jeu la quitte, et se
    /// ferme quand on quitte le Salon.</param>
    /// <param name="hoteLocal">L'hôte de ce poste : son identifiant et son réglage de découverte
    /// locale.</param>
    public HoteSalon(Window salon, IHoteLocal? hoteLocal)
    {
        _salon = salon;
        _hoteLocal = hoteLocal;
    }

    /// <summary>La session ouverte par le Salon, le cas échéant.</summary>
    public ControllerSession? Session => _session;

    public IReadOnlyList<PosteSalon> Postes()
    {
        var carnet = _carnet.Tous();
        var connus = carnet.Select(e => e.MachineId).ToHashSet(StringComparer.Ordinal);
        return carnet.Select(e => new PosteSalon(e.MachineId, e.Nom, e.Favori, e.DerniereUtilisation))
            .Concat(_postesLocaux.Where(p => !connus.Contains(p.MachineId)).Select(p => new PosteSalon(p.MachineId, p.Nom)))
            .ToList();
    }

    /// <summary>
    /// Cherche les postes du réseau local (sauf celui-ci), quand la découverte locale est
    /// autorisée ; une annulation ou une erreur réseau laisse le seul carnet.
    /// </summary>
    public async Task RechercherLocauxAsync(CancellationToken ct)
    {
        if (_hoteLocal?.Etat.DecouverteLocale == false)
        {
            return;
        }

        try
        {
            var postes = await Task.Run(() => RechercheReseauLocal.RechercherAsync(null, null, ct), ct);
            var propre = _hoteLocal?.Instantane.MachineId;
            _postesLocaux = postes.Where(p => p.MachineId != propre).ToList();
        }
        catch (Exception ex) when (ex is OperationCanceledException or SocketException)
        {
        }
    }

    public string? MotDePasseMemorise(string machineId) => _carnet.Trouver(machineId)?.MotDePasse();

    /// <summary>
    /// Ouvre la session comme le panneau de connexion : serveur du contrôleur (ou serveur local
    /// du poste trouvé sur le réseau local), dernier relais du carnet, onglet d'une fenêtre de
    /// contrôle, montrée quand le jeu passe au premier plan.
    /// </summary>
    public ISessionSalon OuvrirSession(PosteSalon poste, string motDePasse)
    {
        FermerSession();
        var local = _postesLocaux.FirstOrDefault(p => p.MachineId == poste.MachineId);
        var serveurUrl = local is null ? ControlePanel.ServeurDuControleur() : AccesLocal.UrlServeur(local.Adresse);
        var reglages = _reglages.Charger();
        var session = new ControllerSession(serveurUrl, poste.MachineId, [motDePasse], reglages.Utilisateur,
            local is null ? _carnet.Trouver(poste.MachineId)?.DernierRelais : null)
        {
            ToujoursRelais = reglages.ToujoursRelais,
        };
        session.RelaisRetenu += relais => _carnet.DefinirDernierRelais(session.MachineId, relais);
        _session = session;
        // L'onglet vient après : le Salon s'abonne d'abord à la session, qui se connecte déjà.
        Dispatcher.UIThread.Post(() =>
        {
            if (ReferenceEquals(_session, session))
            {
                ((App)Application.Current!).CreerFenetreControle().OuvrirSession(session);
            }
        });
        _carnet.Toucher(poste.MachineId, poste.Nom);
        return session;
    }

    /// <summary>Ferme l'onglet de la session (et sa fenêtre de contrôle, restée sans onglet).</summary>
    public void FermerSession()
    {
        if (_session is not { } session)
        {
            return;
        }
        _session = null;
        if (((App)Application.Current!).FenetreDeSession(session) is { } fenetre)
        {
            fenetre.FermerSession(session);
        }
        else
        {
            _ = session.DisposeAsync();
        }
    }

    /// <summary>
    /// Jeu au premier plan : la fenêtre de contrôle de la session passe devant, en plein écran ;
    /// sinon le Salon revient devant.
    /// </summary>
    public void DefinirJeuAuPremierPlan(bool jeu)
    {
        if (jeu && _session is { } session && ((App)Application.Current!).FenetreDeSession(session) is { } fenetre)
        {
            fenetre.Show();
            fenetre.DefinirImmersif(true);
            fenetre.Activate();
            return;
        }
        _salon.Activate();
    }

    /// <summary>Le Mode Salon est compris dans les droits du compte (« mode-jeu »).</summary>
    public bool LicencePermetSalon => GestionCompte.Courant.Droits.Permet(OptionsLicence.ModeJeu);

    public string DossierEtat => ControllerStateDirectories.Resoudre();

    public void QuitterSalon() => _salon.Close();
}
