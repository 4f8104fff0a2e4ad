namespace RalneRo.Transport;

/// <summary>Paramètres du transport.</summary>
public sealed record OptionsTransport
{
    /// <summary>Intervalle entre battements.</summary>
    public TimeSpan IntervalleBattement { get; init; } = TimeSpan.FromSeconds(1);

    /// <summary>Délai d'absence au-delà duquel l'homologue est déclaré mort.</summary>
    public TimeSpan DelaiMort { get; init; } = TimeSpan.FromSeconds(3);

    /// <summary>Délai d'attente d'un morceau manquant d'une image avant abandon.</summary>
    public TimeSpan DelaiImageIncomplete { get; init; } = TimeSpan.FromMilliseconds(100);

    /// <summary>Délai d'attente d'un fragment manquant d'un message non fiable avant abandon.</summary>
    public TimeSpan DelaiMessageNonFiable { get; init; } = TimeSpan.FromMilliseconds(200);

    /// <summary>Délai de temporisation avant acquittement séparé.</summary>
    public TimeSpan DelaiAccuse { get; init; } = TimeSpan.FromMilliseconds(10);

    /// <summary>Période de l'entretien.</summary>
    public TimeSpan PeriodeEntretien { get; init; } = TimeSpan.FromMilliseconds(10);

    /// <summary>Fenêtre maximale du fiable (nombre de segments).</summary>
    public int FenetreFiable { get; init; } = 512;

    /// <summary>Nombre maximal de retransmissions d'un segment.</summary>
    public int MaxRetransmissions { get; init; } = 50;

    /// <summary>Taille maximale d'un message fiable.</summary>
    public long MaxOctetsFileFiable { get; init; } = 16 * 1024 * 1024;

    /// <summary>Taille maximale d'une image reçue.</summary>
    public long MaxOctetsFileVideo { get; init; } = 2 * 1024 * 1024;

    /// <summary>Taille maximale d'un message non fiable reçu.</summary>
    public long MaxOctetsFileNonFiable { get; init; } = 512 * 1024;

    /// <summary>Nombre maximal d'images en cours de réception.</summary>
    public int MaxImagesEnCours { get; init; } = 32;

    /// <summary>Octets maximaux cumulés en cours de réassemblage vidéo.</summary>
    public long MaxOctetsReassemblageVideo { get; init; } = 32L * 1024 * 1024;

    /// <summary>Capacité des canaux de réception vidéo.</summary>
    public int CapaciteReceptionVideo { get; init; } = 8;

    /// <summary>Capacité du canal de réception non fiable.</summary>
    public int CapaciteReceptionNonFiable { get; init; } = 256;

    /// <summary>Capacité de la file reçue fiable par canal logique (contrepression).</summary>
    public int CapaciteReceptionFiable { get; init; } = 1024;

    /// <summary>Groupe de parité fixé (null : parité par taux).</summary>
    public int? GroupeParite { get; init; }

    /// <summary>Débit de lissage maximal en octets par seconde (0 : émission sans attente).</summary>
    public long DebitLissage { get; init; }

    /// <summary>
    /// Checks only the window, the three delays and the four capacities. The other delays and the
    /// size limits are accepted as given.
    /// </summary>
    internal void Valider()
    {
        // The window must be between 64 and 512 segments; the default of 512 sits on the upper
        // bound.
        if (FenetreFiable is < 64 or > 512)
        {
            throw new ArgumentOutOfRangeException(nameof(FenetreFiable),
                "FenetreFiable entre 64 et 512.");
        }

        // A zero or negative heartbeat, death or maintenance delay is rejected.
        if (IntervalleBattement <= TimeSpan.Zero || DelaiMort <= TimeSpan.Zero
            || PeriodeEntretien <= TimeSpan.Zero)
        {
            // The exception names IntervalleBattement even when DelaiMort or PeriodeEntretien is
            // the value out of range.
            throw new ArgumentOutOfRangeException(nameof(IntervalleBattement),
                "Délais strictement positifs.");
        }

        // Each reception channel and the image count need room for at least one item.
        if (CapaciteReceptionVideo < 1 || CapaciteReceptionNonFiable < 1
            || CapaciteReceptionFiable < 1 || MaxImagesEnCours < 1)
        {
            // The exception names CapaciteReceptionVideo whichever of the four capacities failed.
            throw new ArgumentOutOfRangeException(nameof(CapaciteReceptionVideo),
                "Capacités d'au moins 1.");
        }
    }
}
