/*
 * Builds and checks short signed tokens of the form "v1.<kid>.<payload>.<signature>". The payload
 * is the UTF-8 JSON of a ChargeJeton in base64url, and the signature is ECDSA with SHA-256 over
 * everything before the last dot. The typed Signer* helpers fill a payload with the lifetime for
 * its type and pass it to Signer. Signer throws on any payload ChargeCoherente refuses, then
 * SignerCorps encodes and signs it. Verification runs the reverse path: VerifierCorps checks the
 * shape, key id and signature and returns the raw JSON, then Verifier deserializes it and
 * re-applies the type, coherence, audience and clock checks.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace RalneRo.Protocol.Comptes;

/// <summary>
/// Payload serialized under short JSON names. Type, Utilisateur and Audience are required, so
/// System.Text.Json throws when they are missing and Verifier turns that into null.
/// </summary>
public sealed record ChargeJeton
{
    [JsonPropertyName("typ")]
    public required string Type { get; init; }
    [JsonPropertyName("sub")]
    public required int Utilisateur { get; init; }
    [JsonPropertyName("aud")]
    public required string Audience { get; init; }
    [JsonPropertyName("sessions")]
    public int Sessions { get; init; }
    /// <summary>
    /// Left out of the JSON when 0 and read back as 0 when absent, so both forms mean the same.
    /// </summary>
    [JsonPropertyName("duree")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public int DureeMinutes { get; init; }
    /// <summary>
    /// Omitted when null; ChargeCoherente requires Machine and Jti to be present or absent
    /// depending on the token type.
    /// </summary>
    [JsonPropertyName("machine")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? Machine { get; init; }
    /// <summary>
    /// EmisA and ExpireA are Unix seconds.
    /// </summary>
    [JsonPropertyName("iat")]
    public long EmisA { get; init; }
    [JsonPropertyName("exp")]
    public long ExpireA { get; init; }
    [JsonPropertyName("jti")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? Jti { get; init; }
}

/// <summary>Jeton court signé en ECDSA et vérifié avec la clé publique officielle embarquée.</summary>
public static class JetonSigne
{
    /// <summary>
    /// The prefix includes the first separator dot, so Split('.') yields "v1" as part 0.
    /// </summary>
    public const string Prefixe = "v1.";
    public const int SessionsMax = 10000;
    public const int DureeSessionMaxMinutes = 1440;
    public const int LongueurMax = 2048;
    public const string KidOfficiel = "fenleren1";
    /// <summary>
    /// Maximum lifetimes per type (900, 43200 and 60 seconds); ChargeCoherente rejects a payload
    /// whose exp minus iat exceeds the one for its type.
    /// </summary>
    public static readonly TimeSpan DureeDroits = TimeSpan.FromMinutes(15);
    public static readonly TimeSpan DureeReconduction = TimeSpan.FromHours(12);
    public static readonly TimeSpan DureePrise = TimeSpan.FromSeconds(60);
    /// <summary>
    /// Applied in both directions by DatesValides and added by FinValidite.
    /// </summary>
    public static readonly TimeSpan ToleranceHorloge = TimeSpan.FromMinutes(2);

    /// <summary>
    /// Maps key ids to base64 SubjectPublicKeyInfo public keys; the overloads without a cles
    /// argument verify against this table only.
    /// </summary>
    public static readonly IReadOnlyDictionary<string, string> ClesOfficielles =
        new Dictionary<string, string>
        {
            [KidOfficiel] = "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAElJiTmuVkIZtqgM9mnQ5f5VviYy8k3q8lH/QZprGQSsdFaNa8E8EP2uKG7b4DRMTvjnH7sXLLkIB0U3VPjchLSQ==",
        };

    /// <summary>
    /// Relais has a name, but no Relais token gets through Signer or Verifier.
    /// </summary>
    public static string Nom(TypeJeton type) => type switch
    {
        TypeJeton.Droits => "droits",
        TypeJeton.Reconduction => "reconduction",
        TypeJeton.Relais => "relais",
        TypeJeton.Prise => "prise",
        _ => throw new ArgumentOutOfRangeException(nameof(type)),
    };

    /// <summary>
    /// Checks only the prefix; null gives false.
    /// </summary>
    public static bool AFormeSignee(string valeur) =>
        valeur?.StartsWith(Prefixe, StringComparison.Ordinal) == true;

    /// <summary>Date d'expiration numérique majorée de la tolérance d'horloge.</summary>
    public static DateTimeOffset FinValidite(ChargeJeton charge)
    {
        // This matches the bound in DatesValides: a token with exp = 1000 is accepted until now
        // reaches 1120 seconds.
        ArgumentNullException.ThrowIfNull(charge);
        return DateTimeOffset.FromUnixTimeSeconds(charge.ExpireA) + ToleranceHorloge;
    }

    /// <summary>
    /// Needs 16 to 64 characters, each an ASCII letter, a digit, '-' or '_'; null is invalid.
    /// </summary>
    public static bool JtiValide(string jti) =>
        jti?.Length is >= 16 and <= 64 && jti.All(static c =>
            char.IsAsciiLetterOrDigit(c) || c is '-' or '_');

    /// <summary>
    /// Sixteen random bytes in unpadded base64url give 22 characters, which is inside the JtiValide
    /// range.
    /// </summary>
    public static string NouveauJti()
    {
        return System.Buffers.Text.Base64Url.EncodeToString(
            System.Security.Cryptography.RandomNumberGenerator.GetBytes(16));
    }

    /// <summary>
    /// Audience normalisée : hôte en minuscules, crochets IPv6 et port non standard
    /// conservés; le schéma est ignoré et les ports 80 et 443 sont omis.
    /// </summary>
    public static string Audience(string? adresseOuHote)
    {
        var brut = (adresseOuHote ?? "").Trim();
        if (brut.Length == 0)
            return "";
        if (!brut.Contains("://", StringComparison.Ordinal))
            brut = "http://" + brut;
        // Input that does not parse, or a URI with no host, yields an empty string, which Signer
        // and Verifier both reject.
        if (!Uri.TryCreate(brut, UriKind.Absolute, out var uri) || uri.Host.Length == 0)
            return "";
        var hote = uri.IdnHost.ToLowerInvariant();
        // Brackets are trimmed and re-added so an IPv6 host ends up with exactly one pair.
        if (uri.HostNameType is UriHostNameType.IPv6)
            hote = "[" + hote.Trim('[', ']') + "]";
        return uri.Port is 80 or 443 ? hote : $"{hote}:{uri.Port}";
    }

    public static string Signer(ChargeJeton charge, ECDsa clePrivee, string kid)
    {
        ArgumentNullException.ThrowIfNull(charge);
        ArgumentNullException.ThrowIfNull(clePrivee);
        if (!KidValide(kid))
        {
            throw new ArgumentException("Identifiant de clé invalide.", nameof(kid));
        }
        // The payload must name a known type and pass ChargeCoherente for it. An audience that is
        // not normalized, a wrong machine or jti field, or a lifetime past the type's limit throws
        // here instead of producing a token Verifier would refuse.
        if (TypeDe(charge.Type) is not { } type || !ChargeCoherente(charge, type))
        {
            throw new ArgumentException("Charge de jeton incohérente.", nameof(charge));
        }
        // Null or default fields are dropped according to the per-property JsonIgnore attributes.
        var json = JsonSerializer.SerializeToUtf8Bytes(charge, Json);
        return SignerCorps(json, clePrivee, kid, LongueurMax);
    }

    internal static string SignerCorps(byte[] chargeJson, ECDsa clePrivee, string kid, int longueurMax)
    {
        ArgumentNullException.ThrowIfNull(chargeJson);
        ArgumentNullException.ThrowIfNull(clePrivee);
        if (!KidValide(kid)) throw new ArgumentException("Identifiant de clé invalide.", nameof(kid));
        // The kid is inside the signed text, so changing it invalidates the signature.
        var jetonSansSignature =
            Prefixe + kid + "." + System.Buffers.Text.Base64Url.EncodeToString(chargeJson);
        // The fixed-field form gives raw r and s concatenated, which VerifierCorps requires to be
        // exactly 64 bytes.
        var signature = clePrivee.SignData(Encoding.ASCII.GetBytes(jetonSansSignature),
            HashAlgorithmName.SHA256, DSASignatureFormat.IeeeP1363FixedFieldConcatenation);
        var jeton = jetonSansSignature + "." + System.Buffers.Text.Base64Url.EncodeToString(signature);
        // Length is checked only after signing, against the caller's limit: 2048 for tokens, 4096
        // for licences.
        if (jeton.Length > longueurMax) throw new ArgumentException("Jeton trop long.", nameof(chargeJson));
        return jeton;
    }

    public static ChargeJeton? Verifier(string jeton, TypeJeton attendu, string audience, DateTimeOffset maintenant) =>
        Verifier(jeton, attendu, audience, maintenant, ClesOfficielles);

    public static ChargeJeton? Verifier(
        string jeton,
        TypeJeton attendu,
        string audience,
        DateTimeOffset maintenant,
        IReadOnlyDictionary<string, string> cles)
    {
        ArgumentNullException.ThrowIfNull(cles);
        // Relais is refused before any decoding or signature work.
        if (attendu == TypeJeton.Relais || VerifierCorps(jeton, cles, LongueurMax) is not { } json)
        {
            return null;
        }
        ChargeJeton? charge;
        try { charge = JsonSerializer.Deserialize<ChargeJeton>(json, Json); }
        catch (JsonException) { return null; }
        // typ must match the expected type exactly, so a valid token of another kind, or a
        // licence, is rejected here.
        if (charge is null || TypeDe(charge.Type) != attendu || !ChargeCoherente(charge, attendu))
        {
            return null;
        }
        // The caller's audience is normalized here, while the payload's must already be
        // normalized; the comparison is ordinal.
        var cible = Audience(audience);
        if (cible.Length == 0 || !string.Equals(charge.Audience, cible, StringComparison.Ordinal))
        {
            return null;
        }
        return DatesValides(charge.EmisA, charge.ExpireA, maintenant) ? charge : null;
    }

    public static ChargeJeton? VerifierPrise(string jeton, string audience, string poste, DateTimeOffset maintenant) =>
        VerifierPrise(jeton, audience, poste, maintenant, ClesOfficielles);

    public static ChargeJeton? VerifierPrise(
        string jeton, string audience, string poste, DateTimeOffset maintenant,
        IReadOnlyDictionary<string, string> cles)
    {
        // A Prise token must also name exactly the machine given as poste. A null poste never
        // matches, because a coherent Prise always carries nine digits.
        var charge = Verifier(jeton, TypeJeton.Prise, audience, maintenant, cles);
        return charge is null || !string.Equals(charge.Machine, poste, StringComparison.Ordinal)
            ? null
            : charge;
    }

    /// <summary>
    /// Droits tokens carry no machine or jti; a null or unparsable relais gives an empty audience,
    /// and Signer then throws.
    /// </summary>
    public static string SignerDroits(
        int utilisateur,
        int sessions,
        string? relais,
        DateTimeOffset maintenant,
        ECDsa clePrivee,
        string kid,
        int dureeMinutes = 0) =>
        Signer(new ChargeJeton
        {
            Type = Nom(TypeJeton.Droits),
            Utilisateur = utilisateur,
            Audience = Audience(relais),
            Sessions = sessions,
            DureeMinutes = dureeMinutes,
            EmisA = maintenant.ToUnixTimeSeconds(),
            ExpireA = (maintenant + DureeDroits).ToUnixTimeSeconds(),
        }, clePrivee, kid);

    /// <summary>
    /// machine must be nine ASCII digits or Signer throws; the lifetime is 12 hours.
    /// </summary>
    public static string SignerReconduction(
        int utilisateur,
        int sessions,
        string? machine,
        string? relais,
        DateTimeOffset maintenant,
        ECDsa clePrivee,
        string kid,
        int dureeMinutes = 0) =>
        Signer(new ChargeJeton
        {
            Type = Nom(TypeJeton.Reconduction),
            Utilisateur = utilisateur,
            Audience = Audience(relais),
            Sessions = sessions,
            DureeMinutes = dureeMinutes,
            Machine = machine,
            EmisA = maintenant.ToUnixTimeSeconds(),
            ExpireA = (maintenant + DureeReconduction).ToUnixTimeSeconds(),
        }, clePrivee, kid);

    /// <summary>
    /// Without a jti a random one is generated; a supplied jti must pass JtiValide or Signer
    /// throws.
    /// </summary>
    public static string SignerPrise(
        int utilisateur,
        int sessions,
        string? poste,
        string? relais,
        DateTimeOffset maintenant,
        ECDsa clePrivee,
        string kid,
        string? jti = null) =>
        Signer(new ChargeJeton
        {
            Type = Nom(TypeJeton.Prise),
            Utilisateur = utilisateur,
            Audience = Audience(relais),
            Sessions = sessions,
            Machine = poste,
            EmisA = maintenant.ToUnixTimeSeconds(),
            ExpireA = (maintenant + DureePrise).ToUnixTimeSeconds(),
            Jti = jti ?? NouveauJti(),
        }, clePrivee, kid);

    internal static byte[]? VerifierCorps(string jeton, IReadOnlyDictionary<string, string> cles, int longueurMax)
    {
        ArgumentNullException.ThrowIfNull(cles);
        // Length and prefix are checked before any splitting or decoding.
        if (jeton is null || jeton.Length > longueurMax || !AFormeSignee(jeton))
        {
            return null;
        }
        var parties = jeton.Split('.');
        // Exactly four parts are needed (prefix, kid, payload, signature), and the kid must be
        // well formed and present in cles.
        if (parties.Length != 4 || !KidValide(parties[1]) || !cles.TryGetValue(parties[1], out var cle))
        {
            return null;
        }
        byte[] json;
        byte[] signature;
        try
        {
            json = System.Buffers.Text.Base64Url.DecodeFromChars(parties[2]);
            signature = System.Buffers.Text.Base64Url.DecodeFromChars(parties[3]);
        }
        catch (FormatException) { return null; }
        // An empty payload, or a signature whose length is not 64 bytes, fails before any key
        // import.
        if (json.Length == 0 || signature.Length != 64)
        {
            return null;
        }
        // By now every character has been checked as ASCII (prefix, kid charset, base64url), so
        // these bytes reproduce exactly what SignerCorps signed.
        var message = Encoding.ASCII.GetBytes(jeton[..jeton.LastIndexOf('.')]);
        try
        {
            // The key is imported from its base64 text on each call. A malformed key fails with a
            // CryptographicException or FormatException, and either one makes this method return
            // null instead of throwing.
            using var ecdsa = ECDsa.Create();
            ecdsa.ImportSubjectPublicKeyInfo(Convert.FromBase64String(cle), out _);
            return ecdsa.VerifyData(message, signature, HashAlgorithmName.SHA256,
                DSASignatureFormat.IeeeP1363FixedFieldConcatenation) ? json : null;
        }
        catch (Exception ex) when (ex is CryptographicException or FormatException)
        {
            return null;
        }
    }

    internal static bool DatesValides(long emisA, long expireA, DateTimeOffset maintenant)
    {
        // Example: with now = 10000 and a tolerance of 120 s, iat up to 10120 is accepted and exp
        // must exceed 9880.
        var maintenantSec = maintenant.ToUnixTimeSeconds();
        var toleranceSec = (long)ToleranceHorloge.TotalSeconds;
        return emisA <= maintenantSec + toleranceSec && expireA > maintenantSec - toleranceSec;
    }

    /// <summary>
    /// Allows 1 to 16 characters, each a lowercase ASCII letter, a digit or '-'; excluding '.'
    /// keeps the four-part split unambiguous.
    /// </summary>
    internal static bool KidValide(string kid) =>
        kid?.Length is >= 1 and <= 16 && kid.All(static c =>
            c is >= 'a' and <= 'z' or >= '0' and <= '9' or '-');

    /// <summary>
    /// Per-property JsonIgnore attributes still apply, and unknown JSON members are skipped without
    /// error.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new()
    {
        DefaultIgnoreCondition = JsonIgnoreCondition.Never,
        UnmappedMemberHandling = JsonUnmappedMemberHandling.Skip,
    };

    /// <summary>
    /// Unknown names give null, which both Signer and Verifier treat as a rejection.
    /// </summary>
    private static TypeJeton? TypeDe(string nom) => nom switch
    {
        "droits" => TypeJeton.Droits,
        "reconduction" => TypeJeton.Reconduction,
        "relais" => TypeJeton.Relais,
        "prise" => TypeJeton.Prise,
        _ => null,
    };

    private static bool ChargeCoherente(ChargeJeton c, TypeJeton type)
    {
        // Relais has no lifetime here, so duree is null and the payload is refused.
        var duree = type switch
        {
            TypeJeton.Droits => DureeDroits,
            TypeJeton.Reconduction => DureeReconduction,
            TypeJeton.Prise => DureePrise,
            _ => (TimeSpan?)null,
        };
        // The audience must equal its own normalization ("Host:80" fails, "host" passes).
        // Reconduction and Prise need a machine of exactly nine ASCII digits, and Droits must have
        // none. iat must be positive and exp must come after it within the type's limit: a Prise
        // with iat 1000 and exp 1061 fails.
        return duree is not null
            && c.Utilisateur > 0
            && c.Sessions is >= 0 and <= SessionsMax
            && c.DureeMinutes is >= 0 and <= DureeSessionMaxMinutes
            && c.Audience is { Length: > 0 and <= 255 }
            && c.Audience == Audience(c.Audience)
            && ((type is TypeJeton.Reconduction or TypeJeton.Prise)
                ? c.Machine is { Length: 9 } && c.Machine.All(char.IsAsciiDigit)
                : c.Machine is null)
            && (type == TypeJeton.Prise ? JtiValide(c.Jti) : c.Jti is null)
            && c.EmisA > 0
            && c.ExpireA > c.EmisA
            && c.ExpireA - c.EmisA <= (long)duree.Value.TotalSeconds;
    }
}
