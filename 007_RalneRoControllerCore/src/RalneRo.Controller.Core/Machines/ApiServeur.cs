using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace RalneRo.Controller.Core.Machines;

/// <summary>Profil machine renvoyé par l'API, datés pour l'affichage relatif.</summary>
public sealed record ProfilMachine(
    [property: JsonPropertyName("machineId")] string MachineId,
    [property: JsonPropertyName("name")] string Name,
    [property: JsonPropertyName("version")] string Version,
    [property: JsonPropertyName("os")] string Os,
    [property: JsonPropertyName("online")] bool Online,
    [property: JsonPropertyName("monitorsCount")] int MonitorsCount,
    [property: JsonPropertyName("controllers")] int Controllers,
    [property: JsonPropertyName("lastActivity")] DateTimeOffset? LastActivity,
    [property: JsonPropertyName("derniereVue")] DateTimeOffset? DerniereVue,
    [property: JsonPropertyName("derniereFrameRecue")] DateTimeOffset? DerniereFrameRecue)
{
    /// <summary>Vrai si l'API a signalé cette machine sur le même réseau que ce contrôleur.</summary>
    [JsonPropertyName("memeReseau")]
    public bool MemeReseau { get; init; }

    /// <summary>Adresse IP locale de cette machine. Non sérialisée.</summary>
    [JsonIgnore]
    public string? AdresseLocale { get; init; }
}

/// <summary>Liste renvoyée par l'API, avec sa source.</summary>
public sealed record ListeMachines(
    IReadOnlyList<ProfilMachine> Machines,
    string Source,
    bool DepuisGestion);

/// <summary>Erreur remontée par l'API, avec son code HTTP et son code d'erreur typé.</summary>
public sealed class ApiServeurException : Exception
{
    public ApiServeurException(HttpStatusCode code, string message) : base(message)
    {
        Code = code;
        // Empty rather than null, so the predicates below need no null check and stay false until
        // an object initializer sets the code.
        CodeErreur = "";
        MessageServeur = "";
    }

    public HttpStatusCode Code { get; }

    public string CodeErreur { get; init; }

    public string MessageServeur { get; init; }

    /// <summary>
    /// Exact, case-sensitive match: any other spelling from the server leaves every error-code flag
    /// false.
    /// </summary>
    public bool EstSessionCompteMorte => CodeErreur == "jeton-invalide";

    public bool EstJetonRelaisRefuse => CodeErreur == "jeton-relais-invalide";

    public bool EstPriseRefusee => CodeErreur == "prise-invalide";

    public bool EstLimiteSessions => CodeErreur == "limite-sessions";

    /// <summary>
    /// Based on the HTTP status alone, so it can be true alongside any of the error-code flags
    /// above.
    /// </summary>
    public bool EstRateLimited => Code == HttpStatusCode.TooManyRequests;

    /// <summary>
    /// Any 404 counts here, whatever CodeErreur holds.
    /// </summary>
    public bool EstMachineInconnue => Code == HttpStatusCode.NotFound;
}
