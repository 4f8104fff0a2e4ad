using System.Text.Json.Serialization;

namespace RalneRo.Protocol.Comptes;

// Les contrats du compte, echanges en JSON.

/// <summary>Creation du compte, d'abord.</summary>
public sealed record InscriptionRequete(
    [property: JsonPropertyName("email")] string Email,
    [property: JsonPropertyName("motDePasse")] string MotDePasse,
    [property: JsonPropertyName("nom")] string Nom,
    [property: JsonPropertyName("appareil")] string Appareil);

/// <summary>Reconnait un compte deja inscrit sur un nouveau poste.</summary>
public sealed record ConnexionRequete(
    [property: JsonPropertyName("email")] string Email,
    [property: JsonPropertyName("motDePasse")] string MotDePasse,
    [property: JsonPropertyName("appareil")] string Appareil);

/// <summary>Changement du mot de passe.</summary>
public sealed record ChangementMotDePasseRequete(
    [property: JsonPropertyName("actuel")] string Actuel,
    [property: JsonPropertyName("nouveau")] string Nouveau);

/// <summary>Le compte tel que le voit le poste.</summary>
public sealed record CompteInfo(
    [property: JsonPropertyName("id")] int Id,
    [property: JsonPropertyName("email")] string Email,
    [property: JsonPropertyName("nom")] string Nom);

/// <summary>La session ouverte : le jeton, le compte et ses droits.</summary>
public sealed record SessionCompteReponse(
    [property: JsonPropertyName("jeton")] string Jeton,
    [property: JsonPropertyName("compte")] CompteInfo Compte,
    [property: JsonPropertyName("droits")] DroitsLicence Droits)
{
    /// <summary>
    /// Declared outside the positional parameters so it stays optional: it is set with an
    /// initializer, and reads as null when the JSON has no "licence" key. A null value is left out
    /// of the written JSON rather than sent as null.
    /// </summary>
    [JsonPropertyName("licence")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? Licence { get; init; }
}

/// <summary>Le compte courant, avec les droits du moment.</summary>
public sealed record MoiReponse(
    [property: JsonPropertyName("compte")] CompteInfo Compte,
    [property: JsonPropertyName("droits")] DroitsLicence Droits)
{
    /// <summary>
    /// Same rule as the session reply: when this is null, no "licence" key is written.
    /// </summary>
    [JsonPropertyName("licence")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? Licence { get; init; }
}

/// <summary>Les droits, avec la licence s'il y en a une.</summary>
public sealed record DroitsReponse(
    [property: JsonPropertyName("droits")] DroitsLicence Droits)
{
    /// <summary>
    /// When this is null the key is omitted, so a reader must treat a missing "licence" as null.
    /// </summary>
    [JsonPropertyName("licence")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? Licence { get; init; }
}

/// <summary>Demande d'un lien de reinitialisation.</summary>
public sealed record MotDePasseOublieRequete(
    [property: JsonPropertyName("email")] string Email);
