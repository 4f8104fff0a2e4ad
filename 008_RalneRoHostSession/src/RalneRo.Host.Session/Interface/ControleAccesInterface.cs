using System.IO.Pipes;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Security.Principal;
using Microsoft.Win32.SafeHandles;

namespace RalneRo.Host.Session.Interface;

/// <summary>
/// Contrôle du pair d'un tuyau du canal local (Windows) : même session Windows, et même
/// compte — ou l'agent sous SYSTEM lancé par le service. Renvoie <c>null</c> quand le
/// pair est admis, le motif du refus sinon.
/// </summary>
[SupportedOSPlatform("windows")]
internal static class ControleAccesInterface
{
    private const uint AccesRequeteLimitee = 0x1000;  // PROCESS_QUERY_LIMITED_INFORMATION
    private const uint JetonRequete = 0x0008;         // TOKEN_QUERY

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool GetNamedPipeServerProcessId(SafePipeHandle tuyau, out uint pid);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool GetNamedPipeClientProcessId(SafePipeHandle tuyau, out uint pid);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool ProcessIdToSessionId(uint pid, out uint session);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern nint OpenProcess(uint acces, bool heriter, uint pid);

    [DllImport("advapi32.dll", SetLastError = true)]
    private static extern bool OpenProcessToken(nint processus, uint acces, out nint jeton);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool CloseHandle(nint handle);

    /// <summary>Côté interface : l'agent qui tient le tuyau.</summary>
    public static string? VerifierServeur(NamedPipeClientStream tuyau)
        => GetNamedPipeServerProcessId(tuyau.SafePipeHandle, out uint pid)
            ? VerifierProcessus(pid, "agent")
            : $"processus de l'agent illisible (erreur {Marshal.GetLastWin32Error()})";

    /// <summary>Côté agent : l'interface qui vient de se connecter.</summary>
    public static string? Verifier(NamedPipeServerStream tuyau)
        => GetNamedPipeClientProcessId(tuyau.SafePipeHandle, out uint pid)
            ? VerifierProcessus(pid, "interface")
            : $"processus de l'interface illisible (erreur {Marshal.GetLastWin32Error()})";

    private static string? VerifierProcessus(uint pid, string role)
    {
        if (!ProcessIdToSessionId(pid, out uint sessionPair)
            || !ProcessIdToSessionId((uint)Environment.ProcessId, out uint session))
            return $"session de l'{role} (processus {pid}) illisible";
        if (sessionPair != session)
            return $"{role} de la session {sessionPair}, celle-ci est la {session}";

        SecurityIdentifier? compte = Compte(pid);
        if (compte is null)
            return $"compte de l'{role} (processus {pid}) illisible";
        using WindowsIdentity moi = WindowsIdentity.GetCurrent();
        return compte == moi.User
               || compte.IsWellKnown(WellKnownSidType.LocalSystemSid)
               || moi.User?.IsWellKnown(WellKnownSidType.LocalSystemSid) == true
            ? null
            : $"{role} sous le compte {compte}, celui-ci est {moi.User}";
    }

    private static SecurityIdentifier? Compte(uint pid)
    {
        nint processus = OpenProcess(AccesRequeteLimitee, false, pid);
        if (processus == 0)
            return null;
        try
        {
            if (!OpenProcessToken(processus, JetonRequete, out nint jeton))
                return null;
            try
            {
                using var identite = new WindowsIdentity(jeton);
                return identite.User;
            }
            finally
            {
                CloseHandle(jeton);
            }
        }
        finally
        {
            CloseHandle(processus);
        }
    }
}
