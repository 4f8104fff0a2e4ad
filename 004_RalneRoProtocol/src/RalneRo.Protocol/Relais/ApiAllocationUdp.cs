/*
 * Holds the UDP allocation route and its error codes. CodeSaisie is the same "saisie" string as
 * the accounts API's CodeSaisie.
 */
using System.Net.Http.Json;
using System.Text.Json.Serialization;

namespace RalneRo.Protocol.Relais;

public static class ApiAllocationUdp
{
    public const string Route = "/api/udp/allocation";
    public const string CodeRelaisSature = "relais-sature";
    public const string CodeUdpIndisponible = "udp-indisponible";
    public const string CodeSansCompte = "sans-compte";
    public const string CodeTropDeDemandes = "trop-de-demandes";
    public const string CodeSaisie = "saisie";
}
