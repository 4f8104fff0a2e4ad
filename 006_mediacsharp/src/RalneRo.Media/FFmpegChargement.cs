using System.Runtime.InteropServices;
using FFmpeg.AutoGen;

namespace RalneRo.Media;

/// <summary>
/// Localisation des bibliothèques FFmpeg. Ordre des racines essayées : variable
/// <c>RALNERO_FFMPEG_DIR</c> > dossier de l'application > sous-dossier <c>ffmpeg</c> >
/// ordre de recherche du système. La cause du dernier échec reste lisible dans
/// <see cref="DernierEchec"/>.
/// </summary>
public static class FFmpegChargement
{
    private static readonly object Verrou = new();
    private static int _etat; // 0 pas encore tenté, 1 disponible, 2 indisponible

    /// <summary>FFmpeg prêt à l'emploi.</summary>
    public static bool Disponible => Volatile.Read(ref _etat) == 1;

    /// <summary>Version des bibliothèques chargées, null si indisponible.</summary>
    public static string? Version { get; private set; }

    /// <summary>Pourquoi le chargement a échoué (null si tout va bien).</summary>
    public static string? DernierEchec { get; private set; }

    /// <summary>Essaie de charger FFmpeg. Le résultat du premier essai est conservé pour les appels suivants.</summary>
    public static bool TenterChargement()
    {
        if (Volatile.Read(ref _etat) != 0) return Disponible;
        lock (Verrou)
        {
            if (_etat != 0) return Disponible;
            foreach (var candidat in Candidates())
            {
                try
                {
                    // Liaisons neuves à chaque racine : FFmpeg.AutoGen garde sinon la première
                    // liaison manquée, et seule la première racine serait vraiment essayée.
                    DynamicallyLoadedBindings.FunctionResolver = FunctionResolverFactory.Create();
                    DynamicallyLoadedBindings.Initialize();
                    ffmpeg.RootPath = candidat ?? string.Empty;
                    ffmpeg.avcodec_version(); // disponible : avcodec se charge aussi, pas seulement avutil
                    Version = ffmpeg.av_version_info();
                    DernierEchec = null;
                    JournalFFmpeg.Installer();
                    _etat = 1;
                    return true;
                }
                catch (Exception e)
                {
                    DernierEchec = $"« {candidat ?? "(racine système)"} » : {e.Message}";
                }
            }
            _etat = 2;
            return false;
        }
    }

    private static IEnumerable<string?> Candidates()
    {
        var env = Environment.GetEnvironmentVariable("RALNERO_FFMPEG_DIR");
        if (!string.IsNullOrWhiteSpace(env) && Directory.Exists(env)) yield return env;
        var baseDir = AppContext.BaseDirectory;
        yield return baseDir;
        var sousDossier = Path.Combine(baseDir, "ffmpeg");
        if (Directory.Exists(sousDossier)) yield return sousDossier;
        yield return null; // courant, selon l'ordre de recherche du système
    }

    /// <summary>
    /// Nom de la bibliothèque principale (avcodec, major 61) selon la plateforme.
    /// </summary>
    public static string? NomBibliothequePrincipale => RuntimeInformation.IsOSPlatform(OSPlatform.Windows)
        ? "avcodec-61.dll"
        : RuntimeInformation.IsOSPlatform(OSPlatform.OSX)
            ? "libavcodec.61.dylib"
            : "libavcodec.so.61";
}
