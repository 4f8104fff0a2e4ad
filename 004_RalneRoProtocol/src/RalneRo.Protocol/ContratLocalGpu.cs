/*
 * Shared string constants name the GPU profile state files, the agent executable and the profile,
 * along with the phase strings written to gpu.json, and byte-backed enums for desktop kind, tunnel
 * state and tunnel protocol.
 */
namespace RalneRo.Protocol;

/// <summary>Noms partagés des fichiers d'état du profil GPU.</summary>
public static class ContratLocalGpu
{
    /// <summary>Nom du champ de réglage de l'optimisation GPU.</summary>
    public const string ChampOptimisationGpu = "optimisationGpu";

    public const string NomFichierEtat = "gpu.json";
    public const string NomFichierMemoire = "gpu-nvidia.json";
    public const string ExecutableAgent = "ralnero.host.session.exe";
    public const string NomProfil = "RalneRo";
}

/// <summary>
/// Phases de <c>gpu.json</c>.
/// </summary>
public static class PhasesProfilGpu
{
    /// <summary>
    /// Phases are stored as exact strings, so changing one stops it matching gpu.json files already
    /// written.
    /// </summary>
    public const string Inconnu = "inconnu";
    public const string Actif = "actif";
    public const string Desactive = "desactive";
    public const string SansNvidia = "sans-nvidia";
    public const string ReglageUtilisateur = "reglage-utilisateur";
    public const string Erreur = "erreur";
}

public enum DesktopKind : byte
{
    Default = 0,
    Winlogon = 1
}

/// <summary>
/// Values start at 1, so a zero byte matches no named state.
/// </summary>
public enum EtatTunnel : byte
{
    Ouvert = 1,
    Accuse = 2,
    Fin = 3,
    Reinitialise = 4,
    EcouteOuverte = 5,
    EcouteFermee = 6
}

public enum ProtocoleTunnel : byte
{
    Tcp = 1,
    Udp = 2
}
