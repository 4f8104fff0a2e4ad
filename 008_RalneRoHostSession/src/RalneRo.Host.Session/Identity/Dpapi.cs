using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Text;

namespace RalneRo.Host.Session.Identity;

/// <summary>
/// Protection des secrets hôte au repos (CDC §9) : DPAPI <c>CurrentUser</c>.
/// Les octets clairs transitoires sont effacés
/// (<see cref="CryptographicOperations.ZeroMemory"/>).
/// </summary>
[SupportedOSPlatform("windows")]
public static class Dpapi
{
    /// <summary>Chiffre <paramref name="clair"/> ; renvoie du base64 stockable en JSON.</summary>
    public static string Proteger(string clair)
    {
        ArgumentNullException.ThrowIfNull(clair);
        byte[] octets = Encoding.UTF8.GetBytes(clair);
        try
        {
            byte[] chiffre = ProtectedData.Protect(octets, optionalEntropy: null, DataProtectionScope.CurrentUser);
            return Convert.ToBase64String(chiffre);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(octets);
        }
    }

    /// <summary>Chiffre des octets bruts (ex. la clé privée machine).</summary>
    public static string ProtegerOctets(ReadOnlySpan<byte> donnees)
    {
        byte[] source = donnees.ToArray();
        return Convert.ToBase64String(ProtectedData.Protect(source, optionalEntropy: null, DataProtectionScope.CurrentUser));
    }

    /// <summary>
    /// Déchiffre. Renvoie <c>null</c> si les octets ne peuvent être lus par
    /// cet utilisateur/machine (changement de compte, copie d'état).
    /// </summary>
    public static string? Deproteger(string? dpapiBase64)
    {
        if (string.IsNullOrEmpty(dpapiBase64))
        {
            return null;
        }

        try
        {
            byte[] chiffre = Convert.FromBase64String(dpapiBase64);
            byte[] clair = ProtectedData.Unprotect(chiffre, optionalEntropy: null, DataProtectionScope.CurrentUser);
            try
            {
                return Encoding.UTF8.GetString(clair);
            }
            finally
            {
                CryptographicOperations.ZeroMemory(clair);
            }
        }
        catch (FormatException)
        {
            return null;
        }
        catch (CryptographicException)
        {
            return null;
        }
    }

    /// <summary>Déchiffre des octets bruts ; <c>null</c> si indéchiffrables.</summary>
    public static byte[]? DeprotegerOctets(string? dpapiBase64)
    {
        if (string.IsNullOrEmpty(dpapiBase64))
        {
            return null;
        }

        try
        {
            byte[] chiffre = Convert.FromBase64String(dpapiBase64);
            return ProtectedData.Unprotect(chiffre, optionalEntropy: null, DataProtectionScope.CurrentUser);
        }
        catch (FormatException)
        {
            return null;
        }
        catch (CryptographicException)
        {
            return null;
        }
    }
}
