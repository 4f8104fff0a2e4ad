/*
 * Result of a relay token request: token, warning, forgotten-session flag, plus session-limit flag
 * and message.
 */
using System.Text.Json;

namespace RalneRo.Controller.Core.Comptes;
using RalneRo.Protocol.Comptes;

public sealed record ResultatJetonRelais(
    string? Jeton,
    string? Avertissement,
    bool SessionOubliee)
{
    /// <summary>
    /// Result with no token, no warning and no flags set.
    /// </summary>
    public static readonly ResultatJetonRelais SansCompte = new(null, null, false);

    public string? Prise { get; init; }

    public bool LimiteSessions { get; init; }

    public string MessageLimite { get; init; } = "";
}
