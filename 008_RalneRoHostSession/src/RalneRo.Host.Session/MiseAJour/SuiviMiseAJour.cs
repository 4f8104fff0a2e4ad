using System.Text.Json;
using Microsoft.Extensions.Logging;
using RalneRo.Protocol.MiseAJour;

namespace RalneRo.Host.Session.MiseAJour;

/// <summary>
/// Le côté session du contrat local de mise à jour (<see cref="ContratLocalMiseAJour"/>) :
/// lit l'état que le service publie dans <c>maj.json</c>, et publie l'activité de cet agent
/// (<c>activite[-sN].json</c>) pour que le service n'installe pas pendant une session.
/// </summary>
public sealed class SuiviMiseAJour
{
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    private readonly string _dossierEtat;
    private readonly string _fichierActivite;
    private readonly ILogger? _journal;
    private ActiviteAgent? _activiteEcrite;
    private DateTime _activiteEcriteUtc = DateTime.MinValue;

    public SuiviMiseAJour(string dossierEtat, int? session, ILogger? journal)
    {
        ArgumentNullException.ThrowIfNull(dossierEtat);
        _dossierEtat = dossierEtat;
        _fichierActivite = Path.Combine(dossierEtat, ContratLocalMiseAJour.NomFichierActivite(session));
        _journal = journal;
    }

    /// <summary>
    /// L'état publié par le service, rapporté à la version installée ; <c>null</c> sans
    /// service (fichier absent) ou si le fichier est illisible.
    /// </summary>
    public EtatMiseAJour? LireEtat()
    {
        try
        {
            var chemin = Path.Combine(_dossierEtat, ContratLocalMiseAJour.NomFichierEtat);
            if (!File.Exists(chemin))
                return null;
            var etat = JsonSerializer.Deserialize<EtatMiseAJour>(File.ReadAllBytes(chemin), Json);
            return etat is null ? null : ContratLocalMiseAJour.Actualiser(etat, VersionApplication.Courte);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            return null;
        }
    }

    /// <summary>
    /// Publie l'activité (contrôleurs connectés, sessions sortantes) quand elle change, et au
    /// moins une fois par <see cref="ContratLocalMiseAJour.PeriodeActivite"/> : au-delà de
    /// <see cref="ContratLocalMiseAJour.PeremptionActivite"/>, le service la tient pour périmée.
    /// </summary>
    public void SignalerActivite(int controleurs, int sessionsSortantes, DateTime utc)
    {
        var activite = new ActiviteAgent { Controleurs = controleurs, SessionsSortantes = sessionsSortantes };
        if (activite == _activiteEcrite && utc - _activiteEcriteUtc < ContratLocalMiseAJour.PeriodeActivite)
            return;
        try
        {
            Directory.CreateDirectory(_dossierEtat);
            var temporaire = _fichierActivite + ".tmp";
            File.WriteAllBytes(temporaire, JsonSerializer.SerializeToUtf8Bytes(activite, Json));
            File.Move(temporaire, _fichierActivite, overwrite: true);
            _activiteEcrite = activite;
            _activiteEcriteUtc = utc;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            _journal?.LogDebug("Activité non publiée pour le service de mise à jour : {Message}", ex.Message);
        }
    }

    /// <summary>
    /// Le bandeau : une ligne courte, et si une installation peut être demandée ;
    /// <c>null</c> quand il n'y a rien à dire (à jour, ou pas de service).
    /// </summary>
    public static (string Texte, bool Installable)? Resume(EtatMiseAJour? etat)
    {
        var version = etat?.VersionDisponible;
        return etat?.Etat switch
        {
            PhasesMiseAJour.Disponible => ($"Version {version} disponible", true),
            PhasesMiseAJour.AttenteInactivite => ($"Version {version} : installation dès qu'aucune session n'est ouverte", false),
            PhasesMiseAJour.Telechargement => ($"Téléchargement de la version {version}…", false),
            PhasesMiseAJour.Installation => ($"Installation de la version {version}…", false),
            PhasesMiseAJour.Echec => ($"Mise à jour {version} impossible", true),
            _ => null,
        };
    }

    /// <summary>La carte en tête de fenêtre, quand une version attend ou vient d'échouer.</summary>
    public static CarteMiseAJour? Carte(EtatMiseAJour? etat)
    {
        var version = etat?.VersionDisponible;
        return etat?.Etat switch
        {
            PhasesMiseAJour.Disponible => new CarteMiseAJour("Mise à jour disponible",
                $"RalneRo {version} est prête à être installée. L'installation démarre dès qu'aucune session n'est ouverte ; RalneRo redémarre ensuite.",
                "Mettre à jour"),
            PhasesMiseAJour.AttenteInactivite => new CarteMiseAJour("Mise à jour prête",
                $"RalneRo {version} s'installera dès qu'aucune session ne sera ouverte.", null),
            PhasesMiseAJour.Installation => new CarteMiseAJour("Installation en cours",
                $"RalneRo {version} s'installe : RalneRo redémarre dans un instant.", null),
            PhasesMiseAJour.Echec => new CarteMiseAJour("Mise à jour impossible",
                etat.Message ?? $"L'installation de RalneRo {version} a échoué.", "Réessayer"),
            _ => null,
        };
    }
}
