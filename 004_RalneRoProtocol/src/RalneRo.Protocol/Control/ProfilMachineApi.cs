/*
 * Immutable record for a machine profile exchanged as JSON, with wire names fixed by attributes.
 * DerniereVue may be null. Relais defaults to null and is left out of serialized output when null.
 */
using System.Text.Json.Serialization;

namespace RalneRo.Protocol.Control;

public sealed record ProfilMachineApi(
    [property: JsonPropertyName("machineId")] string MachineId,
    [property: JsonPropertyName("name")] string Name,
    [property: JsonPropertyName("version")] string Version,
    [property: JsonPropertyName("os")] string Os,
    [property: JsonPropertyName("online")] bool Online,
    [property: JsonPropertyName("memeReseau")] bool MemeReseau,
    [property: JsonPropertyName("derniereVue")] DateTime? DerniereVue,
    [property: JsonPropertyName("relais"),
     JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    string? Relais = null);
