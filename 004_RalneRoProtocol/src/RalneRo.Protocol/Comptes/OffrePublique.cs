using System.Text.Json.Serialization;

namespace RalneRo.Protocol.Comptes;

/// <summary>Une offre telle qu'exposée au public. Ne couvre pas le nombre d'abonnés.</summary>
public sealed record OffrePublique(
    [property: JsonPropertyName("id")] int Id,
    [property: JsonPropertyName("nom")] string Nom,
    [property: JsonPropertyName("description")] string Description,
    [property: JsonPropertyName("prixMensuelCentimes")] int PrixMensuelCentimes,
    [property: JsonPropertyName("sessionsSimultanees")] int SessionsSimultanees,
    [property: JsonPropertyName("options")] IReadOnlyList<string> Options,
    [property: JsonPropertyName("achetable")] bool Achetable,
    [property: JsonPropertyName("miseEnAvant")] bool MiseEnAvant = false);
