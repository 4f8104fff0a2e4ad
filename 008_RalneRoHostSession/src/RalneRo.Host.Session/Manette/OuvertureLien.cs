using System.ComponentModel;
using System.Diagnostics;

namespace RalneRo.Host.Session.Manette;

/// <summary>
/// Ouvre une adresse dans le navigateur de l'utilisateur : le shell sous Windows,
/// <c>xdg-open</c> sous Linux.
/// </summary>
public static class OuvertureLien
{
    /// <summary>Vrai si le navigateur a été lancé ; sinon <paramref name="erreur"/> dit pourquoi.</summary>
    public static bool Ouvrir(string url, out string erreur)
    {
        erreur = "";
        try
        {
            ProcessStartInfo demarrage = OperatingSystem.IsWindows()
                ? new ProcessStartInfo(url) { UseShellExecute = true }
                : new ProcessStartInfo("xdg-open") { UseShellExecute = false, ArgumentList = { url } };
            using Process? processus = Process.Start(demarrage);
            if (processus is null && !OperatingSystem.IsWindows())
            {
                erreur = "xdg-open n'a pas démarré";
                return false;
            }
            return true;
        }
        catch (Exception ex) when (ex is Win32Exception or InvalidOperationException or PlatformNotSupportedException)
        {
            erreur = ex.Message;
            return false;
        }
    }
}
