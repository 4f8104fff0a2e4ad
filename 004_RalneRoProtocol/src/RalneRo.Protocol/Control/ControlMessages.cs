using System.Diagnostics.CodeAnalysis;
using RalneRo.Protocol.E2E;

namespace RalneRo.Protocol.Control;

/// <summary>Enregistre la route d'une viewer dans la machine (id rempli par le relais).</summary>
public sealed record RouteSessionMessage : ControlMessage
{
    public override string Type => "route-session";

    /// <summary>Identifiante stable de l'appareil demandeur, posée par le serveur pendant l'accostage.</summary>
    public string ViewerId { get; init; } = "";
    public string Route { get; init; } = "";
}

public sealed record ErrorMessage : ControlMessage
{
    public override string Type => "error";

    public string Code { get; init; } = "";
    public string Message { get; init; } = "";
}

public sealed record StatsMessage : ControlMessage
{
    public override string Type => "stats";

    public int Viewers { get; init; }
    public double? Fps { get; init; }
}

// --- Accostage de bout en bout. Sur les stubs E2E, comme le handshake. ---

/// <summary>
/// L'offre du viewer, portée par la machine de son choix jusqu'à l'agent. Le serveur
/// attache simplement le viewer par son identité et ne bâtit aucune correspondance.
/// </summary>
public sealed record E2EOfferMessage : ControlMessage
{
    public override string Type => "e2e-offer";

    /// <summary>Base64 du <see cref="HandshakeOfferMessage"/> StubE2E.</summary>
    public string Data { get; init; } = "";

    /// <summary>Identifiante stable du viewer, posée par le relais.</summary>
    public string? ViewerId { get; init; }

    /// <summary>
    /// ViewerId stays null here; only Data is filled from the serialized handshake.
    /// </summary>
    public static E2EOfferMessage From(HandshakeOfferMessage message) => new()
    {
        Data = Convert.ToBase64String(message.ToByteArray())
    };

    public bool TryUnpack([NotNullWhen(true)] out HandshakeOfferMessage? message)
        => E2EHandshakeUnpack.TryUnpackCore(Data, E2EHandshakeMessageType.Offer, out message);
}

/// <summary>Acceptation de l'offre, renvoyée par l'agent sur la machine du viewer.</summary>
public sealed record E2EAckMessage : ControlMessage
{
    public override string Type => "e2e-ack";

    /// <summary>Base64 du <see cref="HandshakeAckMessage"/> StubE2E.</summary>
    public string Data { get; init; } = "";

    /// <summary>Identifiante stable du viewer, posée par le relais.</summary>
    public string? ViewerId { get; init; }

    public static E2EAckMessage From(HandshakeAckMessage message) => new()
    {
        Data = Convert.ToBase64String(message.ToByteArray())
    };

    public bool TryUnpack([NotNullWhen(true)] out HandshakeAckMessage? message)
        => E2EHandshakeUnpack.TryUnpackCore(Data, E2EHandshakeMessageType.Ack, out message);
}

/// <summary>Confirmation à sens unique du viewer vers l'agent, sans réponse.</summary>
public sealed record E2EConfirmMessage : ControlMessage
{
    public override string Type => "e2e-confirm";

    /// <summary>Base64 du <see cref="HandshakeConfirmMessage"/> StubE2E.</summary>
    public string Data { get; init; } = "";

    /// <summary>Identifiante stable du viewer, posée par le relais.</summary>
    public string? ViewerId { get; init; }

    public static E2EConfirmMessage From(HandshakeConfirmMessage message) => new()
    {
        Data = Convert.ToBase64String(message.ToByteArray())
    };

    public bool TryUnpack([NotNullWhen(true)] out HandshakeConfirmMessage? message)
        => E2EHandshakeUnpack.TryUnpackCore(Data, E2EHandshakeMessageType.Confirm, out message);
}

/// <summary>
/// Shared by the three E2E wrappers. A null or malformed Base64 payload returns false instead of
/// throwing.
/// </summary>
internal static class E2EHandshakeUnpack
{
    internal static bool TryUnpackCore<T>(
        string? data,
        E2EHandshakeMessageType type,
        [NotNullWhen(true)] out T? message)
        where T : E2EHandshakeMessage
    {
        // This is set before any early return, so every false result leaves the out value null, as
        // NotNullWhen(true) promises.
        message = null;
        if (data is null)
        {
            return false;
        }

        byte[] content;
        try
        {
            content = Convert.FromBase64String(data);
        }
        catch (FormatException)
        {
            return false;
        }

        // TryRead is asked for the expected handshake type. The pattern on T then rejects a parsed
        // message of another subtype. The assignment inside the expression runs only once both
        // checks pass.
        return E2EHandshakeMessage.TryRead(type, content, out E2EHandshakeMessage? parsed)
            && parsed is T typed
            && (message = typed) is not null;
    }
}
