using System.Text.Json.Serialization;

namespace RalneRo.Controller.Core.Nouveautes;

/// <summary>
/// Une version et ses éléments tels que stockés dans le catalogue interne.
/// </summary>
public sealed record NoteVersion
{
    /// <summary>
    /// Compared ordinally as a string, so zero-padded ISO dates sort chronologically; a blank Id is
    /// dropped on load.
    /// </summary>
    [JsonPropertyName("id")]
    public string Id { get; init; } = "";

    [JsonPropertyName("elements")]
    public IReadOnlyList<ElementNote> Elements { get; init; } = Array.Empty<ElementNote>();
}
