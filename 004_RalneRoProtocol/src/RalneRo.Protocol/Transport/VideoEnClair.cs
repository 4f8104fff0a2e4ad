using System.Net;
using System.Net.Sockets;

namespace RalneRo.Protocol.Transport;

public static partial class VideoEnClair
{
    /// <summary>
    /// True pour une adresse du réseau local : boucle, plage privée (RFC 1918), lien-local
    /// (169.254/16, fe80::/10, fec0::/10) ou locale unique (fc00::/7). Un IPv4 mappé IPv6 est
    /// ramené en IPv4.
    /// </summary>
    public static bool EstAdresseLocale(IPAddress adresse)
    {
        ArgumentNullException.ThrowIfNull(adresse);
        if (adresse.IsIPv4MappedToIPv6) adresse = adresse.MapToIPv4();
        if (IPAddress.IsLoopback(adresse)) return true;

        Span<byte> octets = stackalloc byte[16];
        if (!adresse.TryWriteBytes(octets, out int longueur)) return false;
        if (adresse.AddressFamily == AddressFamily.InterNetwork && longueur == 4)
        {
            return octets[0] == 10
                || (octets[0] == 172 && (octets[1] & 0xF0) == 0x10)
                || (octets[0] == 192 && octets[1] == 168)
                || (octets[0] == 169 && octets[1] == 254);
        }

        return adresse.AddressFamily == AddressFamily.InterNetworkV6
            && (adresse.IsIPv6LinkLocal || adresse.IsIPv6SiteLocal || (octets[0] & 0xFE) == 0xFC);
    }
}
