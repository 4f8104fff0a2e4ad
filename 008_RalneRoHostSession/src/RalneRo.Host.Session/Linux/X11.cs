using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using RalneRo.Protocol;

namespace RalneRo.Host.Session.Linux;

/// <summary>Accès à libX11 + Xext (MIT-SHM) + Xtst + Xrandr + Xfixes via P/Invoke.</summary>
[SupportedOSPlatform("linux")]
internal static partial class X11
{
    private const string LibX11 = "libX11.so.6";
    private const string LibXext = "libXext.so.6";
    private const string LibXtst = "libXtst.so.6";
    private const string LibXrandr = "libXrandr.so.2";
    private const string LibXfixes = "libXfixes.so.3";
    public const int ZPixmap = 2;
    public const ulong AllPlanes = ulong.MaxValue;

    // Decalages dans la structure XImage (disposition d'Xlib.h sur Linux 64 bits).
    public const int XImageData = 16;        // char *data
    public const int XImageOctetsParLigne = 44; // int bytes_per_line
    public const int XImageBitsParPixel = 48;  // int bits_per_pixel
    public const int XImageDestroy = 96;     // XImage.f.destroy_image

    // <sys/shm.h>
    public const int IpcPrivate = 0;
    public const int IpcCreat = 512;
    public const int IpcRmid = 0;

    private static int _initialise;
    /// <summary>Code d'erreur X du dernier echec.</summary>
    public static volatile int DerniereErreur;

    // IntPtr/XID sur 64 bits = unsigned long.
    [DllImport(LibX11, EntryPoint = "XInitThreads", ExactSpelling = true)] public static extern int InitThreads();
    [LibraryImport(LibX11, EntryPoint = "XOpenDisplay", StringMarshalling = StringMarshalling.Utf8)] public static partial nint OpenDisplay(string? nom);
    [DllImport(LibX11, EntryPoint = "XCloseDisplay", ExactSpelling = true)] public static extern int CloseDisplay(nint dpy);
    [DllImport(LibX11, EntryPoint = "XDefaultScreen", ExactSpelling = true)] public static extern int DefaultScreen(nint dpy);
    [DllImport(LibX11, EntryPoint = "XRootWindow", ExactSpelling = true)] public static extern nuint RootWindow(nint dpy, int ecran);
    [DllImport(LibX11, EntryPoint = "XDefaultVisual", ExactSpelling = true)] public static extern nint DefaultVisual(nint dpy, int ecran);
    [DllImport(LibX11, EntryPoint = "XDefaultDepth", ExactSpelling = true)] public static extern int DefaultDepth(nint dpy, int ecran);
    [DllImport(LibX11, EntryPoint = "XDisplayWidth", ExactSpelling = true)] public static extern int DisplayWidth(nint dpy, int ecran);
    [DllImport(LibX11, EntryPoint = "XDisplayHeight", ExactSpelling = true)] public static extern int DisplayHeight(nint dpy, int ecran);
    [DllImport(LibX11, EntryPoint = "XGetImage", ExactSpelling = true)] public static extern nint GetImage(nint dpy, nuint drawable, int x, int y, uint largeur, uint hauteur, ulong plans, int format);
    [DllImport(LibX11, EntryPoint = "XSync", ExactSpelling = true)] public static extern int Sync(nint dpy, int jeter);
    [DllImport(LibX11, EntryPoint = "XFlush", ExactSpelling = true)] public static extern int Flush(nint dpy);
    [DllImport(LibX11, EntryPoint = "XFree", ExactSpelling = true)] public static extern int Free(nint donnees);
    [DllImport(LibX11, EntryPoint = "XKeysymToKeycode", ExactSpelling = true)] public static extern byte KeysymToKeycode(nint dpy, nuint keysym);
    [DllImport(LibX11, EntryPoint = "XSetErrorHandler", ExactSpelling = true)] public static extern nint SetErrorHandler(nint gestionnaire);
    [LibraryImport(LibX11, EntryPoint = "XDisplayKeycodes")] public static partial int DisplayKeycodes(nint dpy, out int min, out int max);
    [LibraryImport(LibX11, EntryPoint = "XGetKeyboardMapping")] public static partial nint GetKeyboardMapping(nint dpy, byte premier, int nombre, out int keysymsParCode);
    [LibraryImport(LibX11, EntryPoint = "XChangeKeyboardMapping")] public static partial int ChangeKeyboardMapping(nint dpy, int premier, int keysymsParCode, nuint[] keysyms, int nombre);

    // MIT-SHM.
    [DllImport(LibXext, EntryPoint = "XShmQueryExtension", ExactSpelling = true)] public static extern int ShmQueryExtension(nint dpy);
    [DllImport(LibXext, EntryPoint = "XShmCreateImage", ExactSpelling = true)] public static extern nint ShmCreateImage(nint dpy, nint visual, uint profondeur, int format, nint data, nint segment, uint largeur, uint hauteur);
    [DllImport(LibXext, EntryPoint = "XShmAttach", ExactSpelling = true)] public static extern int ShmAttach(nint dpy, nint segment);
    [DllImport(LibXext, EntryPoint = "XShmDetach", ExactSpelling = true)] public static extern int ShmDetach(nint dpy, nint segment);
    [DllImport(LibXext, EntryPoint = "XShmGetImage", ExactSpelling = true)] public static extern int ShmGetImage(nint dpy, nuint drawable, nint image, int x, int y, ulong plans);

    // Saisie (Xtst).
    [LibraryImport(LibXtst, EntryPoint = "XTestQueryExtension")] public static partial int TestQueryExtension(nint dpy, out int evenement, out int erreur, out int majeure, out int mineure);
    [DllImport(LibXtst, EntryPoint = "XTestFakeMotionEvent", ExactSpelling = true)] public static extern int TestFakeMotionEvent(nint dpy, int ecran, int x, int y, nuint delai);
    [DllImport(LibXtst, EntryPoint = "XTestFakeRelativeMotionEvent", ExactSpelling = true)] public static extern int TestFakeRelativeMotionEvent(nint dpy, int dx, int dy, nuint delai);
    [DllImport(LibXtst, EntryPoint = "XTestFakeButtonEvent", ExactSpelling = true)] public static extern int TestFakeButtonEvent(nint dpy, uint bouton, int enfonce, nuint delai);
    [DllImport(LibXtst, EntryPoint = "XTestFakeKeyEvent", ExactSpelling = true)] public static extern int TestFakeKeyEvent(nint dpy, uint keycode, int enfonce, nuint delai);

    // Moniteurs (Xrandr).
    [LibraryImport(LibXrandr, EntryPoint = "XRRGetMonitors")] public static partial nint RRGetMonitors(nint dpy, nuint fenetre, int actifs, out int nombre);
    [DllImport(LibXrandr, EntryPoint = "XRRFreeMonitors", ExactSpelling = true)] public static extern void RRFreeMonitors(nint moniteurs);

    // Pixels from cursor.
    [DllImport(LibXfixes, EntryPoint = "XFixesGetCursorImage", ExactSpelling = true)] public static extern nint FixesGetCursorImage(nint dpy);

    // System V SHM.
    [LibraryImport("libc", EntryPoint = "shmget", SetLastError = true)] public static partial int ShmGet(int cle, nuint taille, int drapeaux);
    [LibraryImport("libc", EntryPoint = "shmat", SetLastError = true)] public static partial nint ShmAt(int id, nint adresse, int drapeaux);
    [DllImport("libc", EntryPoint = "shmdt", ExactSpelling = true)] public static extern int ShmDt(nint adresse);
    [DllImport("libc", EntryPoint = "shmctl", ExactSpelling = true)] public static extern int ShmCtl(int id, int commande, nint tampon);

    /// <summary>Premier gestionnaire d'erreurs : note le code, n'abat pas le
    /// processus comme le fait le gestionnaire par defaut.</summary>
    [UnmanagedCallersOnly(CallConvs = new[] { typeof(CallConvCdecl) })]
    private static int GestionnaireErreur(nint dpy, nint evenement)
    {
        DerniereErreur = Marshal.ReadByte(evenement, 32);
        return 0;
    }

    /// <summary>Structure XFixesCursorImage.</summary>
    public struct ImageCurseur
    {
        public short X, Y;
        public ushort Largeur, Hauteur;
        public ushort PointChaudX, PointChaudY;
        public nuint NumeroSerie;
        public nint Pixels; // unsigned long *
        public nuint Atome;
        public nint Nom; // const char *
    }

    /// <summary>Structure XRRMonitorInfo.</summary>
    public struct InfoMoniteur
    {
        public nuint Nom;
        public int Principal; // Bool X11 = int
        public int Automatique;
        public int NombreSorties;
        public int X, Y, Largeur, Hauteur;
        public int LargeurMm, HauteurMm;
        public nint Sorties; // RROutput *
    }

    /// <summary>Structure XShmSegmentInfo.</summary>
    public struct SegmentShm
    {
        public nuint Segment;
        public int Id;
        public nint Adresse;
        public int LectureSeule;
    }

    /// <summary>Enumere les moniteurs reels. Repli sur l'ecran par defaut
    /// quand l'extension Xrandr n'est pas presente.</summary>
    public static List<MonitorInfo> Moniteurs(nint dpy)
    {
        var resultat = new List<MonitorInfo>();
        var ecran = DefaultScreen(dpy);
        unsafe
        {
            try
            {
                var pointeur = RRGetMonitors(dpy, RootWindow(dpy, ecran), 1, out var nombre);
                if (pointeur != nint.Zero)
                {
                    try
                    {
                        int taille = Marshal.SizeOf<InfoMoniteur>();
                        var moniteurs = new List<InfoMoniteur>();
                        for (int i = 0; i < nombre; i++) moniteurs.Add(Marshal.PtrToStructure<InfoMoniteur>(pointeur + i * taille));
                        foreach (var m in moniteurs.Where(m => m.Largeur > 0 && m.Hauteur > 0).OrderBy(m => m.X).ThenBy(m => m.Y).Take(ProtocolLimits.MaxMonitors))
                            resultat.Add(new MonitorInfo(resultat.Count, m.X, m.Y, m.Largeur, m.Hauteur, m.Principal != 0, 0));
                    }
                    finally { RRFreeMonitors(pointeur); }
                }
            }
            catch (DllNotFoundException) { }
            catch (EntryPointNotFoundException) { }
        }
        if (resultat.Count == 0)
            resultat.Add(new MonitorInfo(0, 0, 0, DisplayWidth(dpy, ecran), DisplayHeight(dpy, ecran), true, 0));
        else if (!resultat.Any(m => m.IsPrimary))
        {
            // Xrandr a signalé aucun principal : on l'assume sur le premier.
            resultat[0] = resultat[0] with { IsPrimary = true };
        }
        return resultat;
    }

    /// <summary>Vrai sur une session Wayland (capture impossible, repli).</summary>
    public static bool SessionWayland()
        => string.Equals(Environment.GetEnvironmentVariable("XDG_SESSION_TYPE"), "wayland", StringComparison.OrdinalIgnoreCase)
           || !string.IsNullOrEmpty(Environment.GetEnvironmentVariable("WAYLAND_DISPLAY"));
}
