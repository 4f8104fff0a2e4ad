using System.Text.Json;
using System.Text.Json.Serialization;

namespace RalneRo.Protocol.MiseAJour;

/// <summary>
/// Statut agrégé de l'agent. Clés JSON en camelCase.
/// </summary>
public sealed record ActiviteAgent
{
    [JsonPropertyName("controleurs")]
    public int Controleurs { get; init; }

    [JsonPropertyName("sessionsSortantes")]
    public int SessionsSortantes { get; init; }

    [JsonIgnore]
    public bool Occupe => Controleurs > 0 || SessionsSortantes > 0;
}

/// <summary>
/// Contrat local de mise à jour : noms de fichiers locaux, champs d'état, délais d'activité
/// et applicabilité de mise à jour.
/// </summary>
public static class ContratLocalMiseAJour
{
    public const string NomFichierEtat = "maj.json";
    public const string NomFichierDemande = "maj-demande";
    public const string NomFichierVerification = "maj-verifier";

    public const string ChampServeur = "serveurUrl";
    public const string ChampMajAuto = "majAuto";

    /// <summary>Préfixe des activités. Suffixe :
    /// sessionId numérique s'il est connu, sinon aucun.</summary>
    public const string MotifFichiersActivite = "activite*.json";
    public const string MotifFichiersRelanceInterface = "interface-a-relancer-s*.json";

    public static string NomFichierActivite(int? session) =>
        session is { } s ? $"activite-s{s}.json" : "activite.json";

    public static string NomFichierRelanceInterface(int sessionWindows) =>
        $"interface-a-relancer-s{sessionWindows}.json";

    public static readonly TimeSpan PeremptionRelanceInterface = TimeSpan.FromMinutes(30);

    /// <summary>
    /// Passe l'état en <c>a-jour</c> si la version disponible n'est pas strictement plus
    /// récente que la version installée (lisible) : la mise à jour locale s'est déjà accomplie.
    /// </summary>
    public static EtatMiseAJour Actualiser(EtatMiseAJour etat, string versionInstallee)
    {
        ArgumentNullException.ThrowIfNull(etat);

        if (etat.VersionDisponible is null
            || VersionsMiseAJour.Lire(versionInstallee) is null
            || VersionsMiseAJour.EstPlusRecente(etat.VersionDisponible, versionInstallee))
        {
            return etat;
        }

        return etat with
        {
            Etat = PhasesMiseAJour.AJour,
            VersionCourante = versionInstallee,
            VersionDisponible = null,
            Message = null,
        };
    }

    public static readonly TimeSpan PeriodeActivite = TimeSpan.FromSeconds(20);
    public static readonly TimeSpan PeremptionActivite = TimeSpan.FromSeconds(90);

    public static readonly TimeSpan DelaiFermetureInterfaces = TimeSpan.FromSeconds(10);
}

/// <summary>
/// Demande de relance des interfaces d'une session. Clés <c>session</c>,
/// <c>sid</c>, <c>utilisateur</c>, <c>versionCible</c>, <c>ecritLe</c>. Une demande n'est
/// valide que si elle est fraîche et pas trop datée dans le futur.
/// </summary>
public sealed record RelanceInterface
{
    [JsonPropertyName("session")]
    public int Session { get; init; }

    [JsonPropertyName("sid")]
    public string Sid { get; init; } = "";

    [JsonPropertyName("utilisateur")]
    public string Utilisateur { get; init; }

    [JsonPropertyName("versionCible")]
    public string VersionCible { get; init; } = "";

    [JsonPropertyName("ecritLe")]
    public DateTime EcritLeUtc { get; init; }

    public bool Valide(DateTime maintenantUtc) =>
        maintenantUtc - EcritLeUtc <= ContratLocalMiseAJour.PeremptionRelanceInterface &&
        // Avance d'horloge tolérée : 5 minutes au plus.
        EcritLeUtc <= maintenantUtc + TimeSpan.FromMinutes(5);
}
