using System.Text.Json;
using System.Text.Json.Serialization;
using RalneRo.Protocol.Comptes;

namespace RalneRo.Controller.Core.Comptes;

/// <summary>
/// Session de compte persistée localement (décision 062 §21c → post-MVP) : même esprit que
/// SessionServeurMemorisee.
/// </summary>
public sealed record SessionCompteMemorisee
{
    public const string NomFichier = "compte.json";

    /// <summary>
    /// The JSON names are fixed by these attributes, so renaming a property keeps saved files
    /// readable, but editing a name string does not. Missing strings read back as "", and a missing
    /// Id reads back as 0.
    /// </summary>
    [JsonPropertyName("serveur")] public string Serveur { get; init; } = "";
    [JsonPropertyName("id")] public int Id { get; init; }
    [JsonPropertyName("email")] public string Email { get; init; } = "";
    [JsonPropertyName("nom")] public string Nom { get; init; } = "";
    /// <summary>Jeton protégé (DPAPI CurrentUser, décision 062 §E4).</summary>
    [JsonPropertyName("jetonProtege")] public string? JetonProtege { get; init; }
    /// <summary>Licence & droits au dernier échange — affichage et relecture.</summary>
    [JsonPropertyName("licence")] public string? Licence { get; init; }
    [JsonPropertyName("droits")] public DroitsLicence? Droits { get; init; }

    /// <summary>Clé du coffre chiffrée (DPAPI). Null jusqu'à l'ouverture effective du coffre
    /// [064 §60].</summary>
    [JsonPropertyName("cleCoffreProtegee")] public string? CleCoffreProtegee { get; init; }
}
