/*
 * Turns a listen address into an IPAddress: empty or localhost gives IPv4 loopback, and
 * surrounding brackets are trimmed. Destination removes only one enclosing bracket pair from a
 * host.
 */
using System.Net;

namespace RalneRo.Controller.Client.Tunnels;


internal static class AdresseLocale
{
    public static IPAddress? Resoudre(string adresse)
    {
        if (adresse.Length == 0 || adresse.Equals("localhost", StringComparison.OrdinalIgnoreCase)) return IPAddress.Loopback;
        return IPAddress.TryParse(adresse.Trim('[', ']'), out var ip) ? ip : null;
    }

    public static string Destination(string hote) =>
        hote.StartsWith('[') && hote.EndsWith(']') ? hote[1..^1] : hote;
}
