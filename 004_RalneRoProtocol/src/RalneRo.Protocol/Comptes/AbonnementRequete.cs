using System.Text.Json.Serialization;

namespace RalneRo.Protocol.Comptes;

/// <summary>Corps d'une demande d'abonnement — l'offre du catalogue choisie.</summary>
public sealed record AbonnementRequete([property: JsonPropertyName("offreId")] int OffreId);
