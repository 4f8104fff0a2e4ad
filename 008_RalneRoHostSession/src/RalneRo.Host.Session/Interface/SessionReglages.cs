using System.Collections.Generic;

namespace RalneRo.Host.Session.Interface
{
    /// <summary>
    /// Régulation instantanée envoyée par le contrôleur. Vide (Fps=0 …) tant que le contrôleur n’a rien envoyé.
    /// </summary>
    public sealed record InstantaneRegulation(
        int Fps,
        int Qualite,
        int Scale,
        bool QualiteAuto,
        bool FpsAuto,
        int CibleDebitKoParSeconde)
    {
        /// <summary>État « vide » — <c>Fps = 0</c> marque qu’aucune régulation n’a encore été reçue.</summary>
        public static InstantaneRegulation Vide { get; } =
            new(0, 0, 0, true, true, 0);
    }

    /// <summary>
    /// Payload d’« appliquer les réglages » — il ne contient que les champs qui ont changé
    /// (les autres restent nuls = on ne touche pas).
    /// </summary>
    public sealed record ModificationReglages
    {
        /// <summary>
        /// Null means leave the setting as it is, so false on a bool? field is an explicit change,
        /// not an omission.
        /// </summary>
        public string? ServeurUrl { get; init; }
        public bool? ReduireBarreSysteme { get; init; }
        public string? MachineName { get; init; }
        public string? EncodeurVideo { get; init; }
        public bool? PressePapiers { get; init; }
        public bool? TransfertFichiers { get; init; }
        public bool? Tunnels { get; init; }
        public bool? ModeSalon { get; init; }
        public bool? SalonResolutionAssortie { get; init; }

        // ── Connexion directe / réseau local ──
        public bool? ConnexionDirecte { get; init; }
        public bool? DecouverteLocale { get; init; }
        public bool? AccesLocal { get; init; }
        public bool? ChiffrerVideoDirecte { get; init; }
        public bool? Manette { get; init; }
        public bool? Micro { get; init; }
        /// <summary>Périphérique audio de SORTIE utilisé pour le son partagé (null = automatique).</summary>
        public string? SortieMicro { get; init; }
        /// <summary>
        /// true quand <see cref="SortieMicro"/> est un CHANGEMENT explicite et non une
        /// simple synchronisation de l’état au démarrage.
        /// </summary>
        public bool ChangerSortieMicro { get; init; }
        /// <summary>
        /// Unlike SortieMicro, where null already means the automatic device and so needs
        /// ChangerSortieMicro beside it, these flags need no marker: null can only mean unchanged.
        /// </summary>
        public bool? PartageSon { get; init; }
        public bool? OptimisationGpu { get; init; }
        public bool? MajAuto { get; init; }

        // ── Télémétrie d’ERREURS ────────────────────────────
        /// <summary>true = on envoie les rapports d’erreur. false = tout s’arrête.</summary>
        public bool? Telemetrie { get; init; }

        /// <summary>Écrire aussi les erreurs dans un journal local (diagnostic).</summary>
        public bool? TelemetrieJournal { get; init; }
    }

    /// <summary>Export du profil utilisateur, sous forme de fichiers nommés.</summary>
    public sealed record ExportControleur(IReadOnlyDictionary<string, string> Fichiers);
}
