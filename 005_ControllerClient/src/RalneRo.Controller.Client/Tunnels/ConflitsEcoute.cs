/*
 * Looks for an active listener that would clash with a planned bind and returns its endpoint text,
 * or null. The first overload reads the system TCP or UDP listener table, and the second compares
 * endpoints: same port, and the same address after unmapping IPv4-mapped IPv6, or a wildcard on
 * either side.
 */
using System.Net;
using System.Net.NetworkInformation;
using RalneRo.Protocol;

namespace RalneRo.Controller.Client.Tunnels;

internal static class ConflitsEcoute
{
    public static string? Occupant(ProtocoleTunnel protocole, IPAddress voulue, ushort port)
    {
        // Port 0 lets the system choose a free port, so nothing can clash.
        if (port == 0) return null;
        IPEndPoint[] existantes;
        try
        {
            var proprietes = IPGlobalProperties.GetIPGlobalProperties();
            existantes = protocole == ProtocoleTunnel.Tcp ? proprietes.GetActiveTcpListeners() : proprietes.GetActiveUdpListeners();
        }
        catch (Exception ex) when (ex is NetworkInformationException or PlatformNotSupportedException)
        {
            return null;     // on ne sait pas lire la table : on laisse le socket trancher
        }
        return Occupant(voulue, port, existantes)?.ToString();
    }

    public static IPEndPoint? Occupant(IPAddress voulue, ushort port, IEnumerable<IPEndPoint> existantes)
    {
        var cible = voulue.IsIPv4MappedToIPv6 ? voulue.MapToIPv4() : voulue;
        foreach (var ecoute in existantes)
        {
            if (ecoute.Port != port) continue;
            var occupee = ecoute.Address.IsIPv4MappedToIPv6 ? ecoute.Address.MapToIPv4() : ecoute.Address;

            // Une liaison à l'interface quelconque couvre toutes les autres
            if (occupee.Equals(cible) || EstJoker(occupee) || EstJoker(cible))
                return ecoute;
        }
        return null;
    }

    private static bool EstJoker(IPAddress a) => a.Equals(IPAddress.Any) || a.Equals(IPAddress.IPv6Any);
}
