using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Text;
using Microsoft.Extensions.Logging;
using RalneRo.Host.Session.Input;
using RalneRo.Protocol;
namespace RalneRo.Host.Session.Linux;
/// <summary>
/// Clavier et souris injectés par l'extension XTEST.
///
/// <para>XTEST place le pointeur dans la fenêtre racine : les coordonnées reçues du
/// contrôleur sont globales. Les touches passent par le keycode que la disposition du
/// serveur associe au keysym ; le texte libre emprunte un keycode libre le temps d'un
/// appui puis le rend vide.</para>
/// </summary>
[SupportedOSPlatform("linux")]
internal sealed class EntreesX11 : IInputSimulator, IDisposable
{
    private static readonly bool Trace =
        Environment.GetEnvironmentVariable("RALNERO_TRACE_ENTREES") == "1";

    private readonly ILogger _logger;
    private readonly bool _azerty;
    private readonly byte _codeLibre;
    private nint _dpy;
    private readonly object _verrou = new();
    /// <summary>
    /// Keys and buttons still held are tracked so that RelacherTout can release them.
    /// </summary>
    private readonly HashSet<int> _touches = [];
    private readonly HashSet<MouseButtonButton> _boutons = [];

    /// <summary>
    /// Le reste de la molette, en unités de 120 par cran : les fractions s'accumulent
    /// jusqu'au cran suivant.
    /// </summary>
    private int _resteMolette;

    public EntreesX11(ILogger logger)
    {
        _logger = logger;
        X11.Initialiser();
        _dpy = X11.OpenDisplay(null);
        if (_dpy == 0)
            throw new InvalidOperationException("Affichage X11 inaccessible pour l'injection des entrées.");
        if (X11.TestQueryExtension(_dpy, out _, out _, out _, out _) == 0)
            _logger.LogWarning("Extension XTEST absente du serveur X : clavier et souris du contrôleur sans effet.");
        _azerty = DispositionAzerty();
        _codeLibre = TrouverCodeLibre();
        _logger.LogInformation(
            "Entrées X11 (XTEST) : disposition {Disposition}, keycode libre pour le texte : {Code}.",
            _azerty ? "AZERTY" : "QWERTY", _codeLibre == 0 ? "aucun" : (object)_codeLibre);
    }

    public void DeplacerSouris(int xGlobal, int yGlobal)
    {
        lock (_verrou)
        {
            // Screen -1 tells XTEST to use the current screen.
            X11.TestFakeMotionEvent(_dpy, -1, xGlobal, yGlobal, 0);
            X11.Flush(_dpy);
            if (Trace)
                _logger.LogInformation("Entrées X11 : souris → {X},{Y}.", xGlobal, yGlobal);
        }
    }

    /// <summary>
    /// Mouvement relatif du pointeur ; un mouvement nul est ignoré.
    /// </summary>
    public void DeplacerSourisRelative(int dx, int dy)
    {
        if (dx == 0 && dy == 0) return;
        lock (_verrou)
        {
            X11.TestFakeRelativeMotionEvent(_dpy, dx, dy, 0);
            X11.Flush(_dpy);
        }
    }

    public void AppliquerBoutonSouris(MouseButtonButton bouton, bool enfonce)
    {
        var boutonX11 = bouton switch
        {
            MouseButtonButton.Right => 3u,
            MouseButtonButton.Middle => 2u,
            MouseButtonButton.Precedent => 8u,
            MouseButtonButton.Suivant => 9u,
            _ => 1u,
        };
        lock (_verrou)
        {
            X11.TestFakeButtonEvent(_dpy, boutonX11, enfonce ? 1 : 0, 0);
            if (Trace)
                _logger.LogInformation("Entrées X11 : bouton {Bouton} {Etat}.", boutonX11, enfonce ? "enfoncé" : "relâché");
            X11.Flush(_dpy);
            if (enfonce)
                _boutons.Add(bouton);
            else
                _boutons.Remove(bouton);
        }
    }

    public void Molette(int delta)
    {
        lock (_verrou)
        {
            // The remainder keeps its sign, and division truncates toward zero. For example, 180
            // gives one notch and leaves 60, and -50 gives no notch and leaves -50.
            _resteMolette += delta;
            var crans = _resteMolette / 120;
            _resteMolette -= crans * 120;
            // With zero notches the loop does not run, so the choice of button has no effect.
            var bouton = crans > 0 ? 4u : 5u; // 4 = défilement haut, 5 = bas
            for (var i = 0; i < Math.Abs(crans); i++)
            {
                X11.TestFakeButtonEvent(_dpy, bouton, 1, 0);
                X11.TestFakeButtonEvent(_dpy, bouton, 0, 0);
            }
            X11.Flush(_dpy);
        }
    }

    public void AppliquerTouche(int virtualKey, bool enfonce)
    {
        var keysym = ToucheX11.Keysym(virtualKey, _azerty);
        if (keysym == 0) return;
        lock (_verrou)
        {
            var keycode = X11.KeysymToKeycode(_dpy, keysym);
            // A keysym the server layout cannot produce is dropped and not tracked as held.
            if (keycode == 0) return;
            X11.TestFakeKeyEvent(_dpy, keycode, enfonce ? 1 : 0, 0);
            if (Trace)
                _logger.LogInformation("Entrées X11 : touche VK 0x{Vk:X2} → keycode {Code} {Etat}.", virtualKey, keycode, enfonce ? "enfoncée" : "relâchée");
            X11.Flush(_dpy);
            if (enfonce)
                _touches.Add(virtualKey);
            else
                _touches.Remove(virtualKey);
        }
    }

    /// <summary>
    /// Frappe le texte rune par rune sur le keycode libre, réaffecté au keysym de chaque
    /// caractère le temps d'un appui ; les caractères de contrôle sont ignorés.
    /// </summary>
    public void FrapperTexte(string texte)
    {
        if (string.IsNullOrEmpty(texte) || _codeLibre == 0) return;
        lock (_verrou)
        {
            foreach (var lettre in texte.EnumerateRunes())
            {
                // Latin-1 characters keep their code as keysym, others get 0x01000000 added. For
                // example, é (U+00E9) gives 0xE9 and € (U+20AC) gives 0x10020AC.
                if (Rune.IsControl(lettre)) continue;
                // Latin-1 par code Unicode, le reste par le tableau Unicode direct de X.
                var keysym = (nuint)(lettre.Value < 0x100
                    ? lettre.Value
                    : 0x01000000 | lettre.Value);
                // Both columns get the same keysym, so Shift does not change the character. XSync
                // lets the server apply the mapping before the key press.
                X11.ChangeKeyboardMapping(_dpy, _codeLibre, 2, [keysym, keysym], 1);
                X11.Sync(_dpy, 0);
                X11.TestFakeKeyEvent(_dpy, _codeLibre, 1, 0);
                X11.TestFakeKeyEvent(_dpy, _codeLibre, 0, 0);
                // This waits for the press and release to be handled before the next character
                // remaps the keycode.
                X11.Sync(_dpy, 0);
            }
            // The keycode is emptied again so that it carries no keysym after the text.
            X11.ChangeKeyboardMapping(_dpy, _codeLibre, 2, [0, 0], 1);
            X11.Flush(_dpy);
        }
    }

    public void RelacherTout()
    {
        lock (_verrou)
        {
            // Only keys and buttons pressed through this instance are released, each with a single
            // release event.
            foreach (var vk in _touches.ToArray())
            {
                var keycode = X11.KeysymToKeycode(_dpy, ToucheX11.Keysym(vk, _azerty));
                if (keycode != 0) X11.TestFakeKeyEvent(_dpy, keycode, 0, 0);
            }
            foreach (var bouton in _boutons.ToArray())
            {
                var code = bouton switch
                {
                    MouseButtonButton.Right => 3u,
                    MouseButtonButton.Middle => 2u,
                    MouseButtonButton.Precedent => 8u,
                    MouseButtonButton.Suivant => 9u,
                    _ => 1u,
                };
                X11.TestFakeButtonEvent(_dpy, code, 0, 0);
            }
            _touches.Clear();
            _boutons.Clear();
            X11.Flush(_dpy);
        }
    }

    public void Dispose()
    {
        // Held keys and buttons are released while the display is still open.
        RelacherTout();
        lock (_verrou)
        {
            if (_dpy != 0) { X11.CloseDisplay(_dpy); _dpy = 0; }
        }
    }

    /// <summary>
    /// AZERTY si la touche qui porte le <c>2</c> produit « é » au premier niveau.
    /// </summary>
    private bool DispositionAzerty()
    {
        var kc = X11.KeysymToKeycode(_dpy, 0x32); // 2
        if (kc == 0) return false;
        var tete = X11.GetKeyboardMapping(_dpy, kc, 1, out var par);
        // This reads the first keysym at the first level. 0xE9 is the Latin-1 keysym of é.
        try { return tete != 0 && par > 0 && Marshal.ReadIntPtr(tete) == 0xE9; }
        finally { if (tete != 0) X11.Free(tete); }
    }

    /// <summary>
    /// Le plus haut keycode de la plage du serveur qui ne porte aucun keysym ; 0 si aucun.
    /// </summary>
    private byte TrouverCodeLibre()
    {
        // The mapping holds par keysyms for each keycode from min to max, in order.
        X11.DisplayKeycodes(_dpy, out var min, out var max);
        var tete = X11.GetKeyboardMapping(_dpy, (byte)min, max - min + 1, out var par);
        if (tete == 0) return 0;
        try
        {
            // The scan runs from the highest keycode down, so the highest free one is chosen.
            for (var k = max; k >= min; k--)
            {
                var libre = true;
                // The keysym for column i of keycode k sits at ((k - min) × par + i) × pointer
                // size bytes.
                for (var i = 0; i < par && libre; i++)
                    libre = Marshal.ReadIntPtr(tete, ((k - min) * par + i) * IntPtr.Size) == 0;
                if (libre) return (byte)k;
            }
            return 0;
        }
        finally { X11.Free(tete); }
    }
}
