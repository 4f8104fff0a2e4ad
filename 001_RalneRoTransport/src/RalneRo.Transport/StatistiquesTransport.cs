/*
 * Declares two immutable value records: a rebuilt video message carrying how many frames were lost
 * before it, and a snapshot of transport counters.
 */
namespace RalneRo.Transport;

/// <summary>Message vidéo complet reconstruit par le transport.</summary>
public readonly record struct MessageVideo(byte[] Charge, int ImagesPerduesAvant);

/// <summary>
/// Rtt is nullable so it can be absent, and the last six counters default to zero when callers omit
/// them.
/// </summary>
public readonly record struct StatistiquesTransport(
    TimeSpan? Rtt, double PerteEntrante, double PerteSortante,
    long DatagrammesEnvoyes, long DatagrammesRecus, long OctetsEnvoyes, long OctetsRecus,
    long DatagrammesRejetes, long Retransmissions, long ImagesPerdues,
    long ImagesJeteesEnvoi, long MessagesNonFiablesPerdus,
    long FragmentsRepares = 0, long ParitesEnvoyees = 0,
    long DatagrammesClairsEnvoyes = 0, long DatagrammesClairsRecus = 0,
    long RetransmissionsEntrees = 0, long MessagesEntreesEnvoyes = 0);
