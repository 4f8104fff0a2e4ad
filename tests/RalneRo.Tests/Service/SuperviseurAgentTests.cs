using RalneRo.Host.Service;
using Xunit;
using static RalneRo.Host.Service.SuperviseurAgent;

namespace RalneRo.Tests.Service;

public class SuperviseurAgentTests
{
    [Fact]
    public void Planifier_demarre_console_et_bureau_a_distance_tue_l_orphelin_garde_l_agent_present()
    {
        // Console 1, Bureau à distance 3 (actif, ouvert), session 4 déconnectée : deux cibles.
        var cibles = Cibles(1, [new SessionWindows(1, true, "alice"), new SessionWindows(3, true, "bob"),
            new SessionWindows(4, false, "carol")]);
        Assert.Equal([new Cible(1, false), new Cible(3, true)], cibles);

        var sansAgent = Planifier(cibles, [], new Dictionary<int, bool>());
        Assert.Equal<ActionAgent>([new ActionAgent.Demarrer(1, false), new ActionAgent.Demarrer(3, true)], sansAgent);

        var actions = Planifier(cibles,
        [
            new AgentObserve(10, 1),                                        // agent déjà là en console
            new AgentObserve(20, 7),                                        // orphelin SYSTEM
            new AgentObserve(30, 3, ProprietaireProcessus.Utilisateur),     // interface de bob : pas un agent
            new AgentObserve(40, 8, ProprietaireProcessus.Illisible),       // illisible : jamais tué
        ], new Dictionary<int, bool>());
        Assert.Equal<ActionAgent>(
            [new ActionAgent.Tuer(20, "session plus rejoignable"), new ActionAgent.Demarrer(3, true)], actions);
    }

    [Fact]
    public void Planifier_remplace_un_agent_dont_le_role_ne_correspond_plus()
    {
        // L'agent 10 a été lancé en Bureau à distance ; sa session 1 est devenue la console.
        var actions = Planifier([new Cible(1, false)], [new AgentObserve(10, 1)], new Dictionary<int, bool> { [10] = true });

        Assert.Equal<ActionAgent>(
            [new ActionAgent.Tuer(10, "la session est devenue la console"), new ActionAgent.Demarrer(1, false)], actions);
    }
}
