/*
 * Holds the string type tags for control-channel messages, the two role names and the error code
 * strings, plus the two candidate kinds. Each value is a fixed lowercase hyphenated string that
 * both ends must spell identically.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace RalneRo.Protocol.Control;

public static class ControlTypes
{
    public const string Hello = "hello";
    public const string HelloOk = "hello-ok";
    public const string DesktopChanged = "desktop-changed";
    public const string Monitors = "monitors";
    public const string RdpReduit = "rdp-reduit";
    public const string VideoSettings = "video-settings";
    public const string AgentJoined = "agent-joined";
    public const string AgentLeft = "agent-left";
    public const string ViewerLeft = "viewer-left";
    public const string RequestKeyframe = "request-keyframe";
    public const string Decodeurs = "decodeurs";
    public const string Error = "error";
    public const string Stats = "stats";
    /// <summary>
    /// The three E2E message tags match the three E2EHandshakeMessageType members: Offer, Ack and
    /// Confirm.
    /// </summary>
    public const string E2EOffer = "e2e-offer";
    public const string E2EAck = "e2e-ack";
    public const string E2EConfirm = "e2e-confirm";
    public const string RelaisUdpDemande = "relais-udp-demande";
    public const string RelaisUdp = "relais-udp";
    public const string Candidats = "candidats";
    public const string RouteSession = "route-session";
    /// <summary>
    /// Role strings are separate from the message type tags above.
    /// </summary>
    public const string RoleAgent = "agent";
    public const string RoleController = "controller";
    public const string ErrorNoAgent = "no-agent";
    public const string ErrorUnauthorized = "unauthorized";
    public const string ErrorBadRequest = "bad-request";
    public const string ErrorE2EFailed = "e2e-failed";
    public const string ErrorUdpUnavailable = "udp-unavailable";
}

/// <summary>
/// Only two candidate kinds are defined: local and public.
/// </summary>
public static class CandidatTypes
{
    public const string Local = "local";
    public const string Public = "public";
}
