using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Text;

namespace RalneRo.Host.Session.Lanceur;

/// <summary>
/// Processus de la session Windows de l'agent : image lue par
/// <c>QueryFullProcessImageName</c>, fermeture douce par <c>WM_CLOSE</c> aux fenêtres,
/// terminaison de l'arbre, premier plan par <c>SetForegroundWindow</c>.
/// </summary>
[SupportedOSPlatform("windows")]
public sealed class ProcessusWindows : IProcessusJeux
{
    public static ProcessusWindows Instance { get; } = new();

    private const uint AccesRequeteLimitee = 0x1000;      // PROCESS_QUERY_LIMITED_INFORMATION
    private const uint FermerFenetre = 0x0010;            // WM_CLOSE
    private const int Restaurer = 9;                      // SW_RESTORE

    private delegate bool RappelFenetre(nint fenetre, nint parametre);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern nint OpenProcess(uint acces, bool heriter, int pid);

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool QueryFullProcessImageNameW(nint processus, uint drapeaux, StringBuilder chemin, ref int taille);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool CloseHandle(nint handle);

    [DllImport("user32.dll")]
    private static extern bool EnumWindows(RappelFenetre rappel, nint parametre);

    [DllImport("user32.dll")]
    private static extern uint GetWindowThreadProcessId(nint fenetre, out int pid);

    [DllImport("user32.dll")]
    private static extern bool IsWindowVisible(nint fenetre);

    [DllImport("user32.dll")]
    private static extern nint GetWindow(nint fenetre, uint commande);

    [DllImport("user32.dll")]
    private static extern bool IsIconic(nint fenetre);

    [DllImport("user32.dll")]
    private static extern bool ShowWindow(nint fenetre, int commande);

    [DllImport("user32.dll")]
    private static extern bool SetForegroundWindow(nint fenetre);

    [DllImport("user32.dll")]
    private static extern bool PostMessageW(nint fenetre, uint message, nint w, nint l);

    public IReadOnlyList<ProcessusSession> Lister()
    {
        int session = Process.GetCurrentProcess().SessionId;
        var resultat = new List<ProcessusSession>();
        foreach (var processus in Process.GetProcesses())
        {
            using (processus)
            {
                try
                {
                    if (processus.SessionId == session && processus.Id != Environment.ProcessId
                        && Image(processus.Id) is { } image)
                    {
                        resultat.Add(new ProcessusSession(processus.Id, image));
                    }
                }
                catch (InvalidOperationException)
                {
                    // Sorti entre l'énumération et la lecture.
                }
            }
        }
        return resultat;
    }

    public int Fermer(IReadOnlyList<int> pids)
        => Fenetres(pids).Count(f => PostMessageW(f, FermerFenetre, 0, 0));

    public int Terminer(IReadOnlyList<int> pids)
    {
        int nombre = 0;
        foreach (var pid in pids)
        {
            try
            {
                using var processus = Process.GetProcessById(pid);
                processus.Kill(entireProcessTree: true);
                nombre++;
            }
            catch (Exception e) when (e is ArgumentException or InvalidOperationException or Win32Exception or AggregateException)
            {
                // Déjà sorti ou hors d'atteinte.
            }
        }
        return nombre;
    }

    public bool MettreAuPremierPlan(IReadOnlyList<int> pids)
    {
        foreach (var fenetre in Fenetres(pids))
        {
            if (IsIconic(fenetre))
            {
                ShowWindow(fenetre, Restaurer);
            }
            if (SetForegroundWindow(fenetre))
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>Fenêtres principales visibles (sans propriétaire) des processus.</summary>
    private static List<nint> Fenetres(IReadOnlyList<int> pids)
    {
        var fenetres = new List<nint>();
        EnumWindows((fenetre, _) =>
        {
            GetWindowThreadProcessId(fenetre, out int pid);
            if (pids.Contains(pid) && IsWindowVisible(fenetre) && GetWindow(fenetre, 4 /* GW_OWNER */) == 0)
            {
                fenetres.Add(fenetre);
            }
            return true;
        }, 0);
        return fenetres;
    }

    private static string? Image(int pid)
    {
        nint processus = OpenProcess(AccesRequeteLimitee, false, pid);
        if (processus == 0)
        {
            return null;
        }
        try
        {
            var chemin = new StringBuilder(1024);
            int taille = chemin.Capacity;
            return QueryFullProcessImageNameW(processus, 0, chemin, ref taille) ? chemin.ToString(0, taille) : null;
        }
        finally
        {
            CloseHandle(processus);
        }
    }
}
