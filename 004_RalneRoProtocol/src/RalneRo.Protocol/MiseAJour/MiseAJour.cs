using System.Globalization;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace RalneRo.Protocol.MiseAJour;

/// <summary>Un fichier téléchargeable d'une mise à jour.</summary>
public sealed record FichierMiseAJour
{
    /// <summary>
    /// Must match RalneRo-&lt;version&gt;-&lt;architecture&gt;.msi for the manifest's own version,
    /// or the whole manifest is rejected.
    /// </summary>
    [JsonPropertyName("nom")]
    public required string Nom { get; init; }

    /// <summary>Architecture du paquet, telle qu'annoncée par le nom de fichier : <c>x64</c> ou <c>arm64</c>.</summary>
    [JsonPropertyName("architecture")]
    public required string Architecture { get; init; }

    /// <summary>Empreinte SHA-256 du fichier, en hexadécimal (64 caractères, minuscules).</summary>
    [JsonPropertyName("sha256")]
    public required string Sha256 { get; init; }

    /// <summary>Taille du fichier en octets.</summary>
    [JsonPropertyName("taille")]
    public required long Taille { get; init; }
}

/// <summary>Description signée d'une version publiée, telle qu'attendue sur le serveur.</summary>
public sealed record ManifesteMiseAJour
{
    /// <summary>Identifiant de produit obligatoire. Empêche de faire accepter un installateur étranger par ce chemin.</summary>
    public const string ProduitAttendu = "RalneRo";

    /// <summary>
    /// Defaults to empty when absent, which then fails the product check.
    /// </summary>
    [JsonPropertyName("produit")]
    public string Produit { get; init; } = "";

    [JsonPropertyName("version")]
    public required string Version { get; init; }

    [JsonPropertyName("commit")]
    public string? Commit { get; init; }

    /// <summary>
    /// An absent list stays empty and is rejected, since one to eight files are required.
    /// </summary>
    [JsonPropertyName("fichiers")]
    public IReadOnlyList<FichierMiseAJour> Fichiers { get; init; } = [];

    /// <summary>Le fichier correspondant à une architecture donnée, ou <c>null</c> si la version ne le propose pas.</summary>
    public FichierMiseAJour? FichierPour(string architecture) =>
        Fichiers.FirstOrDefault(f => string.Equals(f.Architecture, architecture, StringComparison.Ordinal));
}

/// <summary>Enveloppe transportant un manifeste, ses octets signés exacts et leur signature (RFC 009).</summary>
public sealed record EnveloppeMiseAJour
{
    /// <summary>Octets UTF-8 du manifeste, encodés en Base64.</summary>
    [JsonPropertyName("manifeste")]
    public string Manifeste { get; init; } = "";

    /// <summary>Signature ECDSA P-256 encodée en Base64.</summary>
    [JsonPropertyName("signature")]
    public string Signature { get; init; } = "";
}

/// <summary>Contrat de l'état publié par le démon local et interrogé par l'interface (RFC 009).</summary>
public sealed record EtatMiseAJour
{
    /// <summary>
    /// <c>inactive</c> : installation à jour ; <c>disponible</c> : une version plus
    /// récente est vérifiée et téléchargée, prête à installer ; <c>erreur</c> : la
    /// dernière vérification a échoué ; <c>ignoree</c> : elle a été refusée localement.
    /// </summary>
    [JsonPropertyName("etat")]
    public string Etat { get; init; } = "inactive";

    [JsonPropertyName("versionCourante")]
    public string VersionCourante { get; init; } = "";

    /// <summary>Version vérifiée et téléchargée, si <see cref="Etat"/> les désigne.</summary>
    [JsonPropertyName("versionDisponible")]
    public string? VersionDisponible { get; init; }

    /// <summary>Phrase claire à destination de l'opérateur, jamais un message technique brut.</summary>
    [JsonPropertyName("message")]
    public string? Message { get; init; }

    [JsonPropertyName("verifieLe")]
    public DateTime? VerifieLe { get; init; }
}

/// <summary>Routes et invariants publics du service de mise à jour (RFC 009).</summary>
public static partial class RoutesMiseAJour
{
    public const string Derniere = "/api/maj/derniere";
    public const string PrefixeFichiers = "/api/maj/fichiers";

    /// <summary>Taille maximale acceptée pour un paquet, en octets.</summary>
    public const long TailleMaxFichier = 1024L * 1024 * 1024;

    /// <summary>
    /// Inserts version and name as given, without escaping, e.g.
    /// /api/maj/fichiers/1.4.12/RalneRo-1.4.12-x64.msi.
    /// </summary>
    public static string Fichier(string version, string nom) => $"{PrefixeFichiers}/{version}/{nom}";

    /// <summary>
    /// The pattern matches at most 21 characters (5+1+5+1+9), so the 32 limit only cuts long input
    /// before matching.
    /// </summary>
    public static bool VersionValide(string? version) =>
        version is not null && version.Length <= 32 && VersionRegex().IsMatch(version);

    /// <summary>
    /// Vrai seulement pour un nom qui encode bien la version qu'il sert, indépendamment
    /// de l'URL et de tout manifeste. Le serveur refuse sinon : sans cela, tout fichier
    /// « officiel » d'une mise à jour de même architecture ferait aussi bien l'affaire.
    /// </summary>
    public static bool NomFichierValide(string? version, string? nom)
    {
        if (!VersionValide(version) || nom is null || nom.Length > 64)
        {
            return false;
        }

        // The version inside the name is compared ordinally with the route version, so
        // RalneRo-1.4.12-x64.msi passes for 1.4.12 but not for 1.4.13 or 01.4.12.
        var correspondance = NomRegex().Match(nom);
        return correspondance.Success
            && correspondance.Groups["version"].Value == version;
    }

    /// <summary>
    /// Digit limits of 5, 5 and 9 keep every segment below int.MaxValue, so int.Parse in Lire
    /// cannot overflow.
    /// </summary>
    [System.Text.RegularExpressions.GeneratedRegex(@"^\d{1,5}\.\d{1,5}\.\d{1,9}$")]
    private static partial System.Text.RegularExpressions.Regex VersionRegex();

    [System.Text.RegularExpressions.GeneratedRegex(@"^RalneRo-(?<version>\d{1,5}\.\d{1,5}\.\d{1,9})-(x64|arm64)\.msi$")]
    private static partial System.Text.RegularExpressions.Regex NomRegex();
}

/// <summary>Comparaison de versions en ordre sémantique.</summary>
public static class VersionsMiseAJour
{
    /// <summary>La version décodée, ou <c>null</c> si la chaîne ne respecte pas <see cref="RoutesMiseAJour.VersionValide"/>.</summary>
    public static Version? Lire(string? texte)
    {
        if (!RoutesMiseAJour.VersionValide(texte))
        {
            return null;
        }

        // VersionValide already guarantees exactly three digit-only segments, so indexing and
        // parsing cannot fail.
        var segments = texte!.Split('.');
        // Leading zeros collapse: 1.02.3 and 1.2.3 read as the same Version.
        return new Version(
            int.Parse(segments[0], CultureInfo.InvariantCulture),
            int.Parse(segments[1], CultureInfo.InvariantCulture),
            int.Parse(segments[2], CultureInfo.InvariantCulture));
    }

    /// <summary>
    /// Numeric comparison, so 1.10.0 is newer than 1.9.0; false when either string is invalid or
    /// both are equal.
    /// </summary>
    public static bool EstPlusRecente(string? candidate, string courante) =>
        Lire(candidate) is { } c && Lire(courante) is { } k && c > k;
}

/// <summary>
/// Vérification d'un manifeste contre la clé publique figée dans le produit (RFC 009).
/// La clé vit dans l'application : un serveur compromis ne doit pas pouvoir la faire
/// changer en répondant, au même endroit, un nouveau manifeste et une nouvelle clé.
/// </summary>
public static class VerificationMiseAJour
{
    /// <summary>
    /// Clé publique ECDSA P-256 publiée, en SPKI encodé en Base64. La clé privée
    /// correspondante ne quitte jamais la machine de distribution.
    /// </summary>
    public const string ClePubliqueOfficielle =
        "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAELKqgiuCwHuAmXT/kgG1n0sjT2h1+xEbMANbF42R7+enPzlLDBXVb0+71ymIVdCDUcjgddCOG2todWuFbmXynog==";

    /// <summary>Plafond défensif sur la taille du manifeste annoncé par une réponse.</summary>
    private const int TailleMaxManifeste = 64 * 1024;

    static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    /// <summary>
    /// Le manifeste contenu dans l'enveloppe s'il est authentique et cohérent, sinon <c>null</c>.
    /// <para>
    /// Vrai seulement si la signature ECDSA sur les <strong>octets bruts</strong> du
    /// manifeste vérifie contre la clé figée <see cref="ClePubliqueOfficielle"/>, que le
    /// JSON se désérialise, et qu'il s'agit du produit <see cref="ManifesteMiseAJour.ProduitAttendu"/>
    /// avec au moins un fichier, chacun nommé conformément à sa version, de SHA-256 bien formé et de taille raisonnable.
    /// </para>
    /// </summary>
    public static ManifesteMiseAJour? Verifier(EnveloppeMiseAJour enveloppe) =>
        Verifier(enveloppe, Convert.FromBase64String(ClePubliqueOfficielle));

    /// <summary>
    /// Variante de vérification face à une clé quelconque — utile pour tester le
    /// mécanisme sans publier la clé de production, ou pour une distribution dédiée.
    /// </summary>
    public static ManifesteMiseAJour? Verifier(EnveloppeMiseAJour enveloppe, byte[] clePubliqueSpki)
    {
        ArgumentNullException.ThrowIfNull(enveloppe);

        byte[] manifeste;
        byte[] signature;
        try
        {
            // A null field becomes an empty array, which the length check below rejects.
            manifeste = Convert.FromBase64String(enveloppe.Manifeste ?? "");
            signature = Convert.FromBase64String(enveloppe.Signature ?? "");
        }
        catch (FormatException)
        {
            return null;
        }

        // Size limits are enforced before any key import, signature check or JSON parsing.
        if (manifeste.Length is 0 or > TailleMaxManifeste
            || signature.Length is 0 or > 256)
        {
            return null;
        }

        // A malformed SPKI key throws CryptographicException and ends in null, like a bad
        // signature.
        using var cle = ECDsa.Create();
        try
        {
            cle.ImportSubjectPublicKeyInfo(clePubliqueSpki, out _);
            // The signature covers the decoded manifest bytes and must be DER-encoded, not raw r
            // and s.
            if (!cle.VerifyData(
                    manifeste,
                    signature,
                    HashAlgorithmName.SHA256,
                    DSASignatureFormat.Rfc3279DerSequence))
            {
                return null;
            }
        }
        catch (CryptographicException)
        {
            return null;
        }

        ManifesteMiseAJour? resultat;
        try
        {
            // Parses the very bytes just verified; a missing required property or malformed JSON
            // throws JsonException and yields null.
            resultat = JsonSerializer.Deserialize<ManifesteMiseAJour>(manifeste, Json);
        }
        catch (JsonException)
        {
            return null;
        }

        // Besides a literal null, rejects unless the product is RalneRo, the version is valid, and
        // there are 1 to 8 files. Each file needs a name ending in its own architecture, a
        // lowercase 64-character hexadecimal SHA-256, and a size between 1 byte and 1 GiB. No
        // architecture may appear twice.
        return resultat is not null && EstCoherent(resultat) ? resultat : null;
    }

    /// <summary>
    /// Chaque fichier doit se présenter par son nom réel.
    /// </summary>
    private static bool EstCoherent(ManifesteMiseAJour m) =>
        m.Produit == ManifesteMiseAJour.ProduitAttendu
            && RoutesMiseAJour.VersionValide(m.Version)
            && m.Fichiers is { Count: > 0 and <= 8 }
            && m.Fichiers.All(f =>
                RoutesMiseAJour.NomFichierValide(m.Version, f.Nom)
                && f.Nom.EndsWith("-" + f.Architecture + ".msi", StringComparison.Ordinal)
                && f.Sha256 is { Length: 64 } empreinte
                && empreinte.All(static c => char.IsAsciiDigit(c) || c is >= 'a' and <= 'f')
                && f.Taille is > 0 and <= RoutesMiseAJour.TailleMaxFichier)
            && m.Fichiers.Select(static f => f.Architecture).Distinct().Count() == m.Fichiers.Count;
}
