using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using RalneRo.Host.Session.Lanceur;

namespace RalneRo.Host.Session.Linux;

/// <summary>
/// Le geste du joueur, par xdg-open : l'URI est confiée au gestionnaire du
/// bureau. Les programmes sont démarrés directement. Les règles d'échec sont
/// les mêmes que pour les lanceurs Windows.
/// </summary>
[System.Runtime.Versioning.SupportedOSPlatform("linux")]
internal sealed class LancementLinux : ILancementUtilisateur
{
    /// <summary>
    /// Success only means the process started, not that the URI or the program did what was asked.
    /// </summary>
    public bool Lancer(ActionLancement action, out string? erreur)
    {
        try
        {
            ProcessStartInfo demarrage;
            switch (action)
            {
                case LancementUri uri:
                    demarrage = new ProcessStartInfo("xdg-open") { UseShellExecute = false };
                    // Rien d'interprété par un shell : l'identifiant ne peut pas
                    // se transformer en commandes.
                    demarrage.ArgumentList.Add(uri.Uri);
                    break;
                case LancementProgramme programme:
                    // Arguments is a single command line split by .NET rules. Without
                    // DossierTravail, the executable's own folder is used, and an empty string
                    // means the current directory.
                    demarrage = new ProcessStartInfo(programme.Executable, programme.Arguments)
                    {
                        UseShellExecute = false,
                        WorkingDirectory = programme.DossierTravail ?? Path.GetDirectoryName(programme.Executable) ?? ""
                    };
                    break;
                // There is nothing to launch, and showing the desktop counts as success.
                case AffichageBureau:
                    erreur = null;
                    return true;
                default:
                    erreur = "action de lancement inconnue";
                    return false;
            }

            // Le processus n'est pas attendu : Steam, par exemple, relaie la
            // demande à sa propre instance puis quitte.
            using var processus = Process.Start(demarrage);
            erreur = processus is null ? "le programme n'a pas démarré" : null;
            return processus is not null;
        }
        catch (Exception e) when (e is Win32Exception or InvalidOperationException)
        {
            erreur = e.Message;
            return false;
        }
    }
}
