using Avalonia.Controls;
using RalneRo.Host.Session.Interface;
using RalneRo.Protocol.MiseAJour;

namespace RalneRo.Host.Session.MiseAJour;

/// <summary>
/// Le bloc « mises à jour » des Paramètres et du dialogue de version : l'état publié par le
/// service, « Rechercher » (marqueur <c>maj-verifier</c>) et « Installer » (marqueur
/// <c>maj-demande</c>), écrits par l'agent dans le dossier d'état.
/// </summary>
public sealed class PanneauMiseAJour
{
    private readonly IHoteLocal _hote;
    private readonly TextBlock _etat;
    private readonly Button _verifier;
    private readonly Button _installer;
    private readonly SuiviMiseAJour _suivi;
    private DateTime? _rechercheDemandeeUtc;
    private bool _installationDemandee;
    private string? _erreur;

    public PanneauMiseAJour(IHoteLocal hote, TextBlock etat, Button verifier, Button installer)
    {
        ArgumentNullException.ThrowIfNull(hote);
        _hote = hote;
        _etat = etat;
        _verifier = verifier;
        _installer = installer;
        _suivi = new SuiviMiseAJour(hote.DossierEtat, RoleAgent.SessionSecondaire, null);
        _verifier.Click += async (_, _) =>
        {
            if (await EcrireAsync(FichierEtat.MiseAJourVerifier))
                _rechercheDemandeeUtc = DateTime.UtcNow;
            Rafraichir();
        };
        _installer.Click += async (_, _) =>
        {
            _installationDemandee = await EcrireAsync(FichierEtat.MiseAJourDemande);
            Rafraichir();
        };
    }

    /// <summary>Relit l'état publié et met le texte et les boutons à jour.</summary>
    public void Rafraichir()
    {
        var etat = _suivi.LireEtat();
        if (_rechercheDemandeeUtc is { } demande && etat?.VerifieLe is { } verifie && verifie >= demande)
            _rechercheDemandeeUtc = null;

        _etat.Text = _erreur
            ?? (_rechercheDemandeeUtc is not null
            ? "Recherche d'une mise à jour demandée au service RalneRo…"
            : _installationDemandee && etat?.Etat == PhasesMiseAJour.Disponible
                ? "Installation demandée : elle démarrera dès qu'aucune session ne sera ouverte. RalneRo redémarrera."
                : Texte(etat));
        var resume = SuiviMiseAJour.Resume(etat);
        _installer.IsVisible = resume?.Installable == true && !RoleAgent.EstSecondaire;
        _installer.IsEnabled = !_installationDemandee;
        _verifier.IsEnabled = _rechercheDemandeeUtc is null;
        if (etat?.Etat != PhasesMiseAJour.Disponible && etat?.Etat != PhasesMiseAJour.Echec)
            _installationDemandee = false;
    }

    private static string Texte(EtatMiseAJour? etat)
    {
        if (etat is null)
            return "État inconnu : service RalneRo absent ou pas encore passé.";
        var verifie = etat.VerifieLe is { } le ? $" (vérifié le {le.ToLocalTime():dd/MM à HH:mm})" : "";
        return etat.Etat switch
        {
            PhasesMiseAJour.AJour or PhasesMiseAJour.Inactive => $"RalneRo est à jour{verifie}.",
            _ => SuiviMiseAJour.Resume(etat)?.Texte + (etat.Message is { } message ? " — " + message : "") + ".",
        };
    }

    private async Task<bool> EcrireAsync(FichierEtat fichier)
    {
        try
        {
            await _hote.EcrireFichierEtatAsync(fichier, FichiersEtatHote.ContenuDemande(DateTime.UtcNow));
            _erreur = null;
            return true;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidOperationException)
        {
            _erreur = "Demande impossible : ce poste n'a pas le service RalneRo (" + ex.Message + ").";
            return false;
        }
    }
}
