using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using RalneRo.Protocol;

namespace RalneRo.Host.Session.Input;

/// <summary>
/// Le curseur de la session Windows, lu par <c>GetCursorInfo</c> : visibilité et forme,
/// reconnue parmi les curseurs standard du système (<c>LoadCursor(NULL, IDC_…)</c>).
/// </summary>
[SupportedOSPlatform("windows")]
internal static class CurseurWindows
{
    private const int CurseurAffiche = 0x1; // CURSOR_SHOWING

    private static readonly object Verrou = new();
    private static long _derniereLecture = -1000000;
    private static bool? _visible;
    private static FormeCurseur? _forme;
    private static (nint Poignee, FormeCurseur Forme)[]? _standards;

    /// <summary>Vrai si le curseur est affiché ; <c>null</c> si la lecture a échoué.</summary>
    public static bool? EstVisible()
    {
        Lire();
        return _visible;
    }

    /// <summary>La forme du curseur ; <see cref="FormeCurseur.Autre"/> pour un curseur d'application.</summary>
    public static FormeCurseur? LireForme()
    {
        Lire();
        return _forme;
    }

    /// <summary>Ce que la dernière lecture a vu, pour le diagnostic.</summary>
    public static string DerniereLecture { get; private set; } = "";

    /// <summary>Une lecture toutes les 50 ms au plus, comme sous X11.</summary>
    private static void Lire()
    {
        lock (Verrou)
        {
            var maintenant = Environment.TickCount64;
            if (maintenant - _derniereLecture < 50) return;
            _derniereLecture = maintenant;

            var info = new InfoCurseur { Taille = Marshal.SizeOf<InfoCurseur>() };
            if (!GetCursorInfo(ref info))
            {
                _visible = null;
                _forme = null;
                DerniereLecture = $"GetCursorInfo code {Marshal.GetLastWin32Error()}";
                return;
            }
            _standards ??= Standards();
            _visible = (info.Drapeaux & CurseurAffiche) != 0 && info.Curseur != 0;
            _forme = FormeCurseur.Autre;
            foreach (var (poignee, forme) in _standards)
            {
                if (poignee == info.Curseur)
                {
                    _forme = forme;
                    break;
                }
            }
            DerniereLecture = $"drapeaux {info.Drapeaux:x} curseur 0x{info.Curseur:x} ({_forme})";
        }
    }

    private static (nint, FormeCurseur)[] Standards() =>
    [
        (LoadCursor(0, 32512), FormeCurseur.Fleche),       // IDC_ARROW
        (LoadCursor(0, 32513), FormeCurseur.Texte),        // IDC_IBEAM
        (LoadCursor(0, 32514), FormeCurseur.Attente),      // IDC_WAIT
        (LoadCursor(0, 32515), FormeCurseur.Croix),        // IDC_CROSS
        (LoadCursor(0, 32516), FormeCurseur.FlecheHaut),   // IDC_UPARROW
        (LoadCursor(0, 32642), FormeCurseur.RedimNordOuestSudEst), // IDC_SIZENWSE
        (LoadCursor(0, 32643), FormeCurseur.RedimNordEstSudOuest), // IDC_SIZENESW
        (LoadCursor(0, 32644), FormeCurseur.RedimOuestEst),        // IDC_SIZEWE
        (LoadCursor(0, 32645), FormeCurseur.RedimNordSud),         // IDC_SIZENS
        (LoadCursor(0, 32646), FormeCurseur.Deplacer),     // IDC_SIZEALL
        (LoadCursor(0, 32648), FormeCurseur.Interdit),     // IDC_NO
        (LoadCursor(0, 32649), FormeCurseur.Main),         // IDC_HAND
        (LoadCursor(0, 32650), FormeCurseur.Demarrage),    // IDC_APPSTARTING
        (LoadCursor(0, 32651), FormeCurseur.Aide),         // IDC_HELP
    ];

    [StructLayout(LayoutKind.Sequential)]
    private struct InfoCurseur
    {
        public int Taille;
        public int Drapeaux;
        public nint Curseur;
        public int X;
        public int Y;
    }

    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool GetCursorInfo(ref InfoCurseur info);

    [DllImport("user32.dll", EntryPoint = "LoadCursorW")]
    private static extern nint LoadCursor(nint instance, nint nom);
}
