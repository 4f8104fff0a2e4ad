/*
 * An immutable record read and written with System.Text.Json under lowercase property names; Nom
 * and Arguments default to empty strings, while Programme, Adresse and Jaquette stay null when
 * absent.
 */
using System.Text.Json.Serialization;

namespace RalneRo.Host.Session.Lanceur.Sources;
public sealed record EntreeManuelle
{
    [JsonPropertyName("id")]
    public int Id { get; init; }

    [JsonPropertyName("nom")]
    public string Nom { get; init; } = "";

    [JsonPropertyName("programme")]
    public string? Programme { get; init; }

    [JsonPropertyName("arguments")]
    public string Arguments { get; init; } = "";

    [JsonPropertyName("adresse")]
    public string? Adresse { get; init; }

    [JsonPropertyName("jaquette")]
    public string? Jaquette { get; init; }
}
