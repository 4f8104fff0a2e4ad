namespace RalneRo.Host.Session.Attache;

using Microsoft.Extensions.Logging;
using RalneRo.Protocol.Relais;

/// <summary>Options de l'<see cref="AttacheRelais"/> : dossier d'état, session secondaire, et les points
/// d'injection (horloge, aléa, téléchargement de la liste, clés, sondes) que les tests remplacent.</summary>
public sealed class OptionsAttacheRelais
{
    /// <summary>Dossier d'état de l'hôte (cache de la liste, fichier d'attache).</summary>
    public required string DossierEtat { get; init; }

    /// <summary>Session Windows d'un agent secondaire ; <c>null</c> pour l'agent console.</summary>
    public int? SessionSecondaire { get; init; }

    public TimeProvider? Horloge { get; init; }
    public Func<double>? Alea { get; init; }
    public ILogger? Logger { get; init; }

    /// <summary>Téléchargement de la liste signée ; <c>null</c> = serveur de comptes.</summary>
    public Func<CancellationToken, Task<string?>>? Telecharger { get; init; }

    /// <summary>Clés de vérification de la liste ; <c>null</c> = clés officielles.</summary>
    public IReadOnlyDictionary<string, string>? Cles { get; init; }

    /// <summary>Mesure des relais ; <c>null</c> = sondes UDP et HTTP.</summary>
    public Func<IReadOnlyList<EntreeListeRelais>, CancellationToken, Task<IReadOnlyList<MesureLatence>>>? Sonder { get; init; }

    /// <summary>Période de surveillance ; <c>null</c> = une minute (console), 5 s (secondaire).</summary>
    public TimeSpan? PeriodeSurveillance { get; init; }
}
