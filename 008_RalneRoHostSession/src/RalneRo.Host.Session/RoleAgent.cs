using RalneRo.Host.Session.Diagnostic;

namespace RalneRo.Host.Session;

/// <summary>
/// Rôle de ce processus : agent de la session console, ou agent secondaire d'une
/// session Bureau à distance (<c>--session N</c>, <c>--session-windows N</c>).
/// Un agent secondaire a son propre verrou d'instance et son propre journal.
/// </summary>
public static class RoleAgent
{
    /// <summary>Session Windows servie par un agent secondaire ; <c>null</c> pour l'agent principal.</summary>
    public static int? SessionSecondaire { get; set; }

    /// <summary>Vrai pour un agent secondaire.</summary>
    public static bool EstSecondaire => SessionSecondaire.HasValue;

    /// <summary>Suffixe du verrou d'instance : vide pour l'agent principal.</summary>
    public static string SuffixeVerrou(int? session) => session is { } s ? ".s" + s : "";

    /// <summary>Nom du journal : <c>agent.log</c> pour l'agent principal, <c>agent-sN.log</c> sinon.</summary>
    public static string NomJournal(int? session)
        => session is { } s ? $"agent-s{s}.log" : JournalFichier.NomFichier;
}
