using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using RalneRo.Host.Session.Lanceur;

namespace RalneRo.Host.Session.Linux;

/// <summary>
/// Processus d'une session Linux : on ne voit et on ne ferme que les processus
/// possédés par l'utilisateur courant. L'image native est la cible du lien
/// /proc/&lt;pid&gt;/exe. Les jeux Windows lancés par Wine sont identifiés par
/// l'image qui figure dans leur ligne de commande.
/// </summary>
[System.Runtime.Versioning.SupportedOSPlatform("linux")]
internal sealed partial class ProcessusLinux : IProcessusJeux
{
    public IReadOnlyList<ProcessusSession> Lister()
    {
        var mon = Getuid();
        var resultat = new List<ProcessusSession>();
        foreach (var dossier in Directory.EnumerateDirectories("/proc"))
        {
            if (!int.TryParse(Path.GetFileName(dossier), out var pid) || pid == Environment.ProcessId)
            {
                continue;
            }
            try
            {
                if (LireUid(dossier) != mon)
                {
                    continue;
                }
                var image = new FileInfo(Path.Combine(dossier, "exe")).LinkTarget;
                if (image is null)
                {
                    continue; // noyau sans image à la lecture, ou sortie en cours
                }
                if (Path.GetFileName(image).Contains("wine", StringComparison.OrdinalIgnoreCase))
                {
                    var windows = ImageWindows(File.ReadAllText(Path.Combine(dossier, "cmdline")));
                    if (windows is not null)
                    {
                        image = windows;
                    }
                }
                resultat.Add(new ProcessusSession(pid, image));
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            {
                // Sorti entre l'énumération et la lecture.
            }
        }
        return resultat;
    }

    /// <summary>
    /// Chemin de l'image d'après la ligne de commande. /proc/&lt;pid&gt;/cmdline
    /// contient argv séparé par des NUL. Le premier argument est un chemin
    /// Unix en .exe (/home/…/EOSOverlay-Win64-Shipping.exe) ou un chemin Z:
    /// (Z:\…\AssaultCube.exe), ramené en forme Unix. Renvoie null sinon.
    /// </summary>
    internal static string? ImageWindows(string ligneCommande)
    {
        var exe = ligneCommande.Split('\0', StringSplitOptions.RemoveEmptyEntries).FirstOrDefault() ?? "";
        if (exe.Length > 3 && exe[0] is 'Z' or 'z' && exe[1] == ':' && exe[2] == '\\')
        {
            return exe[2..].Replace('\\', '/');
        }
        return exe.StartsWith('/') && exe.EndsWith(".exe", StringComparison.OrdinalIgnoreCase) ? exe : null;
    }

    public int Fermer(IReadOnlyList<int> pids) => Signaler(pids, 15);

    public int Terminer(IReadOnlyList<int> pids) => Signaler(pids, 9);

    public bool MettreAuPremierPlan(IReadOnlyList<int> pids) => FenetresX11.Activer(pids);

    private static int Signaler(IReadOnlyList<int> pids, int signal) => pids.Count(p => Kill(p, signal) == 0);

    [LibraryImport("libc", EntryPoint = "getuid")]
    private static partial uint Getuid();

    [LibraryImport("libc", EntryPoint = "kill")]
    private static partial int Kill(int pid, int signal);

    private static uint? LireUid(string dossier)
    {
        foreach (var ligne in File.ReadLines(Path.Combine(dossier, "status")))
        {
            if (ligne.StartsWith("Uid:", StringComparison.Ordinal))
            {
                var colonnes = ligne.Split(['\t', ' '], StringSplitOptions.RemoveEmptyEntries);
                return colonnes.Length > 1 && uint.TryParse(colonnes[1], out var uid) ? uid : null;
            }
        }
        return null;
    }
}
