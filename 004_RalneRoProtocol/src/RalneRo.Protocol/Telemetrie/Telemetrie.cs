using System.Text.Json.Serialization;

namespace RalneRo.Protocol.Telemetrie;

/// <summary>
/// Instantané de santé et d'état d'un agent, joint à la poussée périodique
/// de télémétrie. Constitue le contrat commun des deux extrémités.
/// </summary>
public sealed record InstantaneTelemetrie
{
    /// <summary>
    /// System.Text.Json adds the trailing "Z" only when the DateTime Kind is Utc.
    /// </summary>
    [JsonPropertyName("horodatageUtc")]
    public DateTime HorodatageUtc { get; init; }

    [JsonPropertyName("version")]
    public string? Version { get; init; }

    [JsonPropertyName("nomMachine")]
    public string? NomMachine { get; init; }

    [JsonPropertyName("systeme")]
    public string? Systeme { get; init; }

    [JsonPropertyName("versionSysteme")]
    public string? VersionSysteme { get; init; }

    [JsonPropertyName("architecture")]
    public string? Architecture { get; init; }

    [JsonPropertyName("fabricant")]
    public string? Fabricant { get; init; }

    [JsonPropertyName("modele")]
    public string? Modele { get; init; }

    [JsonPropertyName("processeur")]
    public string? Processeur { get; init; }

    /// <summary>
    /// Not nullable, so a payload without this key reads back as 0.
    /// </summary>
    [JsonPropertyName("coeursLogiques")]
    public int CoeursLogiques { get; init; }

    /// <summary>
    /// A null value goes out as JSON null, so a missing measurement stays distinct from a real
    /// zero.
    /// </summary>
    [JsonPropertyName("cpuPct")]
    public double? CpuPct { get; init; }

    [JsonPropertyName("memoireTotaleOctets")]
    public long? MemoireTotaleOctets { get; init; }

    [JsonPropertyName("memoireDisponibleOctets")]
    public long? MemoireDisponibleOctets { get; init; }

    [JsonPropertyName("uptimeSecondes")]
    public long UptimeSecondes { get; init; }

    [JsonPropertyName("sessionOuverte")]
    public bool? SessionOuverte { get; init; }

    [JsonPropertyName("controleurs")]
    public int Controleurs { get; init; }

    [JsonPropertyName("relaisConnecte")]
    public bool RelaisConnecte { get; init; }

    /// <summary>
    /// Starts as an empty list, so a payload without this key reads back as empty rather than null.
    /// </summary>
    [JsonPropertyName("disques")]
    public IReadOnlyList<DisqueTelemetrie> Disques { get; init; } = [];

    /// <summary>
    /// Defaults to empty for the same reason as Disques.
    /// </summary>
    [JsonPropertyName("reseaux")]
    public IReadOnlyList<ReseauTelemetrie> Reseaux { get; init; } = [];

    /// <summary>
    /// Journal is the only member left out of the JSON when null; the other nullable members are
    /// still written as an explicit null.
    /// </summary>
    [JsonPropertyName("journal")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? Journal { get; init; }
}

/// <summary>Un disque de la machine, en valeurs absolues (jamais en pourcentage).</summary>
public sealed record DisqueTelemetrie(
    [property: JsonPropertyName("nom")] string Nom,
    [property: JsonPropertyName("etiquette")] string Etiquette,
    [property: JsonPropertyName("totalOctets")] long TotalOctets,
    [property: JsonPropertyName("libreOctets")] long LibreOctets);

/// <summary>Une interface réseau de la machine. <paramref name="VitesseMbits"/> est absent tant qu'elle n'est pas connectée.</summary>
public sealed record ReseauTelemetrie(
    [property: JsonPropertyName("nom")] string Nom,
    [property: JsonPropertyName("type")] string Type,
    [property: JsonPropertyName("adresseMac")] string AdresseMac,
    [property: JsonPropertyName("adressesIp")] IReadOnlyList<string> AdressesIp,
    [property: JsonPropertyName("vitesseMbits")] long? VitesseMbits = null);

/// <summary>Corps de réponse d'une poussée de télémétrie : indique le rythme, en secondes, attendu du prochain envoi.</summary>
public sealed record EnvoiTelemetrieReponse(
    [property: JsonPropertyName("intervalleSecondes")] int IntervalleSecondes);
