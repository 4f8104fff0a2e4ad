using System.Text.Json.Serialization;

namespace RalneRo.Protocol;

/// <summary>
/// Contenu de <c>gpu.json</c> (<see cref="ContratLocalGpu.NomFichierEtat"/>) : écrit par
/// le service, lu par la fenêtre des paramètres. Les noms JSON sont fixés ici pour que
/// l'écriture et la lecture s'accordent quelles que soient leurs options.
/// </summary>
public sealed record EtatProfilGpu
{
    /// <summary>Une des <see cref="PhasesProfilGpu"/>.</summary>
    [JsonPropertyName("phase")]
    public string Phase { get; init; } = PhasesProfilGpu.Inconnu;

    /// <summary>Explication lisible de la phase.</summary>
    [JsonPropertyName("message")]
    public string? Message { get; init; }

    /// <summary>Instant (UTC) de la dernière vérification.</summary>
    [JsonPropertyName("verifieLe")]
    public DateTime VerifieLe { get; init; }
}
