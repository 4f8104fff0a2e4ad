using System.Text.Json.Serialization;

namespace RalneRo.Controller.Core.Reglages;

/// <summary>
/// État persistant du contrôleur, sérialisé dans controller.json.
/// </summary>
public sealed record ControllerState
{
    public const string NomFichier = "controller.json";

    /// <summary>
    /// System.Text.Json runs this constructor before applying the properties present in the file,
    /// so any key missing from controller.json keeps these defaults. The user defaults to the
    /// current OS account name.
    /// </summary>
    public ControllerState()
    {
        Utilisateur = Environment.UserName;
        Serveurs    = [];
        // Clair matches the fallback of ThemeApparence.Normaliser, so a fresh state and an
        // unreadable theme give the same result.
        Theme       = ThemeApparence.Clair;
        CodecVideo  = "auto";
    }

    /// <summary>URL entered by the operator.</summary>
    [JsonPropertyName("serveurUrl")]
    public string? ServeurUrl { get; init; }

    /// <summary>Last used identity; never a secret.</summary>
    [JsonPropertyName("utilisateur")]
    public string Utilisateur { get; init; }

    /// <summary>Named servers with their addresses.</summary>
    [JsonPropertyName("serveurs")]
    public IReadOnlyList<ProfilServeur> Serveurs { get; init; }

    /// <summary>Appearance theme, one of the ThemeApparence values.</summary>
    [JsonPropertyName("theme")]
    public string Theme { get; init; }

    /// <summary>Legacy video bitrate setting.</summary>
    [JsonPropertyName("debitVideo")]
    public int DebitVideo { get; init; }

    /// <summary>Force the relay transport without trying a direct connection.</summary>
    [JsonPropertyName("toujoursRelais")]
    public bool ToujoursRelais { get; init; }

    /// <summary>Requested video codec; "auto" lets the server choose.</summary>
    public string CodecVideo { get; init; }

    /// <summary>Open the Salon directly when the application starts.</summary>
    [JsonPropertyName("demarrerEnSalon")]
    public bool DemarrerEnSalon { get; init; }
}
