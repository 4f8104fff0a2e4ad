using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Serialization;

namespace RalneRo.Protocol.Control;

/// <summary>
/// Upsert primaire agent→relais, client→relais (lookup de cible) et messages d'état voisin.
/// </summary>
public sealed record LignePresenceRelais(
    long Version,
    string MachineId,
    int? Session,
    string Evenement,
    DateTime Utc,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? Reseau = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? Cle = null);

/// <summary>
/// Empreinte canonique SHA-256 (43 caractères base64url SANS PADDING) d'une
/// <c>machineKeyPub</c>.
/// </summary>
public static class EmpreinteCleMachine
{
    public const int Longueur = 43;

    public static string? Calculer(string? machineKeyPub)
    {
        // Null and empty keys both yield null instead of hashing an empty input.
        if (string.IsNullOrEmpty(machineKeyPub)) return null;
        // A 32-byte digest encodes to 43 base64url characters without padding, which matches
        // Longueur. The UTF-8 text is hashed as given, so differently formatted encodings of the
        // same key produce different fingerprints.
        return System.Buffers.Text.Base64Url.EncodeToString(SHA256.HashData(Encoding.UTF8.GetBytes(machineKeyPub)));
    }

    /// <summary>
    /// Checks form only, meaning length and the base64url alphabet.
    /// </summary>
    public static bool EstValide(string? empreinte) =>
        empreinte is not null && empreinte!.Length == Longueur && empreinte.All(c =>
            char.IsAsciiLetterOrDigit(c) || c is '-' or '_');
}

/// <summary>Lot de lignes d'un équipement sur un pull/snapshot paginé par curseur.</summary>
public sealed record PagePresenceRelais(
    string Instance,
    long VersionMax,
    bool Suite,
    bool Photographie,
    IReadOnlyList<LignePresenceRelais> Lignes);
