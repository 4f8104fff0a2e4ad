using System.Text.Json.Serialization;

namespace RalneRo.Controller.Core.Reglages;

/// <summary>
/// Serveur mémorisé : étiquette choisie par l'opérateur + adresse canonique.
/// </summary>
public sealed record ProfilServeur(
    [property: JsonPropertyName("nom")] string Nom,
    [property: JsonPropertyName("url")] string Url);
