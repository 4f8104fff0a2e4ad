using RalneRo.Host.Session.Identity;

namespace RalneRo.Host.Session.Interface;

/// <summary>
/// Enveloppe d'une ligne du canal local entre l'interface et l'agent (un objet JSON par
/// ligne, voir <see cref="ContratInterface"/>). <see cref="T"/> en donne le type
/// (<see cref="TypesMessage"/>), <see cref="M"/> la méthode d'une requête
/// (<see cref="MethodesInterface"/>) ; les autres champs sont nuls quand ils ne servent pas.
/// </summary>
public sealed record MessageInterface
{
    /// <summary>Version du canal, vérifiée à la lecture (<see cref="ContratInterface.Decoder"/>).</summary>
    public int V { get; init; } = ContratInterface.Version;

    public string? T { get; init; }
    public long? Id { get; init; }
    public string? M { get; init; }
    public bool? Ok { get; init; }
    public string? Erreur { get; init; }
    public string? Texte { get; init; }
    public ModificationReglages? Modification { get; init; }
    public FichierEtat? Fichier { get; init; }
    public int? Nombre { get; init; }
    public ExportControleur? Export { get; init; }
    public string? VersionExe { get; init; }
    public string? DossierEtat { get; init; }
    public HostState? Etat { get; init; }
    public InstantaneHote? Instantane { get; init; }
}
