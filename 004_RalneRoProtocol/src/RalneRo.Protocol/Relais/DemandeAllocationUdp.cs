using System.Text.Json.Serialization;

namespace RalneRo.Protocol.Relais;

/// <summary>
/// Demande d'allocation UDP envoyée par un client au relais attaché, en JSON (NAT traversal). Le relais répond en
/// <see cref="AllocationUdpReponse"/> ; ce message passe par la signalisation TLS existante.
/// <para>
/// <paramref name="Session"/>, lorsqu'il est présent, identifie la session hôte/contrôleur à l'égard de laquelle le demandeur se
/// déclare hôte ou contrôleur : le relais rattache alors les deux flux UDP de cette session (les jetons croisés qui ouvrent le
/// relais direct).
/// </para>
/// </summary>
public sealed record DemandeAllocationUdp(
    [property: JsonPropertyName("machineId")] string MachineId,
    [property: JsonPropertyName("session")] int? Session = null);
