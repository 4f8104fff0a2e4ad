/*
 * State and counters are positional fields; the running total and last incident are optional init
 * properties that default to 0 and null.
 */
namespace RalneRo.Controller.Client.Tunnels;

/// <summary>Photographie d'un tunnel à un instant t.</summary>
public sealed record InstantaneTunnel(uint Id, DefinitionTunnel Definition, string Etat, bool Actif, ushort PortEffectif, int Connexions, long OctetsEnvoyes, long OctetsRecus)
{
    public long ConnexionsTotales { get; init; }
    public string? DernierIncident { get; init; }
}
