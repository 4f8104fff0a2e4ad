/*
 * Defines the JSON control messages for the handshake and the UDP relay exchange, and each record
 * fixes its wire type string by overriding Type. Agent and controller hellos share the type
 * "hello" and differ by their Role defaults. The "hello-ok" reply carries the desktop, the
 * monitors, an optional quality and fps, and a UDP port only when one is set. "relais-udp-demande"
 * names a viewer, and "relais-udp" carries that viewer's base64 token, port and expiry, which
 * TryLireJeton checks.
 */
using System.Diagnostics.CodeAnalysis;
using System.Text.Json.Serialization;
using RalneRo.Protocol.Control;

namespace RalneRo.Protocol.Control;

public sealed record HelloAgentMessage : ControlMessage
{
    public override string Type => "hello";
    public string Role { get; init; } = "agent";
    public string MachineId { get; init; } = "";
    public string MachineKey { get; init; } = "";
    public string Name { get; init; } = "";
    public string Version { get; init; } = "";
    public string Os { get; init; } = "";
    public IReadOnlyList<string> Capabilities { get; init; } = Array.Empty<string>();

    public IReadOnlyList<string> Codecs { get; init; } = Array.Empty<string>();

    public IReadOnlyList<MonitorInfo> Monitors { get; init; } = Array.Empty<MonitorInfo>();

    public bool BinaryRouting { get; init; }
}

public sealed record HelloControllerMessage : ControlMessage
{
    public override string Type => "hello";
    public string Role { get; init; } = "controller";
    public string Controller { get; init; } = "desktop";
    public string User { get; init; }
}

public sealed record HelloOkMessage : ControlMessage
{
    public override string Type => "hello-ok";
    public string MachineId { get; init; }
    public string Name { get; init; }
    public string ViewerId { get; init; }
    public bool Online { get; init; }
    public DesktopKind DesktopId { get; init; }
    public IReadOnlyList<MonitorInfo> Monitors { get; init; } = Array.Empty<MonitorInfo>();
    public int? Quality { get; init; }
    public int? Fps { get; init; }
    /// <summary>
    /// When Udp is null the property is left out of the written JSON entirely rather than written
    /// as null.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public ServeurUdpInfo? Udp { get; init; }
}

public sealed record ServeurUdpInfo
{
    public int Port { get; init; }
}

public sealed record RelaisUdpDemandeMessage : ControlMessage
{
    public override string Type => "relais-udp-demande";
    public string ViewerId { get; init; }
}

public sealed record RelaisUdpMessage : ControlMessage
{
    public override string Type => "relais-udp";
    public string ViewerId { get; init; } = "";
    public string Jeton { get; init; } = "";
    public int Port { get; init; }
    public int ExpireDans { get; init; }

    /// <summary>
    /// Decode le jeton base64 (32 octets) renvoye par le relais.
    /// Null si absent ou malforme.
    /// </summary>
    public bool TryLireJeton([NotNullWhen(true)] out byte[]? jeton)
    {
        jeton = null;
        if (string.IsNullOrEmpty(Jeton)) return false;
        // The buffer takes up to 35 decoded bytes, and longer input makes TryFromBase64String
        // fail. The length check then rejects results of 33 to 35 bytes and anything shorter than
        // 32, so only exactly 32 bytes pass, for example a 44-character string ending in one '='.
        var brut = new byte[35];
        if (!Convert.TryFromBase64String(Jeton, brut, out var ecrit)
            || ecrit != 32)
            return false;
        // The range slice copies the decoded bytes into a new array of exactly that length.
        jeton = brut[..ecrit];
        return true;
    }
}

public sealed record DesktopChangedMessage : ControlMessage
{
    public override string Type => "desktop-changed";
    public DesktopKind DesktopId { get; init; }
}
