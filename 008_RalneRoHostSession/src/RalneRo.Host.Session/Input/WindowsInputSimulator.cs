using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using RalneRo.Protocol;
using Microsoft.Extensions.Logging;

namespace RalneRo.Host.Session.Input;

/// <summary>
/// Injection Windows par <c>SendInput</c> : souris absolue sur le bureau virtuel,
/// relative, boutons, molette, touches (code virtuel et code de balayage) et texte
/// Unicode. Chaque entrée porte <see cref="MarqueInjection"/>. Les touches et
/// boutons enfoncés sont retenus pour être relâchés d'un coup.
/// </summary>
[SupportedOSPlatform("windows")]
public sealed partial class WindowsInputSimulator : IInputSimulator
{
    private const uint EntreeSouris = 0, EntreeClavier = 1;
    private const uint SourisDeplacement = 0x0001, SourisAbsolue = 0x8000, SourisBureauVirtuel = 0x4000;
    private const uint SourisMolette = 0x0800;
    private const uint ToucheEtendue = 0x0001, ToucheRelachee = 0x0002, ToucheUnicode = 0x0004;
    private const int CranMolette = 120;

    private readonly ILogger _logger;
    private readonly object _verrou = new();
    private readonly HashSet<int> _touches = [];
    private readonly HashSet<MouseButtonButton> _boutons = [];
    private DateTime _dernierEchec = DateTime.MinValue;

    public WindowsInputSimulator(ILogger logger) => _logger = logger;

    public void DeplacerSouris(int xGlobal, int yGlobal)
    {
        int x0 = GetSystemMetrics(76), y0 = GetSystemMetrics(77);           // SM_XVIRTUALSCREEN, SM_YVIRTUALSCREEN
        int largeur = GetSystemMetrics(78), hauteur = GetSystemMetrics(79); // SM_CXVIRTUALSCREEN, SM_CYVIRTUALSCREEN
        if (largeur <= 1 || hauteur <= 1) return;
        int nx = (int)Math.Round((xGlobal - x0) * 65535.0 / (largeur - 1));
        int ny = (int)Math.Round((yGlobal - y0) * 65535.0 / (hauteur - 1));
        Souris(Math.Clamp(nx, 0, 65535), Math.Clamp(ny, 0, 65535), 0, SourisDeplacement | SourisAbsolue | SourisBureauVirtuel);
    }

    public void DeplacerSourisRelative(int dx, int dy) => Souris(dx, dy, 0, SourisDeplacement);

    public void AppliquerBoutonSouris(MouseButtonButton bouton, bool enfonce)
    {
        var (drapeau, donnee) = (bouton, enfonce) switch
        {
            (MouseButtonButton.Left, true) => (0x0002u, 0u),
            (MouseButtonButton.Left, false) => (0x0004u, 0u),
            (MouseButtonButton.Right, true) => (0x0008u, 0u),
            (MouseButtonButton.Right, false) => (0x0010u, 0u),
            (MouseButtonButton.Middle, true) => (0x0020u, 0u),
            (MouseButtonButton.Middle, false) => (0x0040u, 0u),
            (MouseButtonButton.Precedent, _) => (enfonce ? 0x0080u : 0x0100u, 1u), // XBUTTON1
            _ => (enfonce ? 0x0080u : 0x0100u, 2u),                               // XBUTTON2
        };
        lock (_verrou)
        {
            if (enfonce) _boutons.Add(bouton); else _boutons.Remove(bouton);
        }
        Souris(0, 0, donnee, drapeau);
    }

    public void Molette(int delta) => Souris(0, 0, unchecked((uint)(delta * CranMolette)), SourisMolette);

    public void AppliquerTouche(int virtualKey, bool enfonce)
    {
        ushort vk = (ushort)virtualKey;
        ushort balayage = (ushort)MapVirtualKeyW(vk, 0); // MAPVK_VK_TO_VSC
        uint drapeaux = (enfonce ? 0 : ToucheRelachee) | (EstEtendue(vk) ? ToucheEtendue : 0);
        lock (_verrou)
        {
            if (enfonce) _touches.Add(virtualKey); else _touches.Remove(virtualKey);
        }
        Envoyer([Clavier(vk, balayage, drapeaux)]);
    }

    public void FrapperTexte(string texte)
    {
        var entrees = new List<Entree>(texte.Length * 2);
        foreach (char c in texte)
        {
            entrees.Add(Clavier(0, c, ToucheUnicode));
            entrees.Add(Clavier(0, c, ToucheUnicode | ToucheRelachee));
        }
        if (entrees.Count > 0) Envoyer([.. entrees]);
    }

    public void RelacherTout()
    {
        int[] touches;
        MouseButtonButton[] boutons;
        lock (_verrou)
        {
            touches = [.. _touches];
            boutons = [.. _boutons];
        }
        foreach (var touche in touches) AppliquerTouche(touche, false);
        foreach (var bouton in boutons) AppliquerBoutonSouris(bouton, false);
    }

    public void Dispose() => RelacherTout();

    /// <summary>Touches du pavé étendu : flèches, bloc d'édition, Ctrl et Alt de droite, Windows, menu, pavé « / », verrouillage numérique.</summary>
    private static bool EstEtendue(ushort vk) => vk is >= 0x21 and <= 0x28 // PageUp..Down, Fin, Origine, flèches
        or 0x2D or 0x2E or 0x5B or 0x5C or 0x5D or 0x6F or 0x90 or 0xA3 or 0xA5 or 0x2C;

    private void Souris(int dx, int dy, uint donnee, uint drapeaux) =>
        Envoyer([new Entree { Type = EntreeSouris, U = new Union { Souris = new EntreeSourisNative { Dx = dx, Dy = dy, Donnee = donnee, Drapeaux = drapeaux, Extra = MarqueInjection.Pointeur } } }]);

    private static Entree Clavier(ushort vk, ushort balayage, uint drapeaux) =>
        new() { Type = EntreeClavier, U = new Union { Clavier = new EntreeClavierNative { Vk = vk, Balayage = balayage, Drapeaux = drapeaux, Extra = MarqueInjection.Pointeur } } };

    private unsafe void Envoyer(Entree[] entrees)
    {
        uint envoyees;
        fixed (Entree* p = entrees)
            envoyees = SendInput((uint)entrees.Length, p, sizeof(Entree));
        if (envoyees == entrees.Length) return;
        // Bureau sécurisé ou processus plus élevé au premier plan (UIPI) : au plus un avertissement par 5 s.
        var maintenant = DateTime.UtcNow;
        if (maintenant - _dernierEchec < TimeSpan.FromSeconds(5)) return;
        _dernierEchec = maintenant;
        _logger.LogWarning("SendInput : {Envoyees}/{Total} entrée(s) injectée(s) (code {Code}).",
            envoyees, entrees.Length, Marshal.GetLastPInvokeError());
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct EntreeSourisNative
    {
        public int Dx, Dy;
        public uint Donnee, Drapeaux, Temps;
        public nint Extra;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct EntreeClavierNative
    {
        public ushort Vk, Balayage;
        public uint Drapeaux, Temps;
        public nint Extra;
    }

    [StructLayout(LayoutKind.Explicit)]
    private struct Union
    {
        [FieldOffset(0)] public EntreeSourisNative Souris;
        [FieldOffset(0)] public EntreeClavierNative Clavier;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct Entree
    {
        public uint Type;
        public Union U;
    }

    [LibraryImport("user32.dll", SetLastError = true)]
    private static unsafe partial uint SendInput(uint nombre, Entree* entrees, int taille);

    [LibraryImport("user32.dll")]
    private static partial int GetSystemMetrics(int index);

    [LibraryImport("user32.dll")]
    private static partial uint MapVirtualKeyW(uint code, uint type);
}
