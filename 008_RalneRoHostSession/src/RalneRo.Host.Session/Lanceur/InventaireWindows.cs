using RalneRo.Host.Session.Lanceur.Sources;
using Microsoft.Extensions.Logging;
using Microsoft.Win32;
using System.IO;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Security.Principal;

namespace RalneRo.Host.Session.Lanceur;

[SupportedOSPlatform("windows")]
public static class InventaireWindows
{
    /// <summary>
    /// Les sources de jeux reconnues sur cette machine, dans l'ordre où
    /// l'inventaire les consulte.
    /// </summary>
    public static IReadOnlyList<IInventaireJeux> Sources()
    {
        var steam = DossierSteam();
        var sources = new List<IInventaireJeux>
        {
            // Le bureau, et Steam Big Picture si Steam est présent.
            new SourceSpeciale(() => steam is not null && Directory.Exists(steam)),
        };
        if (steam is not null)
        {
            sources.Add(new SourceSteam(steam));
        }
        // Epic lit un dossier de manifestes plutôt que le registre.
        // Absent = liste vide.
        sources.Add(new SourceEpic(DossierManifestesEpic()));
        sources.Add(new SourceGog(RegistreGog.Lire));
        sources.Add(new SourceXbox(PaquetsXboxWindows.Lire));
        sources.Add(new SourceEa(RegistreDesinstallation.Lire, RegistreEa.Resoudre));
        sources.Add(new SourceUbisoft(RegistreUbisoft.Lire));
        sources.Add(new SourceBattleNet(RegistreDesinstallation.Lire));
        if (steam is not null)
        {
            // Après Epic et GOG : les raccourcis recouvrent bien des titres
            // déjà récupérés, et la dédoublonnation garde la première fiche.
            sources.Add(new SourceRaccourcisSteam(steam));
        }
        return sources;
    }

    /// <summary>
    /// Le dossier Steam, depuis la ruche de la session courante lorsque le
    /// service y tourne sous SYSTEM, puis depuis le registre de la machine.
    /// </summary>
    public static string? DossierSteam()
    {
        string? chemin = null;
        try
        {
            using (var utilisateur = OuvrirRucheUtilisateur(@"Software\Valve\Steam"))
            {
                chemin = utilisateur?.GetValue("SteamPath") as string;
                if (string.IsNullOrWhiteSpace(chemin) || !Directory.Exists(chemin))
                {
                    using var machine = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\WOW6432Node\Valve\Steam")
                        ?? Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Valve\Steam");
                    chemin = machine?.GetValue("InstallPath") as string;
                }
            }
        }
        catch (Exception e)
            when (e is System.Security.SecurityException or UnauthorizedAccessException or IOException)
        {
            return null;
        }
        return string.IsNullOrWhiteSpace(chemin) || !Directory.Exists(chemin)
            ? null
            : Path.GetFullPath(chemin);
    }

    /// <summary>
    /// Le dossier des manifestes Epic : d'abord la valeur posée par le
    /// lanceur (qui connaît son propre chemin), puis l'emplacement par
    /// défaut.
    /// </summary>
    public static string DossierManifestesEpic()
    {
        try
        {
            using var machine = Registry.LocalMachine
                .OpenSubKey(@"SOFTWARE\WOW6432Node\Epic Games\EpicGamesLauncher");
            var rangement = machine?.GetValue("AppDataPath") as string;
            if (!string.IsNullOrWhiteSpace(rangement))
            {
                return Path.Combine(rangement, "Manifests");
            }
        }
        catch (Exception e)
            when (e is System.Security.SecurityException or UnauthorizedAccessException or IOException)
        {
            // Repli sur l'emplacement par défaut.
        }

        return Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
            "Epic", "EpicGamesLauncher", "Data", "Manifests");
    }

    /// <summary>
    /// Ruche de l'utilisateur CONNECTÉ à l'heure de l'appel. Sous SYSTEM,
    /// <c>HKEY_CURRENT_USER</c> est la ruche du service, pas celle de
    /// l'utilisateur : on passe alors par <c>HKEY_USERS</c> et la SID de la
    /// session. Hors SYSTEM, on retombe sur <c>HKEY_CURRENT_USER</c>.
    /// </summary>
    internal static RegistryKey? OuvrirRucheUtilisateur(string sousCle)
    {
        using var identite = WindowsIdentity.GetCurrent();
        if (identite.User?.IsWellKnown(WellKnownSidType.LocalSystemSid) != true)
        {
            return Registry.CurrentUser.OpenSubKey(sousCle);
        }
        var sid = SidUtilisateurSession();
        return sid is null ? null : Registry.Users.OpenSubKey($@"{sid}\{sousCle}");
    }

    /// <summary>
    /// Comme <see cref="OuvrirRucheUtilisateur"/>, mais pour une clé sous
    /// <c>Software\Classes</c> : si elle manque dans la ruche de
    /// l'utilisateur, on la cherche dans sa ruche <c>_Classes</c>.
    /// </summary>
    internal static RegistryKey? OuvrirClassesUtilisateur(string sousCle)
    {
        if (!sousCle.StartsWith(@"Software\Classes\", StringComparison.OrdinalIgnoreCase))
        {
            return OuvrirRucheUtilisateur(sousCle);
        }
        using var identite = WindowsIdentity.GetCurrent();
        if (identite.User?.IsWellKnown(WellKnownSidType.LocalSystemSid) != true)
        {
            return Registry.CurrentUser.OpenSubKey(sousCle);
        }
        var sid = SidUtilisateurSession();
        if (sid is null)
        {
            return null;
        }
        return Registry.Users.OpenSubKey($@"{sid}\{sousCle}")
            ?? Registry.Users.OpenSubKey($@"{sid}_Classes\{sousCle[@"Software\Classes\".Length..]}");
    }

    // Fonctions Windows servant uniquement à relire la SID de l'utilisateur
    // de la session interactive.
    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool ProcessIdToSessionId(uint processId, out uint sessionId);

    [DllImport("wtsapi32.dll", SetLastError = true)]
    private static extern bool WTSQueryUserToken(uint session, out nint jeton);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool CloseHandle(nint handle);

    private static string? SidUtilisateurSession()
    {
        if (!ProcessIdToSessionId((uint)Environment.ProcessId, out var session)
            || !WTSQueryUserToken(session, out var jeton))
        {
            return null;
        }
        try
        {
            using var identite = new WindowsIdentity(jeton);
            return identite.User?.Value;
        }
        finally
        {
            _ = CloseHandle(jeton);
        }
    }
}
