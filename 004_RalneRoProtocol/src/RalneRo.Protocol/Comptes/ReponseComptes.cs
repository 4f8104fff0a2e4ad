using System.Text.Json.Serialization;

namespace RalneRo.Protocol.Comptes;

/// <summary>Réponse portant juste une adresse, p. ex. celle du portail de gestion d'un fournisseur de paiement.</summary>
public sealed record LienReponse([property: JsonPropertyName("url")] string Url);

/// <summary>Erreur renvoyée par le serveur de comptes : un code et un message.</summary>
public sealed record ErreurCompte(
    [property: JsonPropertyName("code")] string Code,
    [property: JsonPropertyName("erreur")] string Erreur);

/// <summary>Jeton de relais de session, avec son échéance UTC.</summary>
/// <remarks>
/// <paramref name="Prise"/> est facultatif et omis à l'écriture lorsqu'il est nul.
/// </remarks>
public sealed record JetonRelaisReponse(
    [property: JsonPropertyName("jeton")] string Jeton,
    [property: JsonPropertyName("expireUtc")] DateTime ExpireUtc,
    [property: JsonPropertyName("prise"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? Prise = null);
