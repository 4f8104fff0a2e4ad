using System.Runtime.InteropServices;
using System.Security.Principal;

namespace RalneRo.Host.Service;

/// <summary>Lecture du propriétaire du token d'un processus.</summary>
internal static class LectureProprietaire
{
    private const uint AccesInformationsLimitees = 0x1000; // PROCESS_QUERY_LIMITED_INFORMATION
    private const uint RequeteJeton = 0x0008; // TOKEN_QUERY

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern IntPtr OpenProcess(uint acces, bool heriter, int pid);

    /// <summary>Classement pur, null = token illisible.</summary>
    public static ProprietaireProcessus Classer(SecurityIdentifier? sid)
        => sid is null ? ProprietaireProcessus.Illisible
            : sid.IsWellKnown(WellKnownSidType.LocalSystemSid) ? ProprietaireProcessus.Systeme
            : ProprietaireProcessus.Utilisateur;

    public static ProprietaireProcessus Lire(System.Diagnostics.Process processus)
        => Classer(LireSid(processus.Id));

    /// <summary>Le SID propriétaire du token du processus.</summary>
    public static SecurityIdentifier? LireSid(int pid)
    {
        var processus = OpenProcess(AccesInformationsLimitees, false, pid);
        if (processus == IntPtr.Zero)
        {
            return null; // processus disparu ou protégé
        }

        var token = IntPtr.Zero;
        try
        {
            if (!Win32.OpenProcessToken(processus, RequeteJeton, out token))
            {
                return null;
            }

            using var identite = new WindowsIdentity(token);
            return identite.User;
        }
        catch (Exception e) when (e is ArgumentException or System.Security.SecurityException or System.ComponentModel.Win32Exception or UnauthorizedAccessException)
        {
            return null;
        }
        finally
        {
            if (token != IntPtr.Zero)
            {
                Win32.CloseHandle(token);
            }

            Win32.CloseHandle(processus);
        }
    }
}
