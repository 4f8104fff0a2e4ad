/*
 * Gives the relay supervision API its token header name, its route paths, the depuis and limite
 * parameter names, its limits and an update error code. The presence cap is five times the audit
 * cap: 5000 against 1000.
 */
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace RalneRo.Protocol.Control;

public static class ApiSupervision
{
    public const string EnTeteJeton = "X-Relais-Jeton";
    public const string RouteEtat = "/api/relais/etat";
    public const string RouteAudit = "/api/relais/audit";
    public const string RouteMachines = "/api/relais/machines";
    public const int AuditLimiteMax = 1000;
    public const string RoutePresence = "/api/relais/presence";
    public const int PresenceLimiteMax = 5000;
    public const string ParametreDepuis = "depuis";
    public const string ParametreLimite = "limite";
    public const string RouteVidage = "/api/relais/vidage";
    public const string RouteMiseAJour = "/api/relais/mise-a-jour";
    public const string CodeMiseAJourIndisponible = "mise-a-jour-indisponible";
}

public static class ApiMachines
{
    /// <summary>
    /// ApiMachines.IdsMaxParRequete caps the ids list at 100 per request.
    /// </summary>
    public const string ParametreIds = "ids";
    public const int IdsMaxParRequete = 100;
}
