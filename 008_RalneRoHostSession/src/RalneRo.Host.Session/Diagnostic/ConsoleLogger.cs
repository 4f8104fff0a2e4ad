/*
 * Writes each log entry to the console as one timestamped line, tagged with a three-letter level
 * code and the category given at construction, and drops anything below Information. A lock shared
 * by every instance keeps lines and colour changes from different threads from mixing. Colour is
 * applied only when output is not redirected.
 */
using Microsoft.Extensions.Logging;

namespace RalneRo.Host.Session.Diagnostic;

/// <summary>Logger console minimal pour le mode autonome, en couleurs.</summary>
public sealed class ConsoleLogger : ILogger {
    private readonly string _category;
    private static readonly object _verrouConsole = new();

    public ConsoleLogger(string categorie) => _category = categorie;
    public IDisposable? BeginScope<TState>(TState state) where TState : notnull => null;
    public bool IsEnabled(LogLevel logLevel) => logLevel >= LogLevel.Information;

    public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception? exception, Func<TState, Exception?, string> formatter) {
        if (!IsEnabled(logLevel)) return;
        var niveau = logLevel switch {
            LogLevel.Trace => "TRC",
            LogLevel.Debug => "DEB",
            LogLevel.Information => "INF",
            LogLevel.Warning => "AVT",
            LogLevel.Error => "ERR",
            LogLevel.Critical => "CRT",
            _ => "???"
        };
        lock (_verrouConsole) {
            // The level code chosen above drives the colour: Warning becomes "AVT" and so yellow,
            // while Error and Critical both turn red.
            var couleurNatif = System.Console.IsOutputRedirected ? (ConsoleColor?)null : niveau switch {
                "AVT" => ConsoleColor.Yellow,
                "ERR" or "CRT" => ConsoleColor.Red,
                "INF" => ConsoleColor.Cyan,
                _ => ConsoleColor.Gray
            };
            var precedente = System.Console.ForegroundColor;
            if (couleurNatif is not null) System.Console.ForegroundColor = couleurNatif.Value;
            System.Console.WriteLine($"{DateTime.Now:HH:mm:ss.fff} [{niveau}] {_category}: {formatter(state, exception)}");
            if (exception is not null) System.Console.WriteLine($"    {exception}");
            // Restores the colour read before writing, so the next line, from any category, starts
            // from that colour again.
            if (couleurNatif is not null) System.Console.ForegroundColor = precedente;
        }
    }
}
