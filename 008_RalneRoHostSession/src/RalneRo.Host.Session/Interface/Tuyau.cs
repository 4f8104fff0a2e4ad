using System.Diagnostics;

namespace RalneRo.Host.Session.Interface;

/// <summary>Tuyau nommé du canal local : un par session Windows.</summary>
internal static class Tuyau
{
    /// <summary>Racine du nom, suivie de la session.</summary>
    public const string Racine = "RalneRo.Interface";

    /// <summary>Nom du tuyau de la session de ce processus.</summary>
    public static string Nom { get; } = Racine + ".s" + SessionCourante();

    private static int SessionCourante()
    {
        using var processus = Process.GetCurrentProcess();
        return processus.SessionId;
    }
}
