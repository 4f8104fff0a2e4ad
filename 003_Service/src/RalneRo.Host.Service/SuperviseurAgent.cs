using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace RalneRo.Host.Service;

public sealed class SuperviseurAgent : BackgroundService
{
    /// Argument passé à l'agent secondaire (Bureau à distance), suivi du numéro de session.
    public const string ArgumentSession = "--session-windows";

    public static readonly TimeSpan Periode = TimeSpan.FromSeconds(5);

    private readonly ISessionLauncher _lanceur;
    private readonly ILogger<SuperviseurAgent> _logger;
    // PID d'agent → true si l'instance a été lancée comme agent secondaire.
    private readonly Dictionary<int, bool> _rolesLances = new();
    // Dernier état signalé par session, pour n'écrire que les transitions :
    // un poste sans session active ne doit pas inonder le journal.
    private readonly Dictionary<int, string> _etatsSignales = new();

    public SuperviseurAgent(ISessionLauncher lanceur, ILogger<SuperviseurAgent> logger)
    {
        _lanceur = lanceur;
        _logger = logger;
    }

    protected override async Task ExecuteAsync(CancellationToken ct)
    {
        _logger.LogInformation(
            "Superviseur d'agent démarré (période {Periode}, agent attendu : {Agent}).",
            Periode, "RalneRo.Host.Session.exe");
        while (!ct.IsCancellationRequested)
        {
            try
            {
                SuperviserUnCycle();
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                Signaler(-2, "erreur", $"Cycle de supervision en échec : {ex.Message}");
            }
            // Cancellation during the wait ends the loop, so the stop message is still logged.
            try { await Task.Delay(Periode, ct); } catch (OperationCanceledException) { break; }
        }
        _logger.LogInformation("Superviseur d'agent arrêté.");
    }

    // Une fois par cycle, toutes les sessions actives sont lues.
    private void SuperviserUnCycle()
    {
        uint consoleBrute = Win32.WTSGetActiveConsoleSessionId();
        // WTSGetActiveConsoleSessionId returns 0xFFFFFFFF when no session is attached to the
        // physical console. That value becomes -1 so that no real session id can match it.
        int consolePhysique = consoleBrute == uint.MaxValue ? -1 : (int)consoleBrute;
        var cibles = Cibles(
            consolePhysique,
            Win32.EnumererSessions());
        if (cibles.Count == 0)
            Signaler(-1, "sans-session", "Aucune session console ni Bureau à distance active.");

        // Le propriétaire de chaque instance est lu une seule fois : un processus dont
        // la lecture a échoué est compté présent mais jamais terminé. Les processus sont
        // lus même sans session cible : un agent lancé hors de sa session doit quand même
        // être observable.
        var processus = SessionsAvecAgent();
        try
        {
            var observes = processus
                .Select(a => new AgentObserve(a.Id, a.SessionId, LectureProprietaire.Lire(a)))
                .ToList();
            foreach (var orpheline in observes.Where(o => o.Proprietaire == ProprietaireProcessus.Illisible))
                Signaler(
                    -4,
                    $"illisible-{orpheline.Pid}",
                    $"Propriétaire du processus {orpheline.Pid} (session {orpheline.Session}) illisible : " +
                    "compté comme agent présent, jamais terminé.");
            // Les instances disparues perdent leur rôle.
            foreach (var pidDisparu in _rolesLances.Keys.Where(pid => observes.All(o => o.Pid != pid)).ToList())
                _rolesLances.Remove(pidDisparu);

            foreach (var action in Planifier(cibles, observes, _rolesLances))
            {
                switch (action)
                {
                    case ActionAgent.Tuer tuer:
                        // Every Tuer pid comes from observes, which was built from processus, so
                        // First always finds it. The handle is still open because disposal happens
                        // only in the finally block.
                        Tuer(processus.First(a => a.Id == tuer.Pid), tuer.Motif);
                        break;
                    case ActionAgent.Demarrer lancer:
                        Demarrer(lancer.Session, lancer.Secondaire);
                        break;
                }
            }

            foreach (var cible in cibles.Where(c => observes.Any(
                     o => o.Session == c.Session && CompteCommeAgent(o.Proprietaire))))
            {
                Signaler(cible.Session, "actif",
                    $"Agent présent en session {cible.Session}" +
                    $"{(cible.Secondaire ? " (Bureau à distance)" : " (console)")}.");
            }
        }
        finally
        {
            // Every Process handle is released, even when planning or an action throws.
            foreach (var agent in processus)
                agent.Dispose();
        }
    }

    private void Tuer(Process agent, string motif)
    {
        _logger.LogInformation("Agent pid {Pid} en session {Session} : terminaison ({Motif}).",
            agent.Id, agent.SessionId, motif);
        try
        {
            agent.Kill();
            _rolesLances.Remove(agent.Id);
        }
        catch (Exception ex) when (ex is InvalidOperationException or Win32Exception)
        {
            // Déjà sorti, ou accès refusé : le prochain passage réévalue l'état réel.
            _logger.LogWarning(
                "Terminaison de l'agent pid {Pid} impossible : {Erreur}", agent.Id, ex.Message);
        }
    }

    private void Demarrer(int session, bool secondaire)
    {
        string? chemin = CheminAgent.ResoudreCourant();
        if (chemin is null)
        {
            Signaler(-3, "agent-absent",
                "Exécutable d'agent introuvable (RalneRo.Host.Session.exe attendu à côté du service).");
            return;
        }
        try
        {
            // A console agent gets "--agent". A remote desktop agent in session 5 gets "--agent
            // --session-windows 5".
            int pid = _lanceur.DemarrerAgent(session, chemin, secondaire ? $"--agent {ArgumentSession} {session}" : "--agent");
            // The role is recorded by pid so that a later cycle can detect that it no longer
            // matches the session.
            _rolesLances[pid] = secondaire;
            Signaler(session, $"lance-{pid}",
                $"Agent démarré pid {pid} en session {session}" +
                $"{(secondaire ? " (Bureau à distance)" : " (console)")} ({chemin}).");
        }
        catch (LancementAgentException ex)
        {
            // The key contains the error text, so the same refusal on every cycle is logged once,
            // while a different reason is logged again.
            Signaler(session, $"lance-echec-{ex.Message}",
                $"Lancement de l'agent en session {session} refusé : {ex.Message}");
        }
    }

    private static List<Process> SessionsAvecAgent()
    {
        // GetProcessesByName expects the name without its extension.
        string nom = Path.GetFileNameWithoutExtension("RalneRo.Host.Session.exe");
        var agents = new List<Process>();
        foreach (Process candidat in Process.GetProcessesByName(nom))
        {
            try
            {
                // Reading SessionId throws if the process has already exited, which filters out
                // such processes before use.
                _ = candidat.SessionId;
                agents.Add(candidat);   // le propriétaire est lu une seule fois, plus haut
            }
            catch (Exception ex) when (ex is InvalidOperationException or Win32Exception)
            {
                // Terminé entre l'énumération et la lecture.
                candidat.Dispose();
            }
        }
        return agents;
    }

    /// <summary>
    /// Each slot keeps its last key, and a message is written only when the key changes. Real
    /// sessions use their own id as the slot. The negative slots are pseudo-slots: -1 for no
    /// session, -2 for a cycle error, -3 for a missing executable and -4 for an unreadable owner.
    /// </summary>
    private void Signaler(int session, string cle, string message)
    {
        if (_etatsSignales.TryGetValue(session, out string? precedent) && precedent == cle)
            return;
        _etatsSignales[session] = cle;
        _logger.LogInformation("{Etat}", message);
    }

    /// Un processus appartenant à l'utilisateur interactif n'est pas compté comme agent
    /// de la session ; toute autre instance, illisible comprise, l'est.
    internal static bool CompteCommeAgent(ProprietaireProcessus proprietaire) =>
        proprietaire != ProprietaireProcessus.Utilisateur;

    /// Seul un processus possédé par <c>SYSTEM</c> peut être tué : un processus
    /// illisible ou appartenant à quelqu'un d'autre ne l'est jamais.
    internal static bool PeutEtreTue(ProprietaireProcessus proprietaire) =>
        proprietaire == ProprietaireProcessus.Systeme;

    /// Sessions auxquelles un agent doit s'attacher, telles que proposées par le
    /// protocole ; seule une session Bureau à distance est secondaire.
    internal static IReadOnlyList<Cible> Cibles(
        int sessionConsole, IReadOnlyCollection<SessionWindows> sessions)
    {
        var cibles = new List<Cible>(RalneRo.Protocol.SessionsBureau.Proposables(
                sessionConsole,
                sessions.Select(s => new RalneRo.Protocol.EtatSessionWindows(s.Id, s.Active, s.Utilisateur)))
            .Select(p => new Cible(p.Id, p.Genre == RalneRo.Protocol.GenreSession.BureauADistance)));
        return new ReadOnlyCollection<Cible>(cibles);
    }

    /// L'action à mener pour chaque session, isolée du cycle qui les exécute pour se
    /// tester sans appel Win32.
    /// Un agent possédé par <c>SYSTEM</c> dont la session n'est plus une cible est terminé.
    /// Un agent lancé dans un rôle (console ou Bureau à distance) qui ne correspond plus
    /// à sa session est terminé, et un nouveau est démarré.
    /// Seules les instances comptées comme agent pilotent le démarrage : celles de
    /// l'utilisateur interactif sont ignorées ; une instance illisible compte comme
    /// présente mais n'est jamais tuée.
    internal static IReadOnlyList<ActionAgent> Planifier(
        IReadOnlyList<Cible> cibles,
        IReadOnlyCollection<AgentObserve> agents,
        IReadOnlyDictionary<int, bool> rolesLances)
    {
        var actions = new List<ActionAgent>();
        // User-owned instances are dropped first, so they are neither killed nor counted as
        // present.
        agents = new ReadOnlyCollection<AgentObserve>(
            agents.Where(a => CompteCommeAgent(a.Proprietaire)).ToList());

        foreach (var orphelin in agents.Where(
                     a => PeutEtreTue(a.Proprietaire)
                          && cibles.All(c => c.Session != a.Session)))
        {
            actions.Add(new ActionAgent.Tuer(orphelin.Pid, "session plus rejoignable"));
        }

        foreach (var cible in cibles)
        {
            int presents = 0;
            foreach (var agent in agents.Where(a => a.Session == cible.Session))
            {
                // A role mismatch needs a role recorded by this service. An agent with no entry in
                // rolesLances, such as one it did not launch, always counts as present. For
                // example, an agent started as secondary in session 3 is killed once 3 becomes the
                // console, and because presents stays 0, Demarrer(3, false) follows in the same
                // plan.
                if (PeutEtreTue(agent.Proprietaire)
                    && rolesLances.TryGetValue(agent.Pid, out bool secondaire)
                    && secondaire != cible.Secondaire)
                {
                    actions.Add(new ActionAgent.Tuer(agent.Pid,
                        cible.Secondaire ? "la session n'est plus la console" : "la session est devenue la console"));
                }
                else
                {
                    presents++;
                }
            }
            if (presents == 0)
                actions.Add(new ActionAgent.Demarrer(cible.Session, cible.Secondaire));
        }
        return actions;
    }

    /// `Secondaire` n'est vrai que pour un Bureau à distance : il sert à terminer un agent
    /// dont le rôle ne correspond plus à sa session.
    internal readonly record struct Cible(int Session, bool Secondaire);

    /// Le propriétaire vaut <c>SYSTEM</c> par défaut.
    internal readonly record struct AgentObserve(
        int Pid, int Session, ProprietaireProcessus Proprietaire = ProprietaireProcessus.Systeme);

    internal abstract record ActionAgent
    {
        public sealed record Demarrer(int Session, bool Secondaire) : ActionAgent;
        public sealed record Tuer(int Pid, string Motif) : ActionAgent;
    }
}
