using System.Diagnostics.CodeAnalysis;
using System.Text.Json;

namespace RalneRo.Protocol.Control;

/// <summary>
/// Texte JSON des messages de contrôle (noms camelCase). L'écriture suit le type réel
/// du message et porte son <c>"type"</c> ; la lecture aiguille sur <c>"type"</c>, et sur
/// <c>"role"</c> pour les deux <c>hello</c> (agent ou contrôleur).
/// </summary>
public static class ControlJson
{
    private static readonly JsonSerializerOptions Options = new(JsonSerializerDefaults.Web);

    /// <summary>Sérialise le message selon son type réel, <c>"type"</c> compris.</summary>
    public static string Serialize(ControlMessage message)
    {
        ArgumentNullException.ThrowIfNull(message);
        return JsonSerializer.Serialize(message, message.GetType(), Options);
    }

    /// <summary>
    /// Relit un message de contrôle. Faux pour un JSON invalide, un <c>"type"</c> absent ou
    /// inconnu, ou un <c>hello</c> sans rôle connu.
    /// </summary>
    public static bool TryParse(string json, [NotNullWhen(true)] out ControlMessage? message)
    {
        message = null;
        try
        {
            using var document = JsonDocument.Parse(json);
            var racine = document.RootElement;
            if (racine.ValueKind != JsonValueKind.Object
                || !racine.TryGetProperty("type", out var type)
                || type.ValueKind != JsonValueKind.String)
                return false;

            var cible = type.GetString() switch
            {
                ControlTypes.Hello => Role(racine) switch
                {
                    ControlTypes.RoleAgent => typeof(HelloAgentMessage),
                    ControlTypes.RoleController => typeof(HelloControllerMessage),
                    _ => null,
                },
                ControlTypes.HelloOk => typeof(HelloOkMessage),
                ControlTypes.DesktopChanged => typeof(DesktopChangedMessage),
                ControlTypes.Monitors => typeof(MonitorsEventMessage),
                ControlTypes.RdpReduit => typeof(RdpReduitMessage),
                ControlTypes.VideoSettings => typeof(VideoSettingsAckMessage),
                ControlTypes.AgentJoined => typeof(AgentJoinedMessage),
                ControlTypes.AgentLeft => typeof(AgentLeftMessage),
                ControlTypes.ViewerLeft => typeof(ViewerLeftMessage),
                ControlTypes.RequestKeyframe => typeof(RequestKeyframeMessage),
                ControlTypes.Decodeurs => typeof(DecodeursMessage),
                ControlTypes.Error => typeof(ErrorMessage),
                ControlTypes.Stats => typeof(StatsMessage),
                ControlTypes.E2EOffer => typeof(E2EOfferMessage),
                ControlTypes.E2EAck => typeof(E2EAckMessage),
                ControlTypes.E2EConfirm => typeof(E2EConfirmMessage),
                ControlTypes.RelaisUdpDemande => typeof(RelaisUdpDemandeMessage),
                ControlTypes.RelaisUdp => typeof(RelaisUdpMessage),
                ControlTypes.Candidats => typeof(CandidatsMessage),
                ControlTypes.RouteSession => typeof(RouteSessionMessage),
                _ => null,
            };
            if (cible is null) return false;
            message = (ControlMessage?)racine.Deserialize(cible, Options);
            return message is not null;
        }
        catch (JsonException)
        {
            return false;
        }
    }

    private static string? Role(JsonElement racine) =>
        racine.TryGetProperty("role", out var role) && role.ValueKind == JsonValueKind.String ? role.GetString() : null;
}
