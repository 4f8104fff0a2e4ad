using System.Text.Json.Serialization;

namespace RalneRo.Protocol.Decouverte;

/// <summary>
/// Identité d'un poste exposée sur le LAN : identifiant, nom, système et version.
/// </summary>
public sealed record PosteLocalInfo(
    [property: JsonPropertyName("machineId")] string MachineId,
    [property: JsonPropertyName("name")] string Nom,
    [property: JsonPropertyName("os")] string Os,
    [property: JsonPropertyName("version")] string Version);
