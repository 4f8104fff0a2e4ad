using Microsoft.Extensions.Logging;

namespace RalneRo.Host.Session.Linux;

/// <summary>
/// Un micro virtuel côté Linux : un <c>null-sink</c> PulseAudio dont le moniteur est
/// republié en <i>source</i> que les applications peuvent choisir comme micro.
/// </summary>
/// <remarks>
/// Le son est écrit dans le sink, la source lit son moniteur. Les nœuds sont propres à
/// RalneRo ; le micro du poste de l'utilisateur n'est pas touché.
/// </remarks>
[System.Runtime.Versioning.SupportedOSPlatform("linux")]
internal static class MicroVirtuelPulse
{
    /// <summary>Valeur reconnue par la capture : voie ajoutée en tête de liste.</summary>
    public const string Valeur = "Micro virtuel RalneRo (pour les applications)";

    /// <summary>Nom des nœuds créés, visibles dans <c>pactl</c>.</summary>
    public const string Sortie = "ralnero_micro";
    public const string Source = "ralnero_micro_source";

    /// <summary>
    /// Crée au besoin la sortie puis la source du micro virtuel, sous verrou pour que deux
    /// appels simultanés n'en créent pas deux. <c>null</c> si tout est prêt, sinon le motif.
    /// </summary>
    public static string? Preparer(ILogger logger)
    {
        lock (Verrou)
        {
            (int sortieCode, string sortieSortie) = Pactl("list", "short", "sinks");
            if (sortieCode != 0)
            {
                return "pactl indisponible (paquet pulseaudio-utils)";
            }

            bool sinkCree = sortieSortie.Split('\n').Any(l => l.Split('\t').ElementAtOrDefault(1) == Sortie);
            if (!sinkCree)
            {
                (int codeModule, string module) = Pactl(
                    "load-module", "module-null-sink",
                    "sink_name=" + Sortie,
                    "sink_properties=\"device.description='Sortie du micro RalneRo'\"");
                if (codeModule != 0)
                {
                    return "création de la sortie du micro virtuel refusée (" + module.Trim() + ")";
                }
            }

            (_, string sources) = Pactl("list", "short", "sources");
            bool sourceCree = sources.Split('\n').Any(l => l.Split('\t').ElementAtOrDefault(1) == Source);
            if (!sourceCree)
            {
                // module-remap-source : republie le moniteur du sink comme source ordinaire.
                (int code, string sortieRemap) = Pactl(
                    "load-module", "module-remap-source",
                    "master=" + Sortie + ".monitor",
                    "source_name=" + Source,
                    "source_properties=\"device.description='Micro RalneRo'\"");
                if (code != 0)
                {
                    return "création de la source « Micro RalneRo » refusée (" + sortieRemap.Trim() + ")";
                }

                logger.LogInformation("Micro virtuel prêt : source « Micro RalneRo » ({Source}) offerte aux applications.", Source);
            }

            return null;
        }
    }

    private static readonly object Verrou = new();

    /// <summary>
    /// La voie du micro virtuel en première ligne, suivie des sinks listés par <c>pactl</c>
    /// hors celui du micro virtuel.
    /// </summary>
    public static IReadOnlyList<string> Lister()
    {
        List<string> noms = [Valeur];
        (int code, string sortie) = Pactl("list", "short", "sinks");
        if (code == 0)
        {
            noms.AddRange(
                sortie.Split('\n')
                    .Select(l => l.Split('\t').ElementAtOrDefault(1))
                    .OfType<string>()
                    .Where(n => n.Length > 0 && n != Sortie));
        }

        return noms;
    }

    /// <returns>Code de sortie et sortie combinée ; -1 si <c>pactl</c> est introuvable.</returns>
    private static (int Code, string Sortie) Pactl(params string[] arguments)
    {
        try
        {
            var info = new System.Diagnostics.ProcessStartInfo("pactl")
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
            };
            foreach (string argument in arguments)
            {
                info.ArgumentList.Add(argument);
            }

            using System.Diagnostics.Process processus = System.Diagnostics.Process.Start(info)!;
            var lectureSortie = processus.StandardOutput.ReadToEndAsync();
            var lectureErreur = processus.StandardError.ReadToEndAsync();
            if (!processus.WaitForExit(5000))
            {
                processus.Kill();
                return (-1, "délai dépassé");
            }

            return (processus.ExitCode, lectureSortie.Result + lectureErreur.Result);
        }
        catch (Exception exception) when (exception is System.ComponentModel.Win32Exception or InvalidOperationException)
        {
            return (-1, exception.Message);
        }
    }
}
