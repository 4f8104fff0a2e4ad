using System.Net;
using System.Net.Sockets;

namespace RalneRo.Protocol.Decouverte;

/// <summary>
/// La resolution sans DNS du serveur local : une adresse IP suffit. Le port peut accompagner l'adresse pour les lans
/// non standards.
/// </summary>
public static class AccesLocal
{
    public const int Port = 26997;
    /// <summary>Route qui renvoie l'identite du poste.</summary>
    public const string RoutePoste = "/api/poste";

    /// <summary>Accepte IPv4, IPv6, [IPv6] ou host:port. Un texte purement numerique est rejete : c'est peut-etre
    /// un ID a chercher, pas une adresse.</summary>
    public static bool TryLireAdresse(string? saisie, out string urlServeur)
    {
        urlServeur = "";
        string texte = saisie?.Trim() ?? "";
        if (texte.Length == 0 || texte.All(char.IsAsciiDigit))
        {
            return false;
        }

        int port = Port;
        string adresse = texte;
        if (texte.StartsWith('['))
        {
            int fin = texte.IndexOf(']');
            if (fin < 0)
            {
                return false;
            }

            adresse = texte[1..fin];
            string reste = texte[(fin + 1)..];
            // A bracketed address with nothing after "]" keeps the default port. Anything else
            // must be ":" followed by a number, so "[::1]:" is rejected.
            if (reste.Length > 0 && (!reste.StartsWith(':') || !int.TryParse(reste[1..], out port)))
            {
                return false;
            }
        }
        else if (texte.Count(c => c == ':') == 1)
        {
            int deux = texte.IndexOf(':');
            adresse = texte[..deux];
            if (!int.TryParse(texte[(deux + 1)..], out port))
            {
                return false;
            }
        }

        // IPAddress.TryParse also accepts shortened IPv4 forms with fewer parts. Requiring three
        // dots keeps only full dotted quads.
        if (port is < 1 or > 65535 || !IPAddress.TryParse(adresse, out IPAddress? ip)
            || (ip.AddressFamily == AddressFamily.InterNetwork && adresse.Count(c => c == '.') != 3))
        {
            return false;
        }

        urlServeur = UrlServeur(ip, port);
        return true;
    }

    /// <summary>Construit l'URL HTTP du serveur : une IPv4 mappee en IPv6 est ramenee en IPv4, une IPv6 est placee
    /// entre crochets avec sa portee encodee (%25).</summary>
    public static string UrlServeur(IPAddress adresse, int port = Port)
    {
        ArgumentNullException.ThrowIfNull(adresse);

        if (adresse.IsIPv4MappedToIPv6)
        {
            adresse = adresse.MapToIPv4();
        }

        string hote = adresse.AddressFamily == AddressFamily.InterNetworkV6
            ? "[" + adresse.ToString().Replace("%", "%25", StringComparison.Ordinal) + "]"
            : adresse.ToString();
        return $"http://{hote}:{port}";
    }

    /// <summary>Vrai pour une URL HTTP absolue sur le port local dont l'hote est une adresse IP.</summary>
    public static bool EstServeurLocal(string? url) =>
        Uri.TryCreate(url, UriKind.Absolute, out Uri? u) &&
        u.Scheme == Uri.UriSchemeHttp && u.Port == Port &&
        u.HostNameType is UriHostNameType.IPv4 or UriHostNameType.IPv6;
}
