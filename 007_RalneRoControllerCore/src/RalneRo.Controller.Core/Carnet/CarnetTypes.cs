using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace RalneRo.Controller.Core.Carnet;

/// <summary>Trace locale d'un identifiant supprimé. Elle protège la fusion contre la résurrection.</summary>
public sealed record SuppressionCarnet(
    [property: JsonPropertyName("machineId")] string MachineId,
    [property: JsonPropertyName("compte")] int Compte);

/// <summary>Document local versionnable, sans secret en clair.</summary>
public sealed record CarnetState(IReadOnlyList<EntreeCarnet> Entrees)
{
    public const string NomFichier = "carnet.json";

    [JsonPropertyName("entrees")]
    public IReadOnlyList<EntreeCarnet> Entrees { get; init; } = Entrees;

    [JsonPropertyName("supprimes")]
    public IReadOnlyList<SuppressionCarnet> Supprimes { get; init; } = System.Array.Empty<SuppressionCarnet>();

    public static CarnetState Vide { get; } = new(System.Array.Empty<EntreeCarnet>());
}
