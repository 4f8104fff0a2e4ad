using System.Buffers.Text;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;

namespace RalneRo.Protocol.Control;

/// <summary>
/// Traduction partagée entre le relais et chaque agent d'une adresse IP en clé
/// d'identité publique, et en empreinte de cette clé.
/// </summary>
public static class ReseauPublic
{
    /// <summary>
    /// Dans un /64 IPv6, les huit premiers octets forment le préfixe routé et les huit
    /// suivants l'identifiant d'interface. Une privacy address conserve le préfixe tandis
    /// que son interface change au fil des lieux et des redémarrages.
    /// </summary>
    private const int PrefixeIpv6Octets = 8;

    /// <summary>Clé d'équivalence du seul processus partageant l'identité de son hôte.</summary>
    public const string CleBoucle = "boucle";

    /// <summary>Longueur de l'empreinte : 16 octets en Base64Url sans remplissage.</summary>
    public const int LongueurEmpreinte = 22;

    /// <summary>
    /// Forme égalitaire de l'adresse pour une comparaison insensible à
    /// la forme : nulle pour anonyme, non publique ou non-IP, <see cref="CleBoucle"/> pour
    /// loopback, puis un préfixe de version fixe plus l'adresse (le /64 seul en IPv6). Le
    /// préfixe est nécessaire car l'adresse seule ne suffit pas à savoir si elle provient
    /// de v4 ou de v6.
    /// </summary>
    public static string? Cle(IPAddress? adresse)
    {
        if (adresse == null)
        {
            return null;
        }

        // An IPv4-mapped IPv6 address (::ffff:a.b.c.d) becomes plain IPv4, so both forms produce
        // the same key.
        adresse = Normaliser(adresse);
        // Checked before EstPublique, which rejects loopback. Without this order, loopback would
        // give null instead of CleBoucle.
        if (IPAddress.IsLoopback(adresse))
        {
            return CleBoucle;
        }

        if (!EstPublique(adresse))
        {
            return null;
        }

        Span<byte> octets = stackalloc byte[16];
        if (!adresse.TryWriteBytes(octets, out int longueur))
        {
            return null;
        }

        if (adresse.AddressFamily == AddressFamily.InterNetwork && longueur == 4)
        {
            return $"v4:{octets[0]}.{octets[1]}.{octets[2]}.{octets[3]}";
        }

        if (adresse.AddressFamily != AddressFamily.InterNetworkV6 || longueur != 16)
        {
            return null;
        }

        // Only the first 8 bytes are kept, in lowercase hex. For example, 2001:db8:1:2::5 gives
        // "v6:20010db800010002", and so does any other interface in that /64.
        return "v6:" + Convert.ToHexStringLower(octets[..PrefixeIpv6Octets]);
    }

    /// <summary>
    /// Vrai si les deux adresses ont la même clé non nulle ; deux loopback
    /// sont donc égales.
    /// </summary>
    public static bool Comparer(IPAddress? a, IPAddress? b)
    {
        string? cleA = Cle(a);
        // A null key never matches, so two private or null addresses compare false. Two loopback
        // addresses compare true.
        return cleA != null && cleA == Cle(b);
    }

    /// <summary>
    /// Empreinte de l'identité de l'hôte : HMAC-SHA256 de la clé d'adresse avec le
    /// secret, tronqué à 128 bits.
    /// </summary>
    public static string? Empreinte(IPAddress? adresse, string secret)
    {
        string? cle = Cle(adresse);
        return cle is null ? null : EmpreinteDeCle(cle, secret);
    }

    /// <summary>
    /// Même empreinte, à partir de la clé déjà calculée.
    /// </summary>
    public static string? EmpreinteDeCle(string? cle, string secret)
    {
        // An empty key or an empty secret yields null rather than a MAC.
        if (string.IsNullOrEmpty(cle) || string.IsNullOrEmpty(secret))
        {
            return null;
        }

        Span<byte> mac = stackalloc byte[32];
        HMACSHA256.HashData(
            Encoding.UTF8.GetBytes(secret),
            Encoding.UTF8.GetBytes(cle),
            mac);
        // Keeps 16 of the 32 bytes. 16 bytes in unpadded Base64Url make ceil(128 / 6) = 22
        // characters, which is LongueurEmpreinte.
        return Base64Url.EncodeToString(mac[..16]);
    }

    /// <summary>
    /// Adresse partageable avec un pair hors LAN : pas loopback, pas non spécifiée,
    /// pas link-local, pas une plage privée (RFC 1918), partagée (100.64/10) ou
    /// locale unique (fc00::/7).
    /// </summary>
    public static bool EstPublique(IPAddress adresse)
    {
        ArgumentNullException.ThrowIfNull(adresse);

        adresse = Normaliser(adresse);
        if (IPAddress.IsLoopback(adresse)
            || adresse.Equals(IPAddress.Any)
            || adresse.Equals(IPAddress.IPv6Any))
        {
            return false;
        }

        Span<byte> octets = stackalloc byte[16];
        // A 16-byte buffer fits both address families.
        if (!adresse.TryWriteBytes(octets, out int longueur))
        {
            return false;
        }

        if (adresse.AddressFamily == AddressFamily.InterNetwork && longueur == 4)
        {
            // 10/8, then 172.16/12 (the second byte's high nibble is 0x10, i.e. 16–31), then
            // 192.168/16, then 100.64/10 (the second byte's top bits are 01, i.e. 64–127), then
            // 169.254/16 and 0/8.
            return octets[0] != 10
                && !(octets[0] == 172 && (octets[1] & 0xF0) == 0x10)
                && !(octets[0] == 192 && octets[1] == 168)
                && !(octets[0] == 100 && (octets[1] & 0xC0) == 0x40)
                && !(octets[0] == 169 && octets[1] == 254)
                && octets[0] != 0;
        }

        // The first byte masked with 0xFE equal to 0xFC covers fc00::/7, that is, first bytes 0xFC
        // and 0xFD.
        return !adresse.IsIPv6LinkLocal
            && !adresse.IsIPv6SiteLocal
            && (octets[0] & 0xFE) != 0xFC;
    }

    private static IPAddress Normaliser(IPAddress adresse)
        => adresse.IsIPv4MappedToIPv6 ? adresse.MapToIPv4() : adresse;
}
