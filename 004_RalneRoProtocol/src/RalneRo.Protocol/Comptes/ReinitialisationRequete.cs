using System.Text.Json.Serialization;

namespace RalneRo.Protocol.Comptes;

/// <summary>Corps de la validation d'une réinitialisation de mot de passe — jeton reçu sur l'adresse + nouveau mot de passe.</summary>
public sealed record ReinitialisationRequete(
    [property: JsonPropertyName("jeton")] string Jeton,
    [property: JsonPropertyName("nouveau")] string Nouveau);
