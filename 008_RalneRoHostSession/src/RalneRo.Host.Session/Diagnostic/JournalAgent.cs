using Microsoft.Extensions.Logging;

namespace RalneRo.Host.Session.Diagnostic;

/// <summary>Journal de l'agent, par défaut dans le fichier texte (voir <see cref="JournalFichier"/>).</summary>
internal static class JournalAgent {
    /// <summary>
    /// Falls back to a NullLogger when the path cannot be resolved; settable to redirect the
    /// agent's journal.
    /// </summary>
    public static ILogger Courant { get; set; } = JournalFichier.OuvrirParDefaut();
}
