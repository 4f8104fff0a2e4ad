using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using RalneRo.Protocol;
using RalneRo.Protocol.Control;

namespace RalneRo.Host.Session.Bureau;

/// <summary>
/// Sessions Windows du poste (WTS) : la session de ce processus, celle de la console,
/// et celles qu'un contrôleur peut rejoindre. <see cref="LireArgument"/> sert sur
/// toutes les plateformes (<c>--simulate --session N</c>).
/// </summary>
public static class SessionsWindows
{
    /// <summary>Argument posé par le service pour un agent secondaire.</summary>
    public const string ArgumentService = "--session-windows";

    /// <summary>Argument de la ligne de commande (simulation, lancement manuel).</summary>
    public const string Argument = "--session";

    private const int ServeurCourant = 0;      // WTS_CURRENT_SERVER_HANDLE
    private const int EtatActif = 0;           // WTSActive
    private const int InfoNomUtilisateur = 5;  // WTSUserName

    [StructLayout(LayoutKind.Sequential)]
    private struct InfoSessionWts              // WTS_SESSION_INFOW
    {
        public int SessionId;
        public nint NomPosteTravail;
        public int Etat;
    }

    [DllImport("kernel32.dll")]
    private static extern uint WTSGetActiveConsoleSessionId();

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool ProcessIdToSessionId(uint processId, out uint sessionId);

    [DllImport("wtsapi32.dll", SetLastError = true)]
    private static extern bool WTSEnumerateSessionsW(nint serveur, int reserve, int version, out nint sessions, out int nombre);

    [DllImport("wtsapi32.dll", SetLastError = true)]
    private static extern bool WTSQuerySessionInformationW(nint serveur, int session, int classe, out nint tampon, out int octets);

    [DllImport("wtsapi32.dll")]
    private static extern void WTSFreeMemory(nint memoire);

    /// <summary>
    /// Session demandée par <c>--session-windows N</c> (service) ou <c>--session N</c> ;
    /// <c>null</c> sans argument ou pour un numéro invalide.
    /// </summary>
    public static int? LireArgument(string[] args)
    {
        ArgumentNullException.ThrowIfNull(args);
        for (int i = 0; i + 1 < args.Length; i++)
        {
            if ((args[i].Equals(ArgumentService, StringComparison.OrdinalIgnoreCase)
                 || args[i].Equals(Argument, StringComparison.OrdinalIgnoreCase))
                && RoutesRelais.TryLireSession(args[i + 1], out int session))
            {
                return session;
            }
        }

        return null;
    }

    /// <summary>Session Windows de ce processus.</summary>
    [SupportedOSPlatform("windows")]
    public static int SessionCourante()
        => ProcessIdToSessionId((uint)Environment.ProcessId, out uint session) ? (int)session : -1;

    /// <summary>Session attachée à la console physique ; -1 sans console.</summary>
    [SupportedOSPlatform("windows")]
    public static int SessionConsole()
    {
        uint brute = WTSGetActiveConsoleSessionId();
        return brute == uint.MaxValue ? -1 : (int)brute;
    }

    /// <summary>
    /// Sessions qu'un contrôleur peut rejoindre : la console, puis les sessions Bureau à
    /// distance actives à utilisateur ouvert (<see cref="SessionsBureau.Proposables"/>).
    /// </summary>
    [SupportedOSPlatform("windows")]
    public static IReadOnlyList<SessionBureau> Rejoignables()
    {
        int courante = SessionCourante();
        return SessionsBureau.Proposables(SessionConsole(), Enumerer())
            .Select(s => new SessionBureau((uint)s.Id, s.Genre, s.Utilisateur, s.Id == courante, s.Actuelle))
            .ToList();
    }

    [SupportedOSPlatform("windows")]
    private static List<EtatSessionWindows> Enumerer()
    {
        if (!WTSEnumerateSessionsW(ServeurCourant, 0, 1, out nint tableau, out int nombre))
        {
            throw new System.ComponentModel.Win32Exception(Marshal.GetLastWin32Error());
        }

        var sessions = new List<EtatSessionWindows>(nombre);
        try
        {
            int taille = Marshal.SizeOf<InfoSessionWts>();
            for (int i = 0; i < nombre; i++)
            {
                var info = Marshal.PtrToStructure<InfoSessionWts>(tableau + i * taille);
                sessions.Add(new EtatSessionWindows(info.SessionId, info.Etat == EtatActif, Utilisateur(info.SessionId)));
            }
        }
        finally
        {
            WTSFreeMemory(tableau);
        }

        return sessions;
    }

    /// <summary>Utilisateur ouvert de la session ; vide sans utilisateur ou illisible.</summary>
    private static string Utilisateur(int session)
    {
        if (!WTSQuerySessionInformationW(ServeurCourant, session, InfoNomUtilisateur, out nint tampon, out _))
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
