using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace RalneRo.Host.Session.Diagnostic;

/// <summary>
/// Journal <b>fichier</b> de l'agent. Si le fichier ne peut être ouvert, retombe sur un
/// <see cref="NullLogger"/>.
///
/// <para>Les écritures peuvent venir de plusieurs threads : un verrou empêche les lignes de
/// s'entrelacer.</para>
/// </summary>
public sealed class JournalFichier : ILogger {
    public const string NomFichier = "agent.log";

    /// <summary>Rotation d'un cran au-delà d'1 Mo.</summary>
    public const long TailleRotationOctets = 1_000_000;

    /// <summary>
    /// Static, so every instance shares one lock: lines never interleave, and rotation never races
    /// an append.
    /// </summary>
    private static readonly object VerrouLigne = new();

    private readonly string _chemin;
    private readonly LogLevel _seuil;
    private readonly string _categorie;

    /// <summary>Destiné à <see cref="OuvrirParDefaut"/>.</summary>
    internal JournalFichier(string chemin, LogLevel seuil = LogLevel.Information, string categorie = "agent") {
        _chemin = chemin;
        _seuil = seuil;
        _categorie = categorie;
    }

    /// <remarks>
    /// Destination tirée du dossier d'état de l'hôte, indépendante du profil du compte qui exécute l'agent.
    /// </remarks>
    public static ILogger OuvrirParDefaut(LogLevel seuil = LogLevel.Information) {
        try {
            // Only path resolution can fail here, since the constructor opens no file; write
            // errors surface later in Log and are swallowed there.
            return new JournalFichier(Path.Combine(
                RalneRo.Host.Session.Identity.HostStateDirectories.Resoudre(),
                RoleAgent.NomJournal(RoleAgent.SessionSecondaire)), seuil);
        } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or NotSupportedException) {
            return NullLogger.Instance;
        }
    }

    public IDisposable? BeginScope<TState>(TState state) where TState : notnull => null;
    /// <summary>
    /// LogLevel.None is never written, whatever the threshold.
    /// </summary>
    public bool IsEnabled(LogLevel logLevel) => logLevel != LogLevel.None && logLevel >= _seuil;

    public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception? exception, Func<TState, Exception?, string> formatter) {
        if (!IsEnabled(logLevel)) return;
        // Formatted outside the lock, so the locked section only does file I/O.
        var texte = $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} [{Niveau(logLevel)}] {_categorie}: {formatter(state, exception)}";
        // Keeps the exception type and message without a stack trace, so each entry stays on one
        // line.
        if (exception is not null) texte += $" || {exception.GetType().Name}: {exception.Message}";
        try {
            lock (VerrouLigne) {
                // Recreated on every write, so logging resumes if the folder is deleted.
                Directory.CreateDirectory(Path.GetDirectoryName(_chemin)!);
                // Only one backup is kept: past 1,000,000 bytes the file replaces any older .bak.
                // The size is checked before appending, so the file can exceed the limit by one
                // line.
                if (FichierExiste(_chemin) && new FileInfo(_chemin).Length > TailleRotationOctets)
                    File.Move(_chemin, _chemin + ".bak", overwrite: true);
                File.AppendAllText(_chemin, texte + Environment.NewLine);
            }
        } catch (Exception) {
            // Le journal ne doit jamais tuer l'agent (disque plein, antivirus qui retient le fichier…).
        }
    }

    private static bool FichierExiste(string chemin) {
        // An unreadable path counts as absent, so rotation is skipped but the write is still
        // attempted.
        try { return File.Exists(chemin); } catch (Exception) { return false; }
    }

    private static string Niveau(LogLevel logLevel) => logLevel switch {
        LogLevel.Trace => "TRC",
        LogLevel.Debug => "DEB",
        LogLevel.Information => "INF",
        LogLevel.Warning => "AVT",
        LogLevel.Error => "ERR",
        LogLevel.Critical => "CRT",
        _ => "???"
    };
}
