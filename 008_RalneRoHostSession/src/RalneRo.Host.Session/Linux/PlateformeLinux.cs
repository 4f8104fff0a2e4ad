using RalneRo.Controller.Client;
using RalneRo.Controller.Client.Micro;
using RalneRo.Controller.Client.PressePapiers;
using RalneRo.Controller.Core.Carnet;
using RalneRo.Controller.Core.Reglages;
using RalneRo.Host.Session.Diagnostic;
using Microsoft.Extensions.Logging;

namespace RalneRo.Host.Session.Linux;

/// <summary>
/// Amorce Linux de l'agent : branche le journal, la fabrique de lecteur audio, la capture
/// du micro, le presse-papiers et la protection des secrets.
/// </summary>
[System.Runtime.Versioning.SupportedOSPlatform("linux")]
internal static class PlateformeLinux
{
    /// <summary>
    /// Branche les dépendances destinées à la plateforme Linux dans les crochets statiques de
    /// <c>RalneRo.Controller.Client</c>.
    /// </summary>
    public static void Installer()
    {
        // Runs before any hook is set, so X11 is initialised before anything below can reach the
        // X11 clipboard.
        X11.Initialiser();

        // The clipboard factory reads Journal each time it is invoked rather than capturing it
        // here, so a later reassignment of Journal reaches clipboards created afterwards.
        PlateformeControleur.Journal = JournalAgent.Courant;
        // Lecture du son de la session par PulseAudio.
        PlateformeControleur.FabriqueLecteurAudio = logger => new LecteurPulse(logger, null, "Son de la session");
        // Capture du micro par PulseAudio.
        PlateformeControleur.FabriqueCaptureMicro = logger => new CaptureMicroPulse(logger);
        // Presse-papiers côté contrôleur.
        PlateformeControleur.FabriquePressePapiers = () => PressePapiersX11.Creer(PlateformeControleur.Journal);
        // Secrets protégés par une clé stockée dans les répertoires d'état du contrôleur.
        ProtectionSecrets.Courante = new ProtectionSecretsCleFichier(
            new ProtectionCleFichier(ControllerStateDirectories.Resoudre()));
    }
}
