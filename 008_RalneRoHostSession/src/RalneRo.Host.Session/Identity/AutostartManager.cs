/*
 * Turns autostart on or off for the current Windows user by writing, reading and deleting a REG_SZ
 * value under the Run key of HKCU through direct advapi32 calls. Every public path goes through
 * OuvrirCle, which opens the key with the requested access and throws Win32Exception on failure,
 * and each handle it opens is closed in a finally block. The stored value is the current process
 * path wrapped in double quotes, and EstActive compares against exactly that form, so a value
 * written for another executable reads as inactive. Reading and removal swallow registry errors,
 * while enabling reports them.
 */
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Text;

namespace RalneRo.Host.Session.Identity;

/// <summary>
/// Gestion de l'autodémarrage pour l'utilisateur courant : valeur sous la
/// clé Run de HKCU (CDC §9).
/// </summary>
[SupportedOSPlatform("windows")]
public static class AutostartManager
{
    /// <summary>Nom de la valeur ajoutée sous Run.</summary>
    public const string NomValeur = "RalneRoHost";

    /// <summary>
    /// Opened relative to the HKEY_CURRENT_USER root below, so the value applies to the current
    /// user only.
    /// </summary>
    private const string CleRun = @"Software\Microsoft\Windows\CurrentVersion\Run";
    private const uint HKEYCurrentUser = 0x80000001;

    // Masques d'accès (winreg.h).
    private const uint KeyRead = 0x00020019;
    private const uint KeyWrite = 0x00020006;
    /// <summary>
    /// REG_SZ: the data is stored as a null-terminated UTF-16 string.
    /// </summary>
    private const uint RegSz = 1;

    [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern int RegOpenKeyExW(
        uint hKey,
        string lpSubKey,
        uint ulOptions,
        uint samDesired,
        out nint phkResult);

    [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern int RegSetValueExW(
        nint hKey,
        string lpValueName,
        uint reserved,
        uint dwType,
        string lpData,
        uint cbData);

    [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern int RegQueryValueExW(
        nint hKey,
        string lpValueName,
        nint lpReserved,
        out uint lpType,
        StringBuilder lpData,
        ref uint lpcbData);

    [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern int RegDeleteValueW(nint hKey, string lpValueName);

    [DllImport("advapi32.dll", SetLastError = true)]
    private static extern int RegCloseKey(nint hKey);

    /// <summary>
    /// Indique si l'autodémarrage est actif <b>pour cet exécutable</b> : une
    /// valeur portant un autre chemin n'est pas considérée comme une
    /// activation, afin que l'état affiché corresponde à l'action possible.
    /// </summary>
    public static bool EstActive()
    {
        string? courante = LireValeur();
        string? ciblee = Environment.ProcessPath;
        // A missing value makes courante null, which never equals the quoted path, so absence
        // reads as inactive; the comparison ignores case.
        return !string.IsNullOrEmpty(ciblee)
            && string.Equals(courante, $"\"{ciblee}\"", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>Active (chemin courant) ou supprime l'autodémarrage.</summary>
    public static void DefinirActif(bool actif)
    {
        if (!actif)
        {
            // Disabling never throws on registry errors: failures to open the key are caught, and
            // a missing value is not an error.
            SupprimerValeurSilencieux();
            return;
        }

        string? chemin = Environment.ProcessPath;
        if (string.IsNullOrEmpty(chemin))
        {
            throw new InvalidOperationException("Le chemin de l'exécutable courant est indisponible.");
        }

        OuvrirCle(KeyWrite, out nint cle);
        try
        {
            // Chemin entre guillemets (espaces), octets terminateur UTF-16 compris.
            const string guillemet = "\"";
            // Two quote characters plus the terminator, two bytes each: for C:\a.exe (8 chars), (8
            // + 2 + 1) * 2 = 22 bytes.
            int cb = (chemin.Length + 2 + 1) * 2;
            int erreur = RegSetValueExW(cle, NomValeur, 0, RegSz, $"{guillemet}{chemin}{guillemet}", (uint)cb);
            if (erreur != 0)
            {
                throw new Win32Exception(erreur, $"RegSetValueExW a échoué (0x{erreur:X8}).");
            }
        }
        finally
        {
            RegCloseKey(cle);
        }
    }

    private static string? LireValeur()
    {
        try
        {
            OuvrirCle(KeyRead, out nint cle);
            try
            {
                // Longueur déduite du cb renvoyé, sans le terminateur UTF-16.
                StringBuilder tampon = new(32_767);
                // cb goes in as the buffer size in bytes and comes back as the number of bytes the
                // value actually holds.
                uint cb = (32_767 * 2) - 2;
                if (RegQueryValueExW(cle, NomValeur, 0, out _, tampon, ref cb) != 0)
                {
                    return null;
                }

                // The returned cb counts the terminator: 22 bytes gives 11 chars minus 1 = 10, the
                // quoted 8-char path; Math.Max keeps a zero-byte value from yielding -1.
                int longueur = Math.Max(0, ((int)cb / 2) - 1);
                return tampon.ToString(0, longueur);
            }
            finally
            {
                RegCloseKey(cle);
            }
        }
        catch (Win32Exception)
        {
            // A key that cannot be opened reads the same as an absent value.
            return null;
        }
    }

    private static void SupprimerValeurSilencieux()
    {
        try
        {
            OuvrirCle(KeyWrite, out nint cle);
            try
            {
                // The return code is ignored, so deleting an absent value passes silently.
                RegDeleteValueW(cle, NomValeur);
            }
            finally
            {
                RegCloseKey(cle);
            }
        }
        catch (Win32Exception)
        {
            // valeur absente : rien à faire.
        }
    }

    private static void OuvrirCle(uint acces, out nint cle)
    {
        int erreur = RegOpenKeyExW(HKEYCurrentUser, CleRun, 0, acces, out cle);
        if (erreur != 0)
        {
            // The code is shown as eight hex digits, e.g. 2 becomes 0x00000002.
            throw new Win32Exception(erreur, $"RegOpenKeyExW (HKCU\\…\\Run) a échoué (0x{erreur:X8}).");
        }
    }
}
