using System.Runtime.InteropServices;
using Microsoft.Extensions.Logging.Abstractions;
using Xunit;
using RalneRo.Host.Session.Linux;

namespace RalneRo.Tests.Session;

/// <summary>Capture et entrées X11 sur l'écran de <c>$DISPLAY</c> (Xvfb 1920×1080×24 dans <c>.ci/run</c>).</summary>
[Collection(nameof(EssaisSeuls))]
public sealed class X11Tests
{
    [Fact]
    public void CaptureUneImageALaTailleDeLEcran()
    {
        using var capture = new CaptureX11(NullLogger.Instance);
        var moniteur = capture.EnumererMoniteurs()[0];

        var image = capture.Capturer(moniteur.Index);

        Assert.NotNull(image);
        Assert.Equal((moniteur.Width, moniteur.Height), (image.Width, image.Height));
        Assert.True(image.EstCoherent);
    }

    [Fact]
    public void DeplaceLePointeur()
    {
        using var entrees = new EntreesX11(NullLogger.Instance);

        entrees.DeplacerSouris(123, 234);
        Assert.Equal((123, 234), Pointeur((123, 234)));
        entrees.DeplacerSourisRelative(10, 10);
        Assert.Equal((133, 244), Pointeur((133, 244)));
    }

    /// <summary>Position lue sur une autre connexion, le temps que le serveur traite l'injection.</summary>
    private static (int, int) Pointeur((int, int) attendue)
    {
        var dpy = XOpenDisplay(null);
        try
        {
            (int, int) lue = default;
            for (var essai = 0; essai < 50 && lue != attendue; essai++, Thread.Sleep(20))
            {
                XQueryPointer(dpy, XDefaultRootWindow(dpy), out _, out _, out var x, out var y, out _, out _, out _);
                lue = (x, y);
            }
            return lue;
        }
        finally
        {
            XCloseDisplay(dpy);
        }
    }

    /// <summary>Les fenêtres de l'écran qui portent le <c>_NET_WM_PID</c> de <paramref name="pid"/>, à toute profondeur.</summary>
    internal static int FenetresDuProcessus(int pid)
    {
        X11.Initialiser();
        var dpy = XOpenDisplay(null);
        Assert.NotEqual(0, dpy);
        try
        {
            var pidNet = XInternAtom(dpy, "_NET_WM_PID", false);
            int Compter(nuint fenetre)
            {
                int total = 0;
                if (XGetWindowProperty(dpy, fenetre, pidNet, 0, 1, false, 0, out _, out _, out var elements, out _, out var donnees) == 0
                    && donnees != 0)
                {
                    if (elements > 0 && Marshal.ReadInt64(donnees) == pid) total++;
                    XFree(donnees);
                }
                if (XQueryTree(dpy, fenetre, out _, out _, out var enfants, out var nombre) != 0 && enfants != 0)
                {
                    for (var i = 0; i < nombre; i++)
                        total += Compter((nuint)Marshal.ReadIntPtr(enfants, i * IntPtr.Size));
                    XFree(enfants);
                }
                return total;
            }
            return Compter(XDefaultRootWindow(dpy));
        }
        finally
        {
            XCloseDisplay(dpy);
        }
    }

    [DllImport("libX11.so.6")] private static extern nint XOpenDisplay(string? nom);
    [DllImport("libX11.so.6")] private static extern nuint XInternAtom(nint dpy, string nom, bool existant);
    [DllImport("libX11.so.6")] private static extern int XFree(nint donnees);
    [DllImport("libX11.so.6")]
    private static extern int XQueryTree(nint dpy, nuint fenetre, out nuint racine, out nuint parent, out nint enfants, out uint nombre);
    [DllImport("libX11.so.6")]
    private static extern int XGetWindowProperty(nint dpy, nuint fenetre, nuint propriete, nint debut, nint longueur, bool effacer,
        nuint type, out nuint typeLu, out int format, out nuint elements, out nuint restant, out nint donnees);
    [DllImport("libX11.so.6")] private static extern int XCloseDisplay(nint dpy);
    [DllImport("libX11.so.6")] private static extern nuint XDefaultRootWindow(nint dpy);
    [DllImport("libX11.so.6")]
    private static extern bool XQueryPointer(nint dpy, nuint fenetre, out nuint racine, out nuint enfant,
        out int xRacine, out int yRacine, out int x, out int y, out uint masque);
}

/// <summary>
/// Essais lancés seuls, après les autres : les connexions à l'écran X (XOpenDisplay échoue parfois, EAGAIN,
/// quand beaucoup s'ouvrent à la fois dans le processus) et le programme lancé en entier.
/// </summary>
[CollectionDefinition(nameof(EssaisSeuls), DisableParallelization = true)]
public sealed class EssaisSeuls;
