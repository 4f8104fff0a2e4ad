using System.Text.Json.Serialization;

namespace RalneRo.Protocol.Comptes;

/// <summary>
/// Un poste de la galerie, rangé dans le compte de son opérateur.
///
/// <para>
/// Le mot de passe est chiffré avec la clé du coffre (<see cref="CoffrePostes"/>).
/// </para>
/// </summary>
/// <param name="MachineId">Identifiant de la machine.</param>
/// <param name="Nom">Nom du poste.</param>
/// <param name="Favori">Vrai si le compte met ce poste en favori.</param>
/// <param name="MotDePasseChiffre">Mot de passe du poste, chiffré. Absent s'il n'est pas connu.</param>
public sealed record PosteCompte(
    [property: JsonPropertyName("machineId")] string MachineId,
    [property: JsonPropertyName("nom")] string Nom,
    [property: JsonPropertyName("favori")] bool Favori,
    [property: JsonPropertyName("motDePasseChiffre")] string? MotDePasseChiffre);

/// <summary>
/// Le coffre d'un compte.
///
/// <para>
/// <c>Sel</c> sert à déduire la clé de chiffrement par PBKDF2. <c>Temoin</c> est un texte
/// connu chiffré avec cette clé : il permet de vérifier qu'un mot de passe de compte donne
/// la bonne clé.
/// </para>
/// </summary>
public sealed record CoffreCompte(
    [property: JsonPropertyName("sel")] string Sel,
    [property: JsonPropertyName("temoin")] string Temoin);

/// <summary>
/// Requête portant le témoin chiffré avec la clé du compte.
/// </summary>
/// <param name="Temoin">Témoin chiffré (voir <see cref="CoffrePostes.CreerTemoin"/>).</param>
public sealed record TemoinRequete([property: JsonPropertyName("temoin")] string Temoin);
