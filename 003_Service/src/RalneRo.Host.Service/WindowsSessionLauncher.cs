using System.Diagnostics;
using System.Runtime.InteropServices;

namespace RalneRo.Host.Service;

/// <summary>
/// Démarre l'agent dans une session Windows avec le jeton <c>SYSTEM</c> du service, placé dans
/// cette session (<c>CreateProcessAsUser</c>, bureau <c>winsta0\default</c>).
/// </summary>
/// <remarks>
/// L'agent tourne sous <c>SYSTEM</c> : le superviseur ne compte et ne termine que ces instances
/// (une instance de l'utilisateur est son interface), l'agent suit la session jusqu'à l'écran de
/// connexion, et il emprunte lui-même l'identité de l'utilisateur pour ses fichiers.
/// </remarks>
public sealed class WindowsSessionLauncher : ISessionLauncher
{
    private const uint DuplicationJeton = 0x0002;      // TOKEN_DUPLICATE
    private const uint AccesMaximal = 0x02000000;      // MAXIMUM_ALLOWED
    private const int ImpersonationSecurite = 2;       // SecurityImpersonation
    private const int JetonPrimaire = 1;               // TokenPrimary
    private const int ClasseSessionJeton = 12;         // TokenSessionId
    private const uint EnvironnementUnicode = 0x00000400;  // CREATE_UNICODE_ENVIRONMENT
    private const uint SansFenetre = 0x08000000;       // CREATE_NO_WINDOW
    private const string BureauInteractif = @"winsta0\default";

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct InfoDemarrage                        // STARTUPINFOW
    {
        public int cb;
        public string? lpReserved;
        public string? lpDesktop;
        public string? lpTitle;
        public int dwX, dwY, dwXSize, dwYSize, dwXCountChars, dwYCountChars, dwFillAttribute, dwFlags;
        public short wShowWindow, cbReserved2;
        public IntPtr lpReserved2, hStdInput, hStdOutput, hStdError;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct InfoProcessus                        // PROCESS_INFORMATION
    {
        public IntPtr hProcess, hThread;
        public int dwProcessId, dwThreadId;
    }

    [DllImport("advapi32.dll", SetLastError = true)]
    private static extern bool DuplicateTokenEx(IntPtr jeton, uint acces, IntPtr attributs, int niveau, int type, out IntPtr copie);

    [DllImport("advapi32.dll", SetLastError = true)]
    private static extern bool SetTokenInformation(IntPtr jeton, int classe, ref int valeur, int taille);

    [DllImport("userenv.dll", SetLastError = true)]
    private static extern bool CreateEnvironmentBlock(out IntPtr environnement, IntPtr jeton, bool heriter);

    [DllImport("userenv.dll", SetLastError = true)]
    private static extern bool DestroyEnvironmentBlock(IntPtr environnement);

    [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool CreateProcessAsUserW(
        IntPtr jeton, string application, char[] ligneCommande, IntPtr attributsProcessus, IntPtr attributsThread,
        bool heriterHandles, uint drapeaux, IntPtr environnement, string? repertoire,
        ref InfoDemarrage demarrage, out InfoProcessus processus);

    /// <inheritdoc />
    public int DemarrerAgent(int sessionId, string cheminAgent, string? arguments = null)
    {
        IntPtr jetonService = IntPtr.Zero, jeton = IntPtr.Zero, environnement = IntPtr.Zero;
        try
        {
            using (var courant = Process.GetCurrentProcess())
            {
                if (!Win32.OpenProcessToken(courant.Handle, DuplicationJeton, out jetonService))
                    throw Echec("jeton du service illisible");
            }
            if (!DuplicateTokenEx(jetonService, AccesMaximal, IntPtr.Zero, ImpersonationSecurite, JetonPrimaire, out jeton))
                throw Echec("copie du jeton refusée");
            if (!SetTokenInformation(jeton, ClasseSessionJeton, ref sessionId, sizeof(int)))
                throw Echec($"jeton non rattachable à la session {sessionId}");
            if (!CreateEnvironmentBlock(out environnement, jeton, false))
                throw Echec("environnement non créé");

            var demarrage = new InfoDemarrage
            {
                cb = Marshal.SizeOf<InfoDemarrage>(),
                lpDesktop = BureauInteractif,
            };
            string ligne = $"\"{cheminAgent}\"" + (string.IsNullOrEmpty(arguments) ? "" : " " + arguments);
            if (!CreateProcessAsUserW(jeton, cheminAgent, (ligne + '\0').ToCharArray(), IntPtr.Zero, IntPtr.Zero,
                    false, EnvironnementUnicode | SansFenetre, environnement, Path.GetDirectoryName(cheminAgent),
                    ref demarrage, out InfoProcessus processus))
                throw Echec("CreateProcessAsUser a échoué");

            Win32.CloseHandle(processus.hThread);
            Win32.CloseHandle(processus.hProcess);
            return processus.dwProcessId;
        }
        finally
        {
            if (environnement != IntPtr.Zero)
                DestroyEnvironmentBlock(environnement);
            if (jeton != IntPtr.Zero)
                Win32.CloseHandle(jeton);
            if (jetonService != IntPtr.Zero)
                Win32.CloseHandle(jetonService);
        }
    }

    /// <summary>Échec avec le code Win32 du dernier appel.</summary>
    private static LancementAgentException Echec(string etape)
    {
        int code = Marshal.GetLastWin32Error();
        return new LancementAgentException(
            $"{etape} ({new System.ComponentModel.Win32Exception(code).Message}, code {code})", code);
    }

    /// <summary>Aucune ressource n'est tenue entre deux lancements.</summary>
    public void Dispose()
    {
    }
}
