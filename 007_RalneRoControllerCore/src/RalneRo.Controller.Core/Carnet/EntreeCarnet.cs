/*
 * Carnet entry for one machine, written to JSON under short French keys; the password is stored
 * only in protected form, and MotDePasse opens it on demand through CarnetStore.DeProteger.
 */
using System.Text.Json.Serialization;
using RalneRo.Controller.Core.Reglages;

namespace RalneRo.Controller.Core.Carnet;

public sealed record EntreeCarnet(
    [property: JsonPropertyName("machineId")]
    string MachineId,
    [property: JsonPropertyName("nom")]
    string Nom,
    [property: JsonPropertyName("favori")]
    bool Favori,
    [property: JsonPropertyName("derniereUtilisation")]
    DateTime? DerniereUtilisation,
    [property: JsonPropertyName("motDePasse")]
    string? MotDePasseProtege)
{
    /// Le mot de passe ouvert, s'il est conservé et lisible sur cette machine.
    public string? MotDePasse() =>
        MotDePasseProtege is null ? null : CarnetStore.DeProteger(MotDePasseProtege);

    /// <summary>
    /// Id of the linked account; Fusionner treats an entry as linked when this equals the current
    /// account id, and sets it on every entry it keeps.
    /// </summary>
    [JsonPropertyName("compte")]
    public int? CompteSynchronise { get; init; }

    [JsonPropertyName("flux")]
    public ReglagesConnexion? Flux { get; init; }

    /// <summary>
    /// Omitted from the written JSON when null.
    /// </summary>
    [JsonPropertyName("dernierRelais"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? DernierRelais { get; init; }
}
