namespace RalneRo.Host.Session.Identity;

/// <summary>
/// État persistant de l'hôte (CDC §9), écrit dans <c>state.json</c> du dossier d'état.
/// Les secrets n'y figurent que protégés (DPAPI sous Windows, fichier de clé ailleurs,
/// voir <see cref="IProtectionSecretsHote"/>). Propriétés en <c>init</c> : les
/// modifications passent par <c>with</c> (<see cref="HostIdentity.Modifier"/>).
/// </summary>
public sealed record HostState
{
    /// <summary>Identifiant machine : 9 chiffres ASCII.</summary>
    public string MachineId { get; init; } = "";

    /// <summary>Clé publique X25519 brute (32 octets), en base64.</summary>
    public string MachineKeyPub { get; init; } = "";

    /// <summary>Clé privée X25519 en PKCS#8, protégée.</summary>
    public string? MachineKeyPriveDpapi { get; init; }

    /// <summary>Mot de passe fixe, protégé ; <c>null</c> sans mot de passe fixe.</summary>
    public string? MotDePasseDpapi { get; init; }

    /// <summary>Clé personnelle SteamGridDB, protégée.</summary>
    public string? CleSteamGridDbDpapi { get; init; }

    /// <summary>Jeton de télémétrie reçu à l'inscription, protégé.</summary>
    public string? JetonTelemetrieDpapi { get; init; }

    /// <summary>Relais personnalisé ; <c>null</c> pour le relais officiel.</summary>
    public string? ServeurUrl { get; init; }

    /// <summary>Nom affiché de la machine.</summary>
    public string MachineName { get; init; } = "";

    /// <summary>Moniteur capturé.</summary>
    public int IndexMoniteur { get; init; }

    /// <summary>Encodeur vidéo préféré ; <c>null</c> = automatique.</summary>
    public string? EncodeurVideo { get; init; }

    public bool PressePapiers { get; init; } = true;
    public bool PartageSon { get; init; } = true;
    public bool Tunnels { get; init; } = true;
    public bool TransfertFichiers { get; init; } = true;
    public bool ModeSalon { get; init; } = true;

    /// <summary>Résolution assortie du Mode Salon ; <c>false</c> par défaut.</summary>
    public bool SalonResolutionAssortie { get; init; }

    public bool ConnexionDirecte { get; init; } = true;
    public bool ChiffrerVideoDirecte { get; init; } = true;
    public bool Manette { get; init; } = true;
    public bool Micro { get; init; } = true;

    /// <summary>Sortie audio du micro du contrôleur ; <c>null</c> = automatique.</summary>
    public string? SortieMicro { get; init; }

    /// <summary>Rapports d'erreur envoyés au serveur ; désactivés tant que l'utilisateur ne les accepte pas.</summary>
    public bool Telemetrie { get; init; }
    public bool TelemetrieJournal { get; init; }

    public bool DecouverteLocale { get; init; } = true;
    public bool AccesLocal { get; init; } = true;
    public bool ReduireBarreSysteme { get; init; } = true;

    /// <summary>Lu aussi par le service (<c>majAuto</c>) : voulue sauf si <c>false</c>.</summary>
    public bool MajAuto { get; init; } = true;

    /// <summary>Lu aussi par le service (<c>optimisationGpu</c>) : voulue sauf si <c>false</c>.</summary>
    public bool OptimisationGpu { get; init; } = true;
}
