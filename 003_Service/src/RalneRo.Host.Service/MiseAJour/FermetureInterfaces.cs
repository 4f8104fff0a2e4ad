using System.ComponentModel;
using System.Diagnostics;
using RalneRo.Protocol.MiseAJour;
using Microsoft.Extensions.Logging;
using System.Security.Principal;
using System.Text.Json;

namespace RalneRo.Host.Service.MiseAJour;

/// <summary>
/// Les interfaces utilisateur (RalneRo.Host.Session.exe) ne sont pas des services : rien ne les
/// arrête. On leur laisse le temps de se fermer, on termine celles qui restent, et un redémarrage de
/// l'interface reste à faire une fois la mise à jour en place (fichier de relance par session).
/// </summary>
internal static class FermetureInterfaces
{
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web) { WriteIndented = true };

    internal readonly record struct InterfaceObservee(int Pid, int Session, string Sid, string? Utilisateur);

    /// <summary>
    /// Les relances à noter : une par session avec interface, pour dire au lanceur de cette session
    /// de remonter RalneRo tout seul. Pur (aucune E/S), pour être testable sans processus.
    /// </summary>
    internal static IReadOnlyList<RelanceInterface> Relances(
        IEnumerable<InterfaceObservee> interfaces, string versionCible, DateTime maintenantUtc)
    {
        List<RelanceInterface> relances = [];
        // There is one entry per session even when several processes run there, and Sid and
        // Utilisateur come from the first process seen in it. Sessions are sorted, so processes in
        // sessions 2, 1 and 2 give two entries, session 1 then session 2.
        relances.AddRange(interfaces
            .GroupBy(i => i.Session)
            .OrderBy(g => g.Key)
            .Select(g => new RelanceInterface
            {
                Session = g.Key,
                Sid = g.First().Sid,
                Utilisateur = g.First().Utilisateur,
                VersionCible = versionCible,
                EcritLeUtc = maintenantUtc,
            }));
        return relances;
    }

    /// <returns>Nombre d'interfaces fermées (éventuellement de force).</returns>
    public static async Task<int> FermerAsync(string dossierEtat, string versionCible, ILogger logger, CancellationToken ct)
    {
        string nomHote = Path.GetFileNameWithoutExtension("RalneRo.Host.Session.exe");
        // Kept processes are disposed in the finally, and rejected candidates are disposed right
        // away.
        var interfaces = new List<(Process processus, InterfaceObservee observee)>();
        foreach (Process candidat in Process.GetProcessesByName(nomHote))
        {
            InterfaceObservee? observee = Observer(candidat, logger);
            if (observee is not null)
            {
                interfaces.Add((candidat, observee.Value));
            }
            else
            {
                candidat.Dispose();
            }
        }

        try
        {
            if (interfaces.Count == 0)
            {
                return 0;
            }

            // Relaunch files are written before waiting or killing, so a session's note exists
            // before its interface goes away.
            foreach (var relance in Relances(interfaces.Select(i => i.observee), versionCible, DateTime.UtcNow))
            {
                EcrireRelance(dossierEtat, relance, logger);
            }
            logger.LogInformation(
                "Mise à jour : fermeture de {Nombre} interface(s) utilisateur ({Detail}).",
                interfaces.Count,
                string.Join(", ", interfaces.Select(i => $"pid {i.observee.Pid} session {i.observee.Session} {i.observee.Utilisateur ?? i.observee.Sid}")));

            // One shared deadline covers all interfaces, so the total wait is bounded by
            // DelaiFermetureInterfaces, not by that delay times the number of processes.
            using (var delai = CancellationTokenSource.CreateLinkedTokenSource(ct))
            {
                delai.CancelAfter(ContratLocalMiseAJour.DelaiFermetureInterfaces);
                foreach (var (processus, _) in interfaces)
                {
                    try
                    {
                        await processus.WaitForExitAsync(delai.Token);
                    }
                    catch (OperationCanceledException) when (!ct.IsCancellationRequested)
                    {
                        // When the deadline is reached, stop waiting for the rest, and every
                        // interface still running is killed below. Cancellation of ct itself is
                        // not caught here and propagates, with the finally still disposing the
                        // processes.
                        break;
                    }
                    catch (Exception ex) when (ex is InvalidOperationException or Win32Exception)
                    {
                        // déjà terminé entre l'observation et l'attente
                    }
                }
            }

            foreach (var (processus, observee) in interfaces)
            {
                // This runs for every interface, whether or not the wait ended early, and Terminer
                // only kills those that have not exited yet.
                Terminer(processus, observee, logger);
            }

            return interfaces.Count;
        }
        finally
        {
            foreach (var (processus, _) in interfaces)
            {
                processus.Dispose();
            }
        }
    }

    /// <summary>Une interface candidate, lue une seule fois. <see langword="null"/> = à ignorer.</summary>
    private static InterfaceObservee? Observer(Process processus, ILogger logger)
    {
        int session;
        try
        {
            session = processus.SessionId;
        }
        catch (Exception ex) when (ex is InvalidOperationException or Win32Exception)
        {
            return null; // s'est arrêté entre l'énumération et la lecture
        }

        SecurityIdentifier sid = LectureProprietaire.LireSid(processus.Id);
        // Only Systeme and Illisible are rejected, and any other classification counts as an
        // interface to close.
        switch (LectureProprietaire.Classer(sid))
        {
            case ProprietaireProcessus.Systeme:
                return null; // un processus du système n'est pas une interface à fermer
            case ProprietaireProcessus.Illisible:
                logger.LogWarning("Mise à jour : propriétaire du processus {Pid} (session {Session}) illisible, laissé en place.", processus.Id, session);
                return null;
        }

        // Toujours le SID lui-même, le nom de compte n'est qu'un libellé.
        return new InterfaceObservee(processus.Id, session, sid.Value!, NomCompte(sid));
    }

    private static string? NomCompte(SecurityIdentifier sid)
    {
        try
        {
            return sid.Translate(typeof(NTAccount)).Value;
        }
        catch (Exception ex) when (ex is IdentityNotMappedException or SystemException)
        {
            // A missing account name only loses the label, because the SID is still recorded.
            return null;
        }
    }

    /// <summary>
    /// Fichier de relance pour la session concernée, fichier temporaire puis renommage :
    /// un lecteur qui le lit entretemps ne verra jamais un document coupé.
    /// </summary>
    private static void EcrireRelance(string dossierEtat, RelanceInterface relance, ILogger logger)
    {
        try
        {
            Directory.CreateDirectory(dossierEtat);
            string chemin = Path.Combine(dossierEtat, ContratLocalMiseAJour.NomFichierRelanceInterface(relance.Session));
            string temporaire = chemin + ".tmp";
            File.WriteAllText(temporaire, JsonSerializer.Serialize(relance, Json));
            // The overwrite replaces an earlier note for the same session, so the latest target
            // version wins.
            File.Move(temporaire, chemin, overwrite: true);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // non bloquant
            logger.LogWarning("Mise à jour : relance de l'interface de la session {Session} non notée : {Message}", relance.Session, ex.Message);
        }
    }

    private static void Terminer(Process processus, InterfaceObservee observee, ILogger logger)
    {
        try
        {
            if (processus.HasExited)
            {
                logger.LogInformation("Mise à jour : interface pid {Pid} (session {Session}) fermée d'elle-même.", observee.Pid, observee.Session);
                return;
            }

            // Kill without arguments ends this process only, not its children.
            processus.Kill();
            logger.LogInformation("Mise à jour : interface pid {Pid} (session {Session}) terminée de force après {Delai} s.", observee.Pid, observee.Session, ContratLocalMiseAJour.DelaiFermetureInterfaces.TotalSeconds);
        }
        catch (Exception ex) when (ex is InvalidOperationException or Win32Exception or NotSupportedException)
        {
            logger.LogWarning("Mise à jour : terminaison de l'interface pid {Pid} (session {Session}) impossible : {Message}", observee.Pid, observee.Session, ex.Message);
        }
    }
}
