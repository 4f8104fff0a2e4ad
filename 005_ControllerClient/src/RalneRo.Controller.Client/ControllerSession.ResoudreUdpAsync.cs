using System.Net;
using System.Net.Sockets;

namespace RalneRo.Controller.Client;

public sealed partial class ControllerSession
{
    /// <summary>Point UDP d'un relais : l'hôte de <paramref name="url"/> sur <paramref name="port"/> ;
    /// null si l'adresse ou le port ne conviennent pas ou si le nom ne se résout pas.</summary>
    private static async Task<EndPoint?> ResoudreUdpAsync(string url, int port)
    {
        if (port is not (> 0 and <= 65535) || !Uri.TryCreate(url, UriKind.Absolute, out var uri))
            return null;
        try
        {
            if (IPAddress.TryParse(uri.Host, out var adresse))
                return new IPEndPoint(adresse, port);
            var adresses = await Dns.GetHostAddressesAsync(uri.Host).ConfigureAwait(false);
            var choisie = adresses.FirstOrDefault(a => a.AddressFamily == AddressFamily.InterNetwork)
                ?? adresses.FirstOrDefault();
            return choisie is null ? null : new IPEndPoint(choisie, port);
        }
        catch (SocketException)
        {
            return null;
        }
    }
}
