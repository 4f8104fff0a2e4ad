using System.Globalization;

namespace RalneRo.Protocol.Control;

/// <summary>
/// Chemins d'accostage annoncés par le relais (spécification dns-public-domain-0.9.x.md).
/// Source canonique des chaînes de route que chaque client réplique, connexion
/// WebSocket comprise, pour l'agent de la machine et pour les viewers. La session est un
/// numéro positif dans du texte ASCII : <c>/ws/machines/{id}/agent/38</c>.
/// </summary>
public static class RoutesRelais
{
    public const string ParametreSession = "session";

    /// <summary>Plafond de sanité : au-delà, le numéro est rejeté plutôt qu'accepté silencieusement.</summary>
    public const int SessionMax = 65535;

    public static bool EstSessionValide(int session) => session > 0 && session <= SessionMax;

    /// <summary>
    /// Lecture stricte d'un numéro de route : chiffres ASCII seuls, sans espace ni signe ;
    /// valeurs 0 ou trop grandes rejetées. Réutilisée par le relais et par les clients.
    /// </summary>
    public static bool TryLireSession(string? texte, out int session)
    {
        session = 0;
        // Any text longer than 5 characters already exceeds 65535. Leading zeros are accepted
        // within the limit, so "00038" reads as 38.
        if (string.IsNullOrEmpty(texte) || texte.Length > 5)
        {
            return false;
        }

        foreach (char c in texte)
        {
            // Only '0' to '9' pass, so spaces, signs and non-ASCII digits are rejected before
            // parsing.
            if (!char.IsAsciiDigit(c))
            {
                return false;
            }
        }

        // "0" and "65536" to "99999" parse successfully but fail EstSessionValide.
        return int.TryParse(texte, NumberStyles.None, CultureInfo.InvariantCulture, out session)
            && EstSessionValide(session);
    }

    /// <summary>
    /// Chemin de l'agent, suivi de <c>/SESSION</c> quand un numéro de route est donné.
    /// </summary>
    public static string CheminAgent(string machineId, int? session)
    {
        // Escaping keeps a '/' in the id from adding path segments. For example, ("m1", 38) gives
        // "/ws/machines/m1/agent/38".
        string chemin = "/ws/machines/" + Uri.EscapeDataString(machineId) + "/agent";
        return session is { } numero
            ? chemin + "/" + numero.ToString(CultureInfo.InvariantCulture)
            : chemin;
    }

    /// <summary>Chemin d'accostage d'un viewer, avec ou sans numéro de route.</summary>
    public static string CheminViewer(string machineId, string jeton, int? session)
    {
        // The viewer carries the session as a query parameter, not a path segment. For example,
        // ("m1", "t", 38) gives "/ws/machines/m1/viewer?token=t&session=38". The token is escaped
        // so any '&' or '=' it contains cannot add parameters.
        string chemin = "/ws/machines/" + Uri.EscapeDataString(machineId)
            + "/viewer?token=" + Uri.EscapeDataString(jeton);
        return session is { } numero
            ? chemin + "&" + ParametreSession + "=" + numero.ToString(CultureInfo.InvariantCulture)
            : chemin;
    }
}
