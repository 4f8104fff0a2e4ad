using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using RalneRo.Protocol;
using Microsoft.Extensions.Logging;

namespace RalneRo.Host.Session.Bureau;

/// <summary>
/// Suivi du bureau d'entrée Windows (« Default » ou « Winlogon » : UAC, écran de
/// connexion, Ctrl+Alt+Suppr) par un fil dédié qui l'interroge toutes les
/// 250 ms ; chaque fil de capture ou d'injection s'y aligne par
/// <see cref="AccorderThread"/> (<c>SetThreadDesktop</c>) quand il a changé.
/// </summary>
[SupportedOSPlatform("windows")]
public sealed partial class WindowsDesktopTracker : IBureauSuivi
{
    private const uint AccesComplet = 0x10000000; // GENERIC_ALL
    private const uint LectureSeule = 0x0001;     // DESKTOP_READOBJECTS
    private const int UoiNom = 2;                 // UOI_NAME
    private static readonly TimeSpan Periode = TimeSpan.FromMilliseconds(250);

    [ThreadStatic] private static long _generationFil;

    private readonly ILogger _logger;
    private readonly object _verrou = new();
    private readonly CancellationTokenSource _arret = new();
    private Thread? _fil;
    private nint _bureau;
    private long _generation = 1;
    private volatile int _courant = (int)DesktopKind.Default;

    public WindowsDesktopTracker(ILogger logger) => _logger = logger;

    public DesktopKind Courant => (DesktopKind)_courant;

    public long Generation => Interlocked.Read(ref _generation);

    public event Action<DesktopKind>? Changement;

    public void Demarrer()
    {
        lock (_verrou)
        {
            if (_fil is not null) return;
            Relever();
            _fil = new Thread(Surveiller) { IsBackground = true, Name = "RalneRo bureau d'entrée" };
            _fil.Start();
        }
    }

    /// <summary>Place le fil appelant sur le bureau d'entrée courant, s'il a changé depuis son dernier alignement.</summary>
    public bool AccorderThread()
    {
        long generation = Generation;
        if (_generationFil == generation) return true;
        lock (_verrou)
        {
            if (_bureau == 0 || !SetThreadDesktop(_bureau)) return false;
        }
        _generationFil = generation;
        return true;
    }

    /// <summary>Description du processus et du bureau de son fil, pour le diagnostic (<c>--bureau</c>).</summary>
    public static string DécrireProcessus()
    {
        using var processus = Process.GetCurrentProcess();
        nint bureau = GetThreadDesktop(GetCurrentThreadId());
        return $"PID {Environment.ProcessId}, session {processus.SessionId}, {Environment.UserDomainName}\\{Environment.UserName}, "
            + $"bureau du fil « {(bureau == 0 ? "?" : Nom(bureau) ?? "?")} »";
    }

    private void Surveiller()
    {
        while (!_arret.Token.WaitHandle.WaitOne(Periode))
        {
            try
            {
                if (Relever() is { } nouveau)
                {
                    _logger.LogInformation("Bureau d'entrée : {Bureau}.", nouveau);
                    Changement?.Invoke(nouveau);
                }
            }
            catch (Exception ex)
            {
                _logger.LogDebug(ex, "Suivi du bureau d'entrée en échec.");
            }
        }
    }

    /// <summary>Relit le bureau d'entrée ; son genre s'il a changé, sinon <c>null</c>.</summary>
    private DesktopKind? Relever()
    {
        nint bureau = OpenInputDesktop(0, false, AccesComplet);
        if (bureau == 0) bureau = OpenInputDesktop(0, false, LectureSeule);
        if (bureau == 0) return null; // inaccessible : on garde le précédent
        var nom = Nom(bureau);
        var genre = string.Equals(nom, "Winlogon", StringComparison.OrdinalIgnoreCase) ? DesktopKind.Winlogon : DesktopKind.Default;
        lock (_verrou)
        {
            if (_bureau != 0 && genre == Courant)
            {
                CloseDesktop(bureau);
                return null;
            }
            if (_bureau != 0) CloseDesktop(_bureau);
            _bureau = bureau;
            _courant = (int)genre;
            Interlocked.Increment(ref _generation);
        }
        return genre;
    }

    private static string? Nom(nint bureau)
    {
        GetUserObjectInformationW(bureau, UoiNom, null, 0, out int besoin);
        if (besoin <= 0) return null;
        var tampon = new char[besoin / 2 + 1];
        return GetUserObjectInformationW(bureau, UoiNom, tampon, tampon.Length * 2, out _)
            ? new string(tampon).TrimEnd('\0')
            : null;
    }

    public void Dispose()
    {
        _arret.Cancel();
        _fil?.Join(TimeSpan.FromSeconds(1));
        lock (_verrou)
        {
            if (_bureau != 0) CloseDesktop(_bureau);
            _bureau = 0;
        }
    }

    [LibraryImport("user32.dll", SetLastError = true)]
    private static partial nint OpenInputDesktop(uint drapeaux, [MarshalAs(UnmanagedType.Bool)] bool heriter, uint acces);

    [LibraryImport("user32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static partial bool CloseDesktop(nint bureau);

    [LibraryImport("user32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static partial bool SetThreadDesktop(nint bureau);

    [LibraryImport("user32.dll")]
    private static partial nint GetThreadDesktop(uint fil);

    [LibraryImport("kernel32.dll")]
    private static partial uint GetCurrentThreadId();

    [DllImport("user32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool GetUserObjectInformationW(nint objet, int index, [Out] char[]? tampon, int taille, out int besoin);
}
