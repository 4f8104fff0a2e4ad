using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Security.Principal;
using System.Text;

namespace RalneRo.Host.Session.Lanceur;

/// <summary>
/// Le geste du joueur sous Windows, au nom de l'utilisateur de la session : une URI est
/// confiée au shell, un programme démarré dans son dossier. L'agent lancé par le service
/// tourne sous SYSTEM : il lance alors avec le jeton de l'utilisateur de la session
/// (<c>CreateProcessAsUser</c>), jamais sous son propre compte.
/// </summary>
[SupportedOSPlatform("windows")]
public sealed class LancementUtilisateurWindows : ILancementUtilisateur
{
    public static LancementUtilisateurWindows Instance { get; } = new();

    private const uint EnvironnementUnicode = 0x00000400; // CREATE_UNICODE_ENVIRONMENT

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct InfoDemarrage                          // STARTUPINFOW
    {
        public int Taille;
        public string? Reserve, Bureau, Titre;
        public int X, Y, Largeur, Hauteur, ColonnesX, LignesY, Remplissage, Drapeaux;
        public short Affichage, Reserve2;
        public nint Reserve3, Entree, Sortie, Erreur;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct InfoProcessus                          // PROCESS_INFORMATION
    {
        public nint Processus, Fil;
        public int Pid, IdFil;
    }

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool ProcessIdToSessionId(uint processId, out uint sessionId);

    [DllImport("wtsapi32.dll", SetLastError = true)]
    private static extern bool WTSQueryUserToken(uint session, out nint jeton);

    [DllImport("userenv.dll", SetLastError = true)]
    private static extern bool CreateEnvironmentBlock(out nint environnement, nint jeton, bool heriter);

    [DllImport("userenv.dll", SetLastError = true)]
    private static extern bool DestroyEnvironmentBlock(nint environnement);

    [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool CreateProcessAsUserW(nint jeton, string? application, StringBuilder ligne,
        nint securiteProcessus, nint securiteFil, bool heriter, uint drapeaux, nint environnement,
        string? dossier, ref InfoDemarrage demarrage, out InfoProcessus processus);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool CloseHandle(nint handle);

    public bool Lancer(ActionLancement action, out string erreur)
    {
        try
        {
            if (action is AffichageBureau)
            {
                erreur = "";
                return true;
            }
            if (action is not (LancementUri or LancementProgramme))
            {
                erreur = "action de lancement inconnue";
                return false;
            }
            using var identite = WindowsIdentity.GetCurrent();
            return identite.User?.IsWellKnown(WellKnownSidType.LocalSystemSid) == true
                ? LancerCommeUtilisateur(action, out erreur)
                : LancerIci(action, out erreur);
        }
        catch (Exception e) when (e is Win32Exception or InvalidOperationException or FileNotFoundException)
        {
            erreur = e.Message;
            return false;
        }
    }

    /// <summary>Sous le compte de l'utilisateur : le shell résout URI, raccourcis et scripts.</summary>
    private static bool LancerIci(ActionLancement action, out string erreur)
    {
        var demarrage = action switch
        {
            LancementUri uri => new ProcessStartInfo(uri.Uri) { UseShellExecute = true },
            LancementProgramme p => new ProcessStartInfo(p.Executable, p.Arguments)
            {
                UseShellExecute = true,
                WorkingDirectory = p.DossierTravail ?? Path.GetDirectoryName(p.Executable) ?? "",
            },
            _ => throw new InvalidOperationException("action de lancement inconnue"),
        };
        // Le processus n'est pas attendu : un lanceur relaie souvent la demande puis quitte.
        using var processus = Process.Start(demarrage);
        erreur = "";
        return true;
    }

    /// <summary>Sous SYSTEM : avec le jeton de l'utilisateur de cette session.</summary>
    private static bool LancerCommeUtilisateur(ActionLancement action, out string erreur)
    {
        if (!ProcessIdToSessionId((uint)Environment.ProcessId, out uint session)
            || !WTSQueryUserToken(session, out nint jeton))
        {
            erreur = $"aucun utilisateur ouvert dans cette session (erreur {Marshal.GetLastWin32Error()})";
            return false;
        }
        try
        {
            // Une URI passe par l'Explorateur de l'utilisateur, comme un double-clic.
            var (ligne, dossier) = action switch
            {
                LancementUri uri => ($"explorer.exe \"{uri.Uri}\"", (string?)null),
                LancementProgramme p => ($"\"{p.Executable}\" {p.Arguments}".TrimEnd(),
                    p.DossierTravail ?? Path.GetDirectoryName(p.Executable)),
                _ => throw new InvalidOperationException("action de lancement inconnue"),
            };
            if (!CreateEnvironmentBlock(out nint environnement, jeton, false))
            {
                environnement = 0;
            }
            try
            {
                var demarrage = new InfoDemarrage
                {
                    Taille = Marshal.SizeOf<InfoDemarrage>(),
                    Bureau = @"winsta0\default",
                };
                if (!CreateProcessAsUserW(jeton, null, new StringBuilder(ligne), 0, 0, false,
                        EnvironnementUnicode, environnement, dossier, ref demarrage, out var processus))
                {
                    erreur = new Win32Exception(Marshal.GetLastWin32Error()).Message;
                    return false;
                }
                CloseHandle(processus.Fil);
                CloseHandle(processus.Processus);
                erreur = "";
                return true;
            }
            finally
            {
                if (environnement != 0)
                {
                    DestroyEnvironmentBlock(environnement);
                }
            }
        }
        finally
        {
            CloseHandle(jeton);
        }
    }
}
