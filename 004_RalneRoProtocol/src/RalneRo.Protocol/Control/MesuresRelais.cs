namespace RalneRo.Protocol.Control;

/// <summary>
/// Un instantané du relais côté opérateur : ses compteurs cumulés, ses utilisations, et sa
/// charge.
/// </summary>
public sealed record MesuresRelais(
    int Agents,
    int Controleurs,
    int AllocationsUdp,
    long OctetsVersControleurs,
    long OctetsVersAgents,
    long MessagesVersControleurs,
    long MessagesVersAgents,
    long ImagesJetees,
    long AudioJete,
    long DatagrammesJetes,
    long ConnexionsAgents,
    long ConnexionsControleurs,
    long RefusJeton,
    long RefusPlafond,
    long RefusDebit,
    long HandshakesReussis,
    long HandshakesEchoues,
    long Evictions,
    double? HandshakeMedianeMs,
    double? HandshakeP95Ms,
    long UdpDatagrammesRelayes,
    long UdpOctetsRelayes,
    long UdpEchos,
    long UdpJetes,
    double CpuSecondes,
    int MemoireMo,
    int Threads,
    int Coeurs,
    IReadOnlyDictionary<string, int> ControleursParGenre);
