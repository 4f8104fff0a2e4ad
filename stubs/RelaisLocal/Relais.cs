using System.Collections.Concurrent;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text;
using RalneRo.Protocol;
using RalneRo.Protocol.Control;

namespace RalneRo.Stubs.RelaisLocal;

/// <summary>
/// L'état du relais : un agent par machine et session, les viewers qui le visent, les jetons
/// viewer et le profil de chaque machine vue. Le routage suit celui du serveur local de l'hôte
/// (ServeurLocal) et de sa liaison (LiaisonAgent).
/// </summary>
internal sealed class Relais
{
    /// <summary>Durée de vie d'un jeton viewer.</summary>
    private static readonly TimeSpan DureeJeton = TimeSpan.FromSeconds(30);

    private readonly ILogger _logger;
    private readonly Lock _verrou = new();
    private readonly ConcurrentDictionary<string, (string MachineId, DateTime Expire)> _jetons = new(StringComparer.Ordinal);
    private readonly Dictionary<string, Connexion> _agents = new(StringComparer.Ordinal);
    private readonly Dictionary<string, Connexion> _viewers = new(StringComparer.Ordinal);
    private readonly Dictionary<string, Machine> _machines = new(StringComparer.Ordinal);

    public Relais(ILogger logger) => _logger = logger;

    /// <summary>Ce que l'agent a dit de sa machine (hello, bureau, écrans) et ses dernières traces.</summary>
    private sealed class Machine
    {
        public HelloAgentMessage Hello = new();
        public DesktopKind Bureau;
        public IReadOnlyList<MonitorInfo> Ecrans = [];
        public DateTimeOffset? DerniereActivite;
        public DateTimeOffset? DerniereVue;
        public DateTimeOffset? DerniereFrame;
    }

    private static string Cle(string machineId, int? session) => session is { } n ? machineId + "/" + n : machineId;

    public string NouveauJeton(string machineId)
    {
        var maintenant = DateTime.UtcNow;
        foreach (var (cle, (_, expire)) in _jetons)
            if (expire <= maintenant)
                _jetons.TryRemove(cle, out _);
        var jeton = Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(16));
        _jetons[jeton] = (machineId, maintenant + DureeJeton);
        return jeton;
    }

    /// <summary>Le profil lu par les contrôleurs ; null pour une machine jamais vue.</summary>
    public object? Profil(string machineId)
    {
        using (_verrou.EnterScope())
        {
            if (!_machines.TryGetValue(machineId, out var m))
                return null;
            var enLigne = _agents.Values.Any(a => a.MachineId == machineId);
            return new
            {
                machineId,
                name = m.Hello.Name,
                version = m.Hello.Version,
                os = m.Hello.Os,
                online = enLigne,
                monitorsCount = m.Ecrans.Count,
                controllers = _viewers.Values.Count(v => v.MachineId == machineId),
                lastActivity = m.DerniereActivite,
                derniereVue = enLigne ? DateTimeOffset.UtcNow : m.DerniereVue,
                derniereFrameRecue = m.DerniereFrame,
                memeReseau = false,
            };
        }
    }

    // ------------------------------------------------------------------
    // Agent
    // ------------------------------------------------------------------

    public async Task ServirAgentAsync(WebSocket socket, string machineId, int? session, CancellationToken ct)
    {
        var agent = new Connexion(socket, machineId, Cle(machineId, session), viewerId: null);
        var pompe = agent.PomperAsync(ct);
        var tampon = new byte[64 * 1024];
        try
        {
            while (await agent.LireAsync(tampon, ct) is { } recu)
            {
                if (recu.Type == WebSocketMessageType.Text)
                    TexteAgent(agent, recu.Contenu);
                else
                    BinaireAgent(agent, recu.Contenu);
            }
        }
        catch (Exception ex) when (ex is WebSocketException or IOException or OperationCanceledException) { }
        finally
        {
            DetacherAgent(agent);
            agent.Fermer((int)WebSocketCloseStatus.NormalClosure, "");
            await pompe;
        }
    }

    private void TexteAgent(Connexion agent, byte[] contenu)
    {
        // Un texte illisible ici est relayé tel quel, comme un type inconnu.
        ControlJson.TryParse(Encoding.UTF8.GetString(contenu), out var message);
        switch (message)
        {
            case HelloAgentMessage hello:
                AttacherAgent(agent, hello);
                return;
            // Adressés au relais, pas aux viewers : sans relais UDP, la demande est refusée.
            case RelaisUdpDemandeMessage:
                agent.EnvoyerTexte(ControlJson.Serialize(new ErrorMessage
                {
                    Code = ControlTypes.ErrorUdpUnavailable,
                    Message = "Pas de relais UDP sur ce serveur",
                }));
                return;
            case RouteSessionMessage:
                return;
        }

        using (_verrou.EnterScope())
        {
            if (!EstActif(agent))
                return;
            var machine = _machines[agent.MachineId];
            if (message is DesktopChangedMessage bureau)
                machine.Bureau = bureau.DesktopId;
            else if (message is MonitorsEventMessage ecrans)
                machine.Ecrans = ecrans.Monitors;
        }

        // Comme LiaisonAgent : l'accusé E2E et les candidats nommés vont à leur viewer, le reste à tous.
        var vise = message switch
        {
            E2EAckMessage ack => ack.ViewerId,
            CandidatsMessage candidats => candidats.ViewerId,
            _ => null,
        };
        if (vise is null)
            Diffuser(agent, WebSocketMessageType.Text, contenu);
        else
            VersViewer(agent, vise, WebSocketMessageType.Text, contenu);
    }

    private void BinaireAgent(Connexion agent, byte[] trame)
    {
        using (_verrou.EnterScope())
        {
            if (!EstActif(agent))
                return;
            _machines[agent.MachineId].DerniereFrame = DateTimeOffset.UtcNow;
        }

        // En-tête de routage retiré : l'enveloppe va au viewer qu'il nomme. Sans en-tête (ancien
        // viewer anonyme), la trame va à tous.
        if (RoutingHeader.TrySplit(trame, out var vise, out var enveloppe))
            VersViewer(agent, vise, WebSocketMessageType.Binary, enveloppe);
        else
            Diffuser(agent, WebSocketMessageType.Binary, trame);
    }

    /// <summary>Le hello de l'agent : il devient l'agent de sa machine et session, l'ancien est remplacé.</summary>
    private void AttacherAgent(Connexion agent, HelloAgentMessage hello)
    {
        Connexion? ancien;
        using (_verrou.EnterScope())
        {
            _agents.TryGetValue(agent.Cle, out ancien);
            _agents[agent.Cle] = agent;
            if (!_machines.TryGetValue(agent.MachineId, out var machine))
                _machines[agent.MachineId] = machine = new Machine();
            machine.Hello = hello;
            machine.Ecrans = hello.Monitors;
            machine.Bureau = DesktopKind.Default;
            machine.DerniereActivite = DateTimeOffset.UtcNow;
        }

        if (ancien is not null && !ReferenceEquals(ancien, agent))
        {
            _logger.LogInformation("Agent {Cle} remplacé par une nouvelle connexion.", agent.Cle);
            ancien.Fermer(FermeturesRelais.AgentRemplace, "Agent remplacé : un autre agent s'est connecté avec le même ID");
        }

        _logger.LogInformation("Agent {Cle} connecté ({Nom}, {Version}, {Os}).", agent.Cle, hello.Name, hello.Version, hello.Os);
        agent.EnvoyerTexte(ControlJson.Serialize(new HelloOkMessage
        {
            MachineId = agent.MachineId,
            Name = hello.Name,
            Online = true,
        }));
        Diffuser(agent, WebSocketMessageType.Text, Encoding.UTF8.GetBytes(ControlJson.Serialize(new AgentJoinedMessage())));
    }

    private void DetacherAgent(Connexion agent)
    {
        using (_verrou.EnterScope())
        {
            if (!EstActif(agent))
                return;
            _agents.Remove(agent.Cle);
            var machine = _machines[agent.MachineId];
            machine.DerniereVue = machine.DerniereActivite = DateTimeOffset.UtcNow;
        }

        _logger.LogInformation("Agent {Cle} parti.", agent.Cle);
        Diffuser(agent, WebSocketMessageType.Text, Encoding.UTF8.GetBytes(ControlJson.Serialize(new AgentLeftMessage())));
    }

    /// <summary>Vrai pour l'agent attaché à sa clé (après son hello, tant qu'il n'est pas remplacé).</summary>
    private bool EstActif(Connexion agent) => _agents.TryGetValue(agent.Cle, out var actif) && ReferenceEquals(actif, agent);

    private void VersViewer(Connexion agent, string viewerId, WebSocketMessageType type, byte[] contenu)
    {
        Connexion? viewer;
        using (_verrou.EnterScope())
        {
            if (!_viewers.TryGetValue(viewerId, out viewer) || viewer.Cle != agent.Cle)
                return;
        }
        viewer.Envoyer(type, contenu);
    }

    private void Diffuser(Connexion agent, WebSocketMessageType type, byte[] contenu)
    {
        Connexion[] viewers;
        using (_verrou.EnterScope())
        {
            viewers = _viewers.Values.Where(v => v.Cle == agent.Cle).ToArray();
        }
        foreach (var viewer in viewers)
            viewer.Envoyer(type, contenu);
    }

    // ------------------------------------------------------------------
    // Viewer
    // ------------------------------------------------------------------

    public async Task ServirViewerAsync(WebSocket socket, string machineId, int? session, string? jeton, CancellationToken ct)
    {
        // Jeton à usage unique, pour cette machine, dans sa durée de vie.
        var jetonValide = jeton is not null
            && _jetons.TryRemove(jeton, out var emis)
            && emis.MachineId == machineId
            && emis.Expire > DateTime.UtcNow;
        if (!jetonValide)
        {
            try
            {
                await socket.CloseOutputAsync(WebSocketCloseStatus.PolicyViolation,
                    "Jeton viewer invalide, expiré ou déjà utilisé", ct);
            }
            catch (Exception ex) when (ex is WebSocketException or IOException or OperationCanceledException) { }
            return;
        }

        var viewer = new Connexion(socket, machineId, Cle(machineId, session),
            "v-" + Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(6)));
        HelloOkMessage helloOk;
        using (_verrou.EnterScope())
        {
            _viewers[viewer.ViewerId!] = viewer;
            _machines.TryGetValue(machineId, out var machine);
            helloOk = new HelloOkMessage
            {
                MachineId = machineId,
                Name = machine?.Hello.Name ?? "",
                ViewerId = viewer.ViewerId!,
                Online = _agents.ContainsKey(viewer.Cle),
                DesktopId = machine?.Bureau ?? DesktopKind.Default,
                Monitors = machine?.Ecrans ?? [],
            };
        }
        _logger.LogInformation("Viewer {Viewer} connecté à {Cle} (agent {Etat}).",
            viewer.ViewerId, viewer.Cle, helloOk.Online ? "en ligne" : "absent");
        viewer.EnvoyerTexte(ControlJson.Serialize(helloOk));

        var pompe = viewer.PomperAsync(ct);
        var tampon = new byte[64 * 1024];
        try
        {
            while (await viewer.LireAsync(tampon, ct) is { } recu)
            {
                if (recu.Type == WebSocketMessageType.Binary)
                {
                    if (recu.Contenu.Length != 0)
                        VersAgent(viewer, WebSocketMessageType.Binary, recu.Contenu);
                }
                else
                {
                    TexteViewer(viewer, recu.Contenu);
                }
            }
        }
        catch (Exception ex) when (ex is WebSocketException or IOException or OperationCanceledException) { }
        finally
        {
            using (_verrou.EnterScope())
            {
                _viewers.Remove(viewer.ViewerId!);
            }
            VersAgent(viewer, WebSocketMessageType.Text,
                Encoding.UTF8.GetBytes(ControlJson.Serialize(new ViewerLeftMessage { ViewerId = viewer.ViewerId })));
            _logger.LogInformation("Viewer {Viewer} parti de {Cle}.", viewer.ViewerId, viewer.Cle);
            viewer.Fermer((int)WebSocketCloseStatus.NormalClosure, "");
            await pompe;
        }
    }

    /// <summary>Comme ServeurLocal : seuls les messages d'un contrôleur passent, avec son viewerId imposé.</summary>
    private void TexteViewer(Connexion viewer, byte[] contenu)
    {
        if (!ControlJson.TryParse(Encoding.UTF8.GetString(contenu), out var message) || message is null)
            return;

        ControlMessage? relaye = message switch
        {
            E2EOfferMessage offre => offre with { ViewerId = viewer.ViewerId },
            E2EConfirmMessage confirme => confirme with { ViewerId = viewer.ViewerId },
            RequestKeyframeMessage demande => demande with { ViewerId = viewer.ViewerId! },
            DecodeursMessage decodeurs => decodeurs with { ViewerId = viewer.ViewerId },
            CandidatsMessage candidats => candidats with { ViewerId = viewer.ViewerId },
            _ => null,
        };
        if (relaye is not null
            && !VersAgent(viewer, WebSocketMessageType.Text, Encoding.UTF8.GetBytes(ControlJson.Serialize(relaye)))
            && message is E2EOfferMessage or E2EConfirmMessage)
        {
            viewer.EnvoyerTexte(ControlJson.Serialize(new ErrorMessage
            {
                Code = ControlTypes.ErrorNoAgent,
                Message = "Aucun agent connecté sur cette machine",
            }));
        }
    }

    /// <summary>Vers l'agent de la machine et session du viewer ; faux s'il n'y en a pas.</summary>
    private bool VersAgent(Connexion viewer, WebSocketMessageType type, byte[] contenu)
    {
        Connexion? agent;
        using (_verrou.EnterScope())
        {
            if (!_agents.TryGetValue(viewer.Cle, out agent))
                return false;
            _machines[agent.MachineId].DerniereActivite = DateTimeOffset.UtcNow;
        }
        agent.Envoyer(type, contenu);
        return true;
    }
}
