using System.Globalization;
using RalneRo.Host.Session.Identity;

namespace RalneRo.Host.Session.Interface;

/// <summary>
/// Mode de l'application lu sur la ligne de commande : <c>--interface</c>,
/// <c>--agent</c>, <c>--interface-et-agent</c>. Sans l'un d'eux, le choix enregistré
/// dans le dossier d'état (<see cref="NomFichier"/>, un de ces mots sans tirets)
/// l'emporte ; sans choix, l'interface et l'agent tournent ensemble.
/// </summary>
public static class ChoixMode
{
    /// <summary>Fichier du choix enregistré, dans le dossier d'état de l'hôte.</summary>
    public const string NomFichier = "mode-application";

    private static readonly (string Mot, ModeApplication Mode)[] Modes =
    [
        ("interface", ModeApplication.Interface),
        ("agent", ModeApplication.Agent),
        ("interface-et-agent", ModeApplication.ToutEnUn),
    ];

    public static ModeApplication Choisir(string[] args)
        => Choisir(args, HostStateDirectories.Resoudre());

    /// <summary>Le premier argument de mode, sinon le choix enregistré sous <paramref name="dossierEtat"/>.</summary>
    public static ModeApplication Choisir(string[] args, string dossierEtat)
    {
        ArgumentNullException.ThrowIfNull(args);
        foreach (var argument in args)
        {
            if (argument.StartsWith("--", StringComparison.Ordinal) && Mode(argument[2..]) is { } mode)
                return mode;
        }

        try
        {
            if (Mode(File.ReadAllText(Path.Combine(dossierEtat, NomFichier)).Trim()) is { } enregistre)
                return enregistre;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException)
        {
            // Aucun choix lisible : le mode par défaut.
        }

        return ModeApplication.ToutEnUn;
    }

    /// <summary>Démarrage réduit, fenêtre cachée (<c>--silencieux</c>, posé par l'AutoStart).</summary>
    public static bool DemarrageReduit(string[] args)
        => args.Contains("--silencieux", StringComparer.OrdinalIgnoreCase);

    /// <summary>Processus remplacé (<c>--pid N</c>), dont on attend la sortie ; <c>null</c> sans numéro valide.</summary>
    public static int? PidRemplace(string[] args)
    {
        int index = Array.FindIndex(args, a => a.Equals("--pid", StringComparison.OrdinalIgnoreCase));
        return index >= 0 && index + 1 < args.Length
               && int.TryParse(args[index + 1], NumberStyles.None, CultureInfo.InvariantCulture, out int pid)
               && pid > 0
            ? pid
            : null;
    }

    private static ModeApplication? Mode(string mot)
    {
        foreach (var (connu, mode) in Modes)
        {
            if (mot.Equals(connu, StringComparison.OrdinalIgnoreCase))
                return mode;
        }

        return null;
    }
}
