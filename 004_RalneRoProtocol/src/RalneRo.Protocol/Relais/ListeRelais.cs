using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using RalneRo.Protocol.Comptes;

namespace RalneRo.Protocol.Relais;

/// <summary>Une entrée signée publiée par l'autorité canonique : le relais, et c'est tout.</summary>
/// <remarks>Aucun champ de libellé ou d'affichage.</remarks>
public sealed record EntreeListeRelais
{
    /// <summary>URL absolue du relais. Sa clé canonique (<c>ListeRelais.Cle</c>) est l'identité.</summary>
    [JsonPropertyName("url")]
    public required string Url { get; init; }

    /// <summary>Port UDP optionnel exposé par le relais (1-65535).</summary>
    [JsonPropertyName("udp")]
    public int? Udp { get; init; }

    /// <summary>Région déclarée, badge d'interface uniquement : jamais de routage ni de sécurité.</summary>
    [JsonPropertyName("region")]
    public string Region { get; init; } = "";

    /// <summary>Charge déclarée en pour-cent (0-100), badge d'interface uniquement.</summary>
    [JsonPropertyName("charge")]
    public int Charge { get; init; }

    /// <summary>Ce relais accepte-t-il de nouvelles connexions ?</summary>
    [JsonPropertyName("accepte")]
    public bool Accepte { get; init; }
}

/// <summary>Le corps du jeton : identité du type, fenêtre de validité, relais visibles.</summary>
public sealed record ContenuListeRelais
{
    /// <summary>
    /// Deserialization replaces this default with the token's typ field, and Valide then rejects
    /// any body whose type is not the relay name.
    /// </summary>
    public ContenuListeRelais() => Type = JetonSigne.Nom(TypeJeton.Relais);

    /// <summary>Type du jeton (<see cref="TypeJeton.Relais"/>).</summary>
    [JsonPropertyName("typ")]
    public string Type { get; init; }

    /// <summary>Date d'émission, en secondes Unix (UTC).</summary>
    [JsonPropertyName("iat")]
    public long EmisA { get; init; }

    /// <summary>Date d'expiration, en secondes Unix (UTC) : la règle de vie est
    /// <c>exp - iat ≤ 24 h</c>.</summary>
    [JsonPropertyName("exp")]
    public long ExpireA { get; init; }

    /// <summary>L'attache dynamique de relais est-elle permise ?</summary>
    [JsonPropertyName("attacheDynamique")]
    public bool AttacheDynamique { get; init; }

    /// <summary>Les relais officiels, dans leur ordre initial.</summary>
    [JsonPropertyName("relais")]
    public IReadOnlyList<EntreeListeRelais> Relais { get; init; } = Array.Empty<EntreeListeRelais>();

    /// <summary>L'entrée de cette URL (clé canonique), ou <c>null</c> si elle n'y figure pas.</summary>
    public EntreeListeRelais? Trouver(string url)
    {
        var cle = ListeRelais.Cle(url);
        // An empty key means the URL has no canonical form. Without this guard it would match any
        // entry whose key is also empty.
        return cle.Length == 0 ? null : Relais.FirstOrDefault(r => ListeRelais.Cle(r.Url) == cle);
    }
}

/// <summary>La réponse de <c>GET /api/relais/liste</c> de l'annuaire : un jeton compact signé par
/// l'autorité.</summary>
/// <param name="Liste">Le jeton compact <c>base64url(json).base64url(sig)</c>.</param>
public sealed record ReponseListeRelais([property: JsonPropertyName("liste")] string Liste);

/// <summary>Le cache hors ligne de la liste : dernier jeton reçu. <see cref="RecueUtc"/> est rempli
/// localement à la réception, il n'est authentifié par rien.</summary>
public sealed record CacheListeRelais
{
    /// <summary>
    /// Indentation affects only the disk copy. The token is stored as a string, so its signed bytes
    /// are unchanged.
    /// </summary>
    private static readonly JsonSerializerOptions Options = new() { WriteIndented = true };

    /// <summary>Le jeton compact (tel que livré par le serveur).</summary>
    [JsonPropertyName("liste")]
    public string Liste { get; init; } = "";

    /// <summary>Quand cette copie a été reçue (UTC).</summary>
    [JsonPropertyName("recueUtc")]
    public DateTime RecueUtc { get; init; }

    /// <summary>Ce qui est écrit sur disque.</summary>
    public string Serialiser() => JsonSerializer.Serialize(this, Options);

    /// <summary>La copie du disque, ou <c>null</c> si elle est illisible ou absente.</summary>
    public static CacheListeRelais? Deserialiser(string? json)
    {
        // Null must be filtered here because the deserializer throws ArgumentNullException for it,
        // which the catch below does not handle. Empty or blank text would throw JsonException
        // instead.
        if (string.IsNullOrWhiteSpace(json))
            return null;
        try
        {
            // A literal JSON null yields null, the same result as an unreadable file.
            return JsonSerializer.Deserialize<CacheListeRelais>(json);
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// <summary>Vérifie le jeton d'une copie prise hors ligne ; <c>null</c>
    /// si illisible ou falsifiée.</summary>
    public static ContenuListeRelais? Lire(string? json, DateTimeOffset maintenant) =>
        ListeRelais.Verifier(Deserialiser(json)?.Liste, maintenant);
}

/// <summary>La liste publique de relais : signature, bornes, validation
/// d'URL. Les dates sont en DateTimeOffset (jamais de DateTimeKind.Unspecified).</summary>
public static class ListeRelais
{
    /// <summary>Plafond de vie d'une émission.</summary>
    public static readonly TimeSpan DureeValidite = TimeSpan.FromHours(24);

    /// <summary>Nombre maximal d'entrées dans une même liste.</summary>
    public const int EntreesMax = 64;

    /// <summary>Plafond d'un jeton : une liste courte, jamais davantage.</summary>
    public const int LongueurMax = 32 * 1024;

    /// <summary>Plafond d'une URL de relais.</summary>
    public const int UrlMax = 255;

    /// <summary>Plafond du badge région.</summary>
    public const int RegionMax = 32;

    /// <summary>
    /// Never writes every property into the signed body, defaults included. Skip ignores unknown
    /// fields in a verified body instead of failing the whole list.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new()
    {
        DefaultIgnoreCondition = JsonIgnoreCondition.Never,
        UnmappedMemberHandling = JsonUnmappedMemberHandling.Skip,
    };

    /// <summary>Clé canonique d'une URL de relais : <c>Audience</c> de <c>JetonSigne</c> (voir
    /// son commentaire). dupliquer la normalisation ici ferait diverger l'authentification de la
    /// liste et la vérification des preuves FENLEREN-AUTH.</summary>
    public static string Cle(string? url) => JetonSigne.Audience(url);

    /// <summary>Signe une liste (clé privée offline). Lève <see cref="ArgumentException"/> si le
    /// contenu est invalide.</summary>
    public static string Signer(ContenuListeRelais contenu, ECDsa clePrivee, string kid)
    {
        ArgumentNullException.ThrowIfNull(contenu);
        // Checking here keeps the issuer from signing a list that Valide would refuse on the
        // client. Only the date window still depends on the verification time.
        if (!Valide(contenu))
            throw new ArgumentException("Liste de relais invalide.", nameof(contenu));
        // The same LongueurMax is given to VerifierCorps, so signing and verification share one
        // size cap.
        return JetonSigne.SignerCorps(JsonSerializer.SerializeToUtf8Bytes(contenu, Json), clePrivee, kid, LongueurMax);
    }

    /// <summary>Constructeur pratique : émission et validité calculées depuis
    /// <paramref name="maintenant"/> (exp - iat = 24 h, le plafond toléré).</summary>
    public static string Signer(
        IReadOnlyList<EntreeListeRelais> relais,
        bool attacheDynamique,
        DateTimeOffset maintenant,
        ECDsa clePrivee,
        string kid) =>
        Signer(new ContenuListeRelais
        {
            EmisA = maintenant.ToUnixTimeSeconds(),
            ExpireA = (maintenant + DureeValidite).ToUnixTimeSeconds(),
            AttacheDynamique = attacheDynamique,
            Relais = relais,
        }, clePrivee, kid);

    /// <summary>Vérifie contre les clés officielles embarquées. <c>null</c> si la liste n'est ni
    /// signée par l'autorité, ni datée/valide, ni une liste saine.</summary>
    public static ContenuListeRelais? Verifier(string? liste, DateTimeOffset maintenant) =>
        Verifier(liste, maintenant, JetonSigne.ClesOfficielles);

    /// <summary>Vérifie contre un jeu de clés explicite (tests, et les rotations).</summary>
    public static ContenuListeRelais? Verifier(
        string? liste, DateTimeOffset maintenant, IReadOnlyDictionary<string, string> cles)
    {
        // VerifierCorps checks the signature and size before the body is parsed as JSON.
        var corps = JetonSigne.VerifierCorps(liste, cles, LongueurMax);
        if (corps is null)
            return null;
        ContenuListeRelais? contenu;
        try
        {
            // A body that is the JSON literal null deserializes to null, and the check below
            // rejects it.
            contenu = JsonSerializer.Deserialize<ContenuListeRelais>(corps, Json);
        }
        catch (JsonException)
        {
            return null;
        }
        // Structure is checked first, then the time window against maintenant. Any failure
        // discards the whole list rather than keeping its valid entries.
        return contenu is not null
            && Valide(contenu)
            && JetonSigne.DatesValides(contenu.EmisA, contenu.ExpireA, maintenant)
            ? contenu
            : null;
    }

    /// <summary>URL de relais valable : `https://hote` ou `http://hote`, hote non vide, racine
    /// seule, sans requête, fragment ni identifiants, et clé canonique non vide.</summary>
    public static bool UrlValide([NotNullWhen(true)] string? url)
    {
        // The length bound runs before Uri parsing. Uri.Scheme is lower case, so an upper-case
        // scheme in the text is still accepted.
        if (url is not { Length: > 0 and <= UrlMax }
            || !Uri.TryCreate(url, UriKind.Absolute, out var uri)
            || uri.Scheme is not ("https" or "http"))
            return false;
        return uri.Host.Length > 0
            && uri.AbsolutePath == "/"
            && uri.Query.Length == 0
            && uri.Fragment.Length == 0
            && uri.UserInfo.Length == 0
            && Cle(url).Length > 0;
    }

    /// <summary>Identité du corps : ses entrées sont URL valable, port UDP valable et badge région
    /// sain, charges dans 0–100, clé canonique unique (un relais ne figure qu'une fois). Tout écart :
    /// liste rejetée entièrement.</summary>
    private static bool Valide(ContenuListeRelais c)
    {
        // For example, iat 1000 with exp 87400 (86400 s later) passes, and exp 87401 fails. EmisA
        // must be positive, so a missing iat (0) is rejected.
        if (c.Type != JetonSigne.Nom(TypeJeton.Relais)
            || c.EmisA <= 0
            || c.ExpireA <= c.EmisA
            || c.ExpireA - c.EmisA > (long)DureeValidite.TotalSeconds
            || c.Relais is null
            || c.Relais.Count > EntreesMax)
            return false;
        // Keys are compared after canonicalisation, so two spellings of the same relay count as a
        // duplicate and reject the list.
        var cles = new HashSet<string>(StringComparer.Ordinal);
        foreach (var relais in c.Relais)
        {
            // A null Udp passes, because null never matches the range pattern. Region can be null
            // when the JSON carries an explicit null, since that replaces the "" default.
            if (relais is null
                || !UrlValide(relais.Url)
                || relais.Udp is < 1 or > 65535
                || relais.Region is null
                || relais.Region.Length > RegionMax
                || relais.Region.Any(char.IsControl)
                || relais.Charge is < 0 or > 100
                || !cles.Add(Cle(relais.Url)))
                return false;
        }
        return true;
    }
}
