using System.ComponentModel;
using System.Runtime.InteropServices;

namespace RalneRo.Host.Service;

/// <summary>
/// API native de génération du Ctrl+Alt+Suppr : <c>sas.dll!SendSAS</c>,
/// appelée depuis le service système.
/// </summary>
internal static class SasNatif
{
    [DllImport("sas.dll", SetLastError = true)]
    private static extern int SendSAS(bool asUser);

    /// <summary>(ok, erreur Win32 lisible ou null). asUser=false : appel en
    /// tant que service.</summary>
    public static (bool Ok, string? Erreur) Envoyer()
    {
        try
        {
            if (SendSAS(asUser: false) != 0)
            {
                return (true, null);
            }

            return (false, new Win32Exception(Marshal.GetLastWin32Error()).Message);
        }
        catch (DllNotFoundException)
        {
            return (false, "sas.dll introuvable (Windows insuffisant ?).");
        }
        catch (EntryPointNotFoundException)
        {
            return (false, "SendSAS absent de sas.dll.");
        }
    }
}
