using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using RalneRo.Protocol;

namespace RalneRo.Host.Session.Lanceur;

/// <summary>
/// Direction du jeu dans le salon : lancer, quitter, détecter la fin ; au
/// plus un à la fois. Tout est sous verrou (le contrôle et la détection
/// peuvent venir de fils différents).
/// </summary>
public sealed class SuiviJeu
{
    public static readonly TimeSpan DelaiDetection = TimeSpan.FromMinutes(3);

    /// <summary>Sondes successives sans processus avant de conclure qu'il est
    /// fini : une seule peut viser celui qui se relance.</summary>
    public const int SondesAvantFin = 2;

    /// <summary>Reprises du passage au premier plan d'un jeu détecté : le
    /// véhicule (processus du lanceur d'origine) peut ne livrer ses fenêtres
    /// qu'après la détection.</summary>
    public const int TentativesPremierPlan = 15;

    private readonly IProcessusJeux _processus;
    private readonly ILogger _logger;
    private readonly TimeProvider _temps;

    public SuiviJeu(IProcessusJeux processus, ILogger? logger = null, TimeProvider? temps = null)
    {
        ArgumentNullException.ThrowIfNull(processus);
        _processus = processus;
        _logger = logger ?? NullLogger.Instance;
        _temps = temps ?? TimeProvider.System;
    }

    private readonly Lock _verrou = new();
    private EtatJeu _etat = EtatJeu.Pret;
    private JeuInventorie? _jeu;
    private long _debutLancement;
    private int _sondesSansProcessus;
    private IReadOnlyList<int> _pids = [];
    private bool _premierPlanTente;
    private int _tentativesPremierPlan;

    /// <summary>État courant (Prêt quand aucun jeu n'est suivi).</summary>
    public EtatJeu Etat { get { lock (_verrou) return _etat; } }

    public bool Occupe { get { lock (_verrou) return _jeu is not null; } }

    /// <summary>Jeu en cours de suivi, null sinon.</summary>
    public JeuInventorie? Jeu { get { lock (_verrou) return _jeu; } }

    /// <summary>Démarre le suivi d'un jeu (l'appelant le lance lui-même).
    /// Sans cible suivable (uri seule), le suivi reste inactif.</summary>
    public EtatJeu Demarrer(JeuInventorie jeu)
    {
        ArgumentNullException.ThrowIfNull(jeu);
        lock (_verrou)
        {
            if (string.IsNullOrWhiteSpace(jeu.DossierInstallation) && string.IsNullOrWhiteSpace(jeu.ExecutableSuivi))
            {
                _jeu = null;
                _etat = EtatJeu.Pret;
                return new EtatJeu(EtatJeuSalon.Lancement, jeu.Id);
            }
            _jeu = jeu;
            _debutLancement = _temps.GetTimestamp();
            _sondesSansProcessus = 0;
            _premierPlanTente = false;
            _tentativesPremierPlan = 0;
            _pids = [];
            _etat = new EtatJeu(EtatJeuSalon.Lancement, jeu.Id);
            return _etat;
        }
    }

    /// <summary>Fermer : les processus sont sollicités, ou terminés si la
    /// fermeture est forcée. L'état bascule à Fermeture ; la sonde confirme
    /// Prêt au silence des processus.</summary>
    public EtatJeu? Quitter(bool forcer)
    {
        JeuInventorie? jeu;
        IReadOnlyList<int> pids;
        lock (_verrou)
        {
            jeu = _jeu;
            pids = _pids;
            if (jeu is null || pids.Count == 0) return null;
            _etat = new EtatJeu(EtatJeuSalon.Fermeture, jeu.Id);
        }
        var nombre = forcer ? _processus.Terminer(pids) : _processus.Fermer(pids);
        _logger.LogInformation(
            "Mode Salon : fermeture {Mode} de « {Titre} » ({Nombre} {Objet}).",
            forcer ? "FORCÉE" : "demandée", jeu.Titre, nombre,
            forcer ? "processus terminé(s)" : "fenêtre(s) sollicitée(s)");
        return new EtatJeu(EtatJeuSalon.Fermeture, jeu.Id);
    }

    /// <summary>Une sonde : états produits (vide si rien ne change).</summary>
    public IReadOnlyList<EtatJeu> Sonder()
    {
        JeuInventorie? jeu;
        lock (_verrou) jeu = _jeu;
        if (jeu is null) return [];
        IReadOnlyList<int> pids;
        try
        {
            Func<string, bool> correspond;
            if (!string.IsNullOrWhiteSpace(jeu.ExecutableSuivi))
            {
                var exe = Path.GetFullPath(jeu.ExecutableSuivi);
                correspond = image => string.Equals(image, exe, StringComparison.OrdinalIgnoreCase);
            }
            else
            {
                var dossier = Path.TrimEndingDirectorySeparator(Path.GetFullPath(jeu.DossierInstallation!))
                    + Path.DirectorySeparatorChar;
                correspond = image => image.StartsWith(dossier, StringComparison.OrdinalIgnoreCase);
            }
            pids = [.. _processus.Lister().Where(p => correspond(p.Image)).Select(p => p.Pid)];
        }
        catch (Exception e) when (e is not OutOfMemoryException)
        {
            _logger.LogDebug("Mode Salon : lecture des processus impossible ({Motif}).", e.Message);
            pids = [];
        }

        var produits = new List<EtatJeu>();
        var tenterPremierPlan = false;
        lock (_verrou)
        {
            if (!ReferenceEquals(_jeu, jeu)) return [];
            _pids = pids;
            switch (_etat.Etat)
            {
                case EtatJeuSalon.Lancement:
                    if (pids.Count > 0)
                    {
                        _etat = new EtatJeu(EtatJeuSalon.EnCours, jeu.Id);
                        produits.Add(_etat);
                        _logger.LogInformation("Mode Salon : « {Titre} » détecté ({Nombre} processus).",
                            jeu.Titre, pids.Count);
                    }
                    else if (_temps.GetElapsedTime(_debutLancement) >= DelaiDetection)
                    {
                        _logger.LogWarning(
                            "Mode Salon : « {Titre} » jamais détecté ({Cible}) en {Delai} : suivi abandonné.",
                            jeu.Titre, jeu.ExecutableSuivi ?? jeu.DossierInstallation, DelaiDetection);
                        produits.Add(new EtatJeu(EtatJeuSalon.Echec, jeu.Id,
                            "Le jeu ne s'est pas ouvert (rien détecté en 3 minutes)."));
                        Oublier();
                        produits.Add(_etat);
                    }
                    break;
                case EtatJeuSalon.EnCours:
                case EtatJeuSalon.Fermeture:
                    if (pids.Count == 0)
                    {
                        // Plusieurs sondes successives avant Prêt : le jeu peut
                        // se relancer tout seul.
                        if (++_sondesSansProcessus >= SondesAvantFin)
                        {
                            _logger.LogInformation("Mode Salon : « {Titre} » terminé.", jeu.Titre);
                            produits.Add(new EtatJeu(EtatJeuSalon.Termine, jeu.Id));
                            Oublier();
                            produits.Add(_etat);
                        }
                    }
                    else
                    {
                        _sondesSansProcessus = 0;
                    }
                    break;
            }
            if (_etat.Etat == EtatJeuSalon.EnCours && !_premierPlanTente && pids.Count > 0
                && _tentativesPremierPlan < TentativesPremierPlan)
            {
                _tentativesPremierPlan++;
                tenterPremierPlan = true;
            }
        }
        if (tenterPremierPlan && _processus.MettreAuPremierPlan(pids))
        {
            lock (_verrou) _premierPlanTente = true;
            _logger.LogInformation("Mode Salon : « {Titre} » passé au premier plan.", jeu.Titre);
        }
        return produits;
    }

    private void Oublier()
    {
        _jeu = null;
        _pids = [];
        _etat = EtatJeu.Pret;
    }
}
