using System.Runtime.InteropServices;

namespace RalneRo.Host.Service;

/// <summary>
/// Appels Win32 du superviseur : sessions du poste (WTS) et jetons de processus.
/// Windows uniquement : ailleurs, le premier appel lève <see cref="DllNotFoundException"/>.
/// </summary>
internal static class Win32
{
    private const int ServeurCourant = 0;      // WTS_CURRENT_SERVER_HANDLE
    private const int EtatActif = 0;           // WTSActive
    private const int InfoNomUtilisateur = 5;  // WTSUserName

    [StructLayout(LayoutKind.Sequential)]
    private struct InfoSessionWts              // WTS_SESSION_INFOW
    {
        public int SessionId;
        public IntPtr NomPosteTravail;
        public int Etat;
    }

    /// <summary>Session attachée à la console physique ; <c>0xFFFFFFFF</c> sans console.</summary>
    [DllImport("kernel32.dll")]
    public static extern uint WTSGetActiveConsoleSessionId();

    [DllImport("advapi32.dll", SetLastError = true)]
    public static extern bool OpenProcessToken(IntPtr processus, uint acces, out IntPtr jeton);

    [DllImport("kernel32.dll", SetLastError = true)]
    public static extern bool CloseHandle(IntPtr handle);

    [DllImport("wtsapi32.dll", SetLastError = true)]
    private static extern bool WTSEnumerateSessionsW(IntPtr serveur, int reserve, int version, out IntPtr sessions, out int nombre);

    [DllImport("wtsapi32.dll", SetLastError = true)]
    private static extern bool WTSQuerySessionInformationW(IntPtr serveur, int session, int classe, out IntPtr tampon, out int octets);

    [DllImport("wtsapi32.dll")]
    private static extern void WTSFreeMemory(IntPtr memoire);

    /// <summary>
    /// Toutes les sessions du poste, avec leur état et l'utilisateur ouvert (vide sans utilisateur).
    /// </summary>
    public static IReadOnlyCollection<SessionWindows> EnumererSessions()
    {
        if (!WTSEnumerateSessionsW(ServeurCourant, 0, 1, out IntPtr tableau, out int nombre))
        {
            throw new System.ComponentModel.Win32Exception(Marshal.GetLastWin32Error());
        }

        var sessions = new List<SessionWindows>(nombre);
        try
        {
            int taille = Marshal.SizeOf<InfoSessionWts>();
            for (int i = 0; i < nombre; i++)
            {
                var info = Marshal.PtrToStructure<InfoSessionWts>(tableau + i * taille);
                sessions.Add(new SessionWindows(info.SessionId, info.Etat == EtatActif, Utilisateur(info.SessionId)));
            }
        }
        finally
        {
            WTSFreeMemory(tableau);
        }
        return sessions;
    }

    /// <summary>Nom de l'utilisateur ouvert de la session ; vide sans utilisateur ou illisible.</summary>
    private static string Utilisateur(int session)
    {
        if (!WTSQuerySessionInformationW(ServeurCourant, session, InfoNomUtilisateur, out IntPtr tampon, out _))
        {
            return "";
        }
        try
        {
            return Marshal.PtrToStringUni(tampon) ?? "";
        }
        finally
        {
            WTSFreeMemory(tampon);
        }
    }
}
