/*
 * Routes for the telemetry challenge, registration and submission, plus their error codes.
 * CodeTropDeTentatives is the same string as the accounts API's code.
 */
namespace RalneRo.Protocol.Telemetrie;

public static class RoutesTelemetrie
{
    public const string Defi = "/api/telemetrie/defi";
    public const string Inscrire = "/api/telemetrie/inscrire";
    public const string Envoyer = "/api/telemetrie";
    public const string CodePreuve = "preuve-invalide";
    public const string CodeIdentite = "identite-inconnue";
    public const string CodeTropDeTentatives = "trop-de-tentatives";
}
