using System.Text.Json.Serialization;

namespace RalneRo.Controller.Core.Nouveautes;

/// <summary>Une ligne d'une version telle que stockée dans le catalogue.</summary>
public sealed record ElementNote
{
    /// <summary>
    /// Matched case-insensitively, with or without accents; an unrecognised genre drops the element
    /// from display.
    /// </summary>
    [JsonPropertyName("genre")]
    public string Genre { get; init; } = "";

    [JsonPropertyName("texte")]
    public string Texte { get; init; } = "";

    /// <summary>
    /// Only read for the technique genre, where it picks the grouped label.
    /// </summary>
    [JsonPropertyName("domaine")]
    public string Domaine { get; init; } = "";

    /// <summary>Absent ou vide = l'élément concerne toutes les plateformes.</summary>
    [JsonPropertyName("plateformes")]
    public IReadOnlyList<string> Plateformes { get; init; } = Array.Empty<string>();
}
