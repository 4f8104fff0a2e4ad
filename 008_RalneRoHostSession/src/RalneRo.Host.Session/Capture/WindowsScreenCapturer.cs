using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using RalneRo.Protocol;
using Microsoft.Extensions.Logging;

namespace RalneRo.Host.Session.Capture;

/// <summary>
/// Capture GDI : les moniteurs par <c>EnumDisplayMonitors</c>, l'image par
/// <c>BitBlt</c> de l'écran vers une section DIB 32 bits. Voie de repli de la
/// capture DXGI (<see cref="WindowsHybridCapturer"/>), ou voie unique avec
/// <c>RALNERO_CAPTURE=gdi</c>. Sans numéro de version : le moteur compare le contenu.
/// </summary>
[SupportedOSPlatform("windows")]
public sealed partial class WindowsScreenCapturer : IScreenCapturer
{
    private const uint SrcCopy = 0x00CC0020;
    private const uint CaptureBlt = 0x40000000;
    private const uint MonitorPrincipal = 1; // MONITORINFOF_PRIMARY

    private readonly ILogger? _logger;
    private readonly JournalCaptureLente _lentes;
    private DateTime _dernierLogEchec = DateTime.MinValue;

    public WindowsScreenCapturer(ILogger? logger)
    {
        _logger = logger;
        _lentes = new JournalCaptureLente(logger, "GDI");
    }

    /// <summary>Moniteurs du bureau, le principal en premier, en coordonnées du bureau virtuel.</summary>
    public IReadOnlyList<MonitorInfo> EnumererMoniteurs()
    {
        var trouves = new List<(Rect Zone, bool Principal, int Numero)>();
        EnumDisplayMonitors(0, 0, (moniteur, _, _, _) =>
        {
            var info = new MonitorInfoEx { cbSize = (uint)Marshal.SizeOf<MonitorInfoEx>() };
            if (GetMonitorInfoW(moniteur, ref info))
            {
                var chiffres = new string(info.szDevice.TakeWhile(c => c != '\0').Where(char.IsAsciiDigit).ToArray());
                trouves.Add((info.rcMonitor, (info.dwFlags & MonitorPrincipal) != 0,
                    int.TryParse(chiffres, out var numero) ? numero : 0));
            }
            return true;
        }, 0);
        return trouves
            .OrderByDescending(m => m.Principal).ThenBy(m => m.Zone.Left).ThenBy(m => m.Zone.Top)
            .Select((m, i) => new MonitorInfo(i, m.Zone.Left, m.Zone.Top, m.Zone.Right - m.Zone.Left,
                m.Zone.Bottom - m.Zone.Top, m.Principal, m.Numero))
            .ToArray();
    }

    public CapturedScreen? Capturer(int indexMoniteur)
    {
        var moniteur = EnumererMoniteurs().FirstOrDefault(m => m.Index == indexMoniteur);
        return moniteur.Width <= 0 || moniteur.Height <= 0 ? null : Capturer(moniteur);
    }

    /// <summary>Image BGRA du moniteur ; <c>null</c> si le bureau n'est pas lisible (écran verrouillé, UAC).</summary>
    public unsafe CapturedScreen? Capturer(MonitorInfo moniteur)
    {
        var debut = JournalCaptureLente.Debut();
        int largeur = moniteur.Width, hauteur = moniteur.Height;
        nint ecran = GetDC(0);
        if (ecran == 0) return Echec("GetDC");
        nint memoire = 0, section = 0, ancienne = 0;
        try
        {
            memoire = CreateCompatibleDC(ecran);
            var entete = new BitmapInfoHeader
            {
                biSize = (uint)sizeof(BitmapInfoHeader),
                biWidth = largeur,
                biHeight = -hauteur, // de haut en bas
                biPlanes = 1,
                biBitCount = 32,
            };
            section = CreateDIBSection(ecran, ref entete, 0, out var bits, 0, 0);
            if (memoire == 0 || section == 0 || bits == 0) return Echec("CreateDIBSection");
            ancienne = SelectObject(memoire, section);
            if (!BitBlt(memoire, 0, 0, largeur, hauteur, ecran, moniteur.X, moniteur.Y, SrcCopy | CaptureBlt))
                return Echec("BitBlt");
            var image = new byte[largeur * hauteur * 4];
            Marshal.Copy(bits, image, 0, image.Length);
            for (int i = 3; i < image.Length; i += 4) image[i] = 255; // GDI laisse l'alpha à 0
            return new CapturedScreen(largeur, hauteur, image);
        }
        finally
        {
            if (ancienne != 0) SelectObject(memoire, ancienne);
            if (section != 0) DeleteObject(section);
            if (memoire != 0) DeleteDC(memoire);
            ReleaseDC(0, ecran);
            _lentes.Fin(debut, largeur, hauteur);
        }
    }

    private CapturedScreen? Echec(string appel)
    {
        int code = Marshal.GetLastWin32Error();
        var maintenant = DateTime.UtcNow;
        if (maintenant - _dernierLogEchec >= TimeSpan.FromSeconds(5))
        {
            _dernierLogEchec = maintenant;
            _logger?.LogWarning("Capture GDI impossible : {Appel} en échec (code {Code}).", appel, code);
        }
        return null;
    }

    public void Dispose() { }

    [StructLayout(LayoutKind.Sequential)]
    private struct Rect { public int Left, Top, Right, Bottom; }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct MonitorInfoEx
    {
        public uint cbSize;
        public Rect rcMonitor;
        public Rect rcWork;
        public uint dwFlags;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 32)]
        public char[] szDevice;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct BitmapInfoHeader
    {
        public uint biSize;
        public int biWidth, biHeight;
        public ushort biPlanes, biBitCount;
        public uint biCompression, biSizeImage;
        public int biXPelsPerMeter, biYPelsPerMeter;
        public uint biClrUsed, biClrImportant;
    }

    private delegate bool RappelMoniteur(nint moniteur, nint dc, nint zone, nint donnee);

    [DllImport("user32.dll")]
    private static extern bool EnumDisplayMonitors(nint dc, nint zone, RappelMoniteur rappel, nint donnee);

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern bool GetMonitorInfoW(nint moniteur, ref MonitorInfoEx info);

    [LibraryImport("user32.dll", SetLastError = true)]
    private static partial nint GetDC(nint fenetre);

    [LibraryImport("user32.dll")]
    private static partial int ReleaseDC(nint fenetre, nint dc);

    [LibraryImport("gdi32.dll", SetLastError = true)]
    private static partial nint CreateCompatibleDC(nint dc);

    [DllImport("gdi32.dll", SetLastError = true)]
    private static extern nint CreateDIBSection(nint dc, ref BitmapInfoHeader info, uint usage, out nint bits, nint section, uint decalage);

    [LibraryImport("gdi32.dll")]
    private static partial nint SelectObject(nint dc, nint objet);

    [LibraryImport("gdi32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static partial bool BitBlt(nint destination, int x, int y, int largeur, int hauteur, nint source, int xSource, int ySource, uint operation);

    [LibraryImport("gdi32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static partial bool DeleteObject(nint objet);

    [LibraryImport("gdi32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static partial bool DeleteDC(nint dc);
}
