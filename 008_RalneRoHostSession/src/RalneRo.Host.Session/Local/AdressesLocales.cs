using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;

namespace RalneRo.Host.Session.Local;

/// <summary>
/// Adresses IPv4 de ce poste sur le réseau local : celles qu'un autre RalneRo tape à la
/// place de l'identifiant pour joindre le <see cref="ServeurLocal"/>.
/// </summary>
public static class AdressesLocales
{
    /// <summary>
    /// Les adresses des interfaces actives, hors bouclage et hors adresses auto-attribuées
    /// (169.254.x.x) ; aucune si les interfaces sont illisibles.
    /// </summary>
    public static IReadOnlyList<IPAddress> Lire()
    {
        try
        {
            return NetworkInterface.GetAllNetworkInterfaces()
                .Where(i => i.OperationalStatus == OperationalStatus.Up
                            && i.NetworkInterfaceType != NetworkInterfaceType.Loopback)
                .SelectMany(i => i.GetIPProperties().UnicastAddresses)
                .Select(u => u.Address)
                .Where(a => a.AddressFamily == AddressFamily.InterNetwork
                            && !IPAddress.IsLoopback(a)
                            && !(a.GetAddressBytes() is [169, 254, ..]))
                .Distinct()
                .ToList();
        }
        catch (NetworkInformationException)
        {
            return [];
        }
    }
}
