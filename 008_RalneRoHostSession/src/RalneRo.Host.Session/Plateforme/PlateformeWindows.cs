/*
 * Plugs the Windows implementations into PlateformeControleur's static hooks: the journal, audio
 * player, microphone capture, clipboard, clipboard receive folder and video decoder factory.
 * Installer only assigns these hooks, so only reads made after it runs see the Windows versions.
 * Each lambda builds a new object every time it is invoked.
 */
using System.Runtime.Versioning;
using RalneRo.Controller.Client;
using RalneRo.Controller.Client.Micro;
using RalneRo.Controller.Client.PressePapiers;
using RalneRo.Host.Session.Controle;
using RalneRo.Host.Session.Diagnostic;
using RalneRo.Host.Session.Identity;
using RalneRo.Host.Session.Micro;
using RalneRo.Host.Session.PressePapiers;
using RalneRo.Media;
using Microsoft.Extensions.Logging;

namespace RalneRo.Host.Session;

[SupportedOSPlatform("windows")]
internal static class PlateformeWindows
{
    public static void Installer()
    {
        PlateformeControleur.Journal = JournalAgent.Courant;
        PlateformeControleur.FabriqueLecteurAudio = logger =>
            new LecteurWaveOut(logger);
        PlateformeControleur.FabriqueCaptureMicro = logger =>
            new CaptureMicroWaveIn(logger);
        PlateformeControleur.FabriquePressePapiers = () =>
            new PressePapiersWindows();
        PlateformeControleur.DossierReceptionPressePapiers = DossierReception;
        PlateformeControleur.FabriqueDecodeurVideo =
            RenduDirectD3D11.Fabriquer;
    }

    /// <summary>
    /// This is assigned as a method group, so the path is worked out on every call rather than once
    /// at install time. A system-process session uses the host state directory plus
    /// "presse-papiers". Any other user gets the temp folder plus RalneRo\presse-papiers.
    /// </summary>
    private static string DossierReception()
    {
        if (LectureUtilisateur.ProcessusSysteme)
        {
            return Path.Combine(
                HostStateDirectories.Resoudre(),
                "presse-papiers");
        }

        return Path.Combine(
            Path.GetTempPath(),
            "RalneRo",
            "presse-papiers");
    }
}
