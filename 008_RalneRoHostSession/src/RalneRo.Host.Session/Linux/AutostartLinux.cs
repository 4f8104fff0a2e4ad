namespace RalneRo.Host.Session.Linux;

/// <summary>
/// Fichier <c>.desktop</c> d'autodémarrage de l'hôte via XDG Autostart
/// (<c>~/.config/autostart/ralnero.desktop</c>) ; <c>Hidden=true</c> le désactive
/// tout en le gardant pour la prochaine activation.
///
/// Quand une source système existe sous <c>/etc/xdg/autostart/</c>,
/// l'activation retire simplement le fichier utilisateur du même nom ;
/// la désactivation écrit un fichier utilisateur masqué, qui prend le pas
/// sur la source système.
/// </summary>
internal static class AutostartLinux
{
    /// <summary>Nom du fichier <c>.desktop</c> sous <c>~/.config/autostart/</c>.</summary>
    public const string NomFichier = "ralnero.desktop";

    /// <summary>Source d'autodémarrage déposée par les paquets système.</summary>
    public const string FichierSysteme = "/etc/xdg/autostart/ralnero.desktop";

    /// <summary>Chemin du fichier d'autodémarrage utilisateur ; respecte <c>$XDG_CONFIG_HOME</c>.</summary>
    public static string FichierUtilisateur
    {
        get
        {
            string? configHome = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");
            // A blank or whitespace-only XDG_CONFIG_HOME counts as unset, so the path falls back
            // to ~/.config and is never built from an empty base.
            if (string.IsNullOrWhiteSpace(configHome))
            {
                configHome = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".config");
            }

            return Path.Combine(configHome, "autostart", NomFichier);
        }
    }

    public static bool EstActive()
    {
        string fichier = FichierUtilisateur;
        // When a user file exists, it alone decides, even against a masked system file. The system
        // source counts only when there is no user file. With neither file, the result is
        // inactive.
        return File.Exists(fichier)
            ? !EstMasque(File.ReadAllLines(fichier))
            : File.Exists(FichierSysteme) && !EstMasque(File.ReadAllLines(FichierSysteme));
    }

    public static void DefinirActif(bool actif)
    {
        string fichier = FichierUtilisateur;
        // Only enabling takes this shortcut. Disabling always writes a masked user file, because
        // deleting the user file would leave the system source active.
        if (actif && File.Exists(FichierSysteme))
        {
            // Le paquet apporte déjà l'autodémarrage ; on retire le fichier
            // utilisateur qui pourrait le masquer.
            if (File.Exists(fichier))
            {
                File.Delete(fichier);
            }

            return;
        }

        string dossier = Path.GetDirectoryName(fichier)!;
        Directory.CreateDirectory(dossier);
        // The bare name is used when the process path is unknown. The file is rewritten on every
        // call, so Exec follows the current executable.
        File.WriteAllText(fichier, Contenu(Environment.ProcessPath ?? "ralnero", masque: !actif));
    }

    /// <summary>
    /// Masking sets both keys so that readers checking either key agree. EstMasque treats either
    /// key alone as masked.
    /// </summary>
    public static string Contenu(string executable, bool masque)
        => "[Desktop Entry]\n"
         + "Type=Application\n"
         + "Name=RalneRo\n"
         + "Comment=Bureau à distance sécurisé\n"
         + $"Exec=\"{executable}\"\n"
         + "Icon=ralnero\n"
         + "Terminal=false\n"
         + $"X-GNOME-Autostart-enabled={(masque ? "false" : "true")}\n"
         + $"Hidden={(masque ? "true" : "false")}\n";

    /// <summary>
    /// Lines are trimmed and compared case-insensitively. One masking line is enough, even if
    /// another line says the opposite.
    /// </summary>
    private static bool EstMasque(string[] lignes)
        => lignes.Any(l => l.Trim().Equals("Hidden=true", StringComparison.OrdinalIgnoreCase)
                           || l.Trim().Equals("X-GNOME-Autostart-enabled=false", StringComparison.OrdinalIgnoreCase));
}
