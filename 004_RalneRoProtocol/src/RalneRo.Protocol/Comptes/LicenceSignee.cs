/*
 * Issues and checks a seven-day licence carried in the same signed envelope as JetonSigne tokens,
 * reusing its SignerCorps, VerifierCorps, key table and DatesValides. Signer builds a
 * ChargeLicence with typ "licence" and a lifetime of exactly Duree. Verifier checks the signature
 * first, then the typ, user, rights and lifetime, and finally the clock window.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace RalneRo.Protocol.Comptes;

/// <summary>
/// Utilisateur is not required, reads as 0 when absent, and 0 is accepted.
/// </summary>
public sealed record ChargeLicence
{
    [JsonPropertyName("typ")]
    public required string Type { get; init; }
    [JsonPropertyName("sub")]
    public int Utilisateur { get; init; }
    [JsonPropertyName("droits")]
    public required DroitsLicence Droits { get; init; }
    [JsonPropertyName("iat")]
    public long EmisA { get; init; }
    [JsonPropertyName("exp")]
    public long ExpireA { get; init; }
}

/// <summary>
/// Licence locale signée, valable au plus sept jours. Elle n'est pas associée
/// à une machine.
/// </summary>
public static class LicenceSignee
{
    public static readonly TimeSpan Duree = TimeSpan.FromDays(7);
    public const string Type = "licence";
    public const int LongueurMax = 4096;

    private static readonly JsonSerializerOptions Json = new()
    {
        UnmappedMemberHandling = JsonUnmappedMemberHandling.Skip,
    };

    public static string Signer(
        DroitsLicence droits,
        int utilisateur,
        System.DateTimeOffset maintenant,
        ECDsa clePrivee,
        string kid)
    {
        ArgumentNullException.ThrowIfNull(droits);
        // Negative user ids are clamped to 0, so the user check in Verifier always holds for
        // licences made here.
        var charge = new ChargeLicence
        {
            Type = Type,
            Utilisateur = System.Math.Max(0, utilisateur),
            Droits = droits,
            EmisA = maintenant.ToUnixTimeSeconds(),
            ExpireA = (maintenant + Duree).ToUnixTimeSeconds(),
        };
        // SignerCorps validates the kid and throws if the finished licence exceeds 4096
        // characters.
        return JetonSigne.SignerCorps(
            JsonSerializer.SerializeToUtf8Bytes(charge, Json), clePrivee, kid, LongueurMax);
    }

    public static ChargeLicence? Verifier(string licence, System.DateTimeOffset maintenant) =>
        Verifier(licence, maintenant, JetonSigne.ClesOfficielles);

    public static ChargeLicence? Verifier(
        string licence,
        System.DateTimeOffset maintenant,
        IReadOnlyDictionary<string, string> cles)
    {
        if (JetonSigne.VerifierCorps(licence, cles, LongueurMax) is not { } json)
        {
            return null;
        }
        ChargeLicence? charge;
        try { charge = JsonSerializer.Deserialize<ChargeLicence>(json, Json); }
        catch (JsonException) { return null; }

        // The typ check keeps a JetonSigne token signed with the same keys from passing as a
        // licence; the lifetime bound is 604800 seconds.
        return charge is { Type: Type, Utilisateur: >= 0, Droits: not null } &&
               charge.ExpireA > charge.EmisA &&
               charge.ExpireA - charge.EmisA <= (long)Duree.TotalSeconds &&
               JetonSigne.DatesValides(charge.EmisA, charge.ExpireA, maintenant)
            ? charge
            : null;
    }
}
