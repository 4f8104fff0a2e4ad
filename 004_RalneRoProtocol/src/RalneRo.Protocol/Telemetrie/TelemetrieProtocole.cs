/*
 * JSON records for telemetry registration: a challenge reply with a public key, a registration
 * request carrying the challenge and proof, and a reply with a token and an interval in seconds.
 */
using System.Text.Json.Serialization;

namespace RalneRo.Protocol.Telemetrie;

public sealed record DefiTelemetrieReponse(
	[property: JsonPropertyName("defi")] string Defi,
	[property: JsonPropertyName("clePublique")] string ClePublique);

public sealed record InscriptionTelemetrieRequete(
	[property: JsonPropertyName("machineId")] string MachineId,
	[property: JsonPropertyName("nom")] string Nom,
	[property: JsonPropertyName("cleMachine")] string CleMachine,
	[property: JsonPropertyName("defi")] string Defi,
	[property: JsonPropertyName("preuve")] string Preuve);

public sealed record InscriptionTelemetrieReponse(
	[property: JsonPropertyName("jeton")] string Jeton,
	[property: JsonPropertyName("intervalleSecondes")] int IntervalleSecondes);
