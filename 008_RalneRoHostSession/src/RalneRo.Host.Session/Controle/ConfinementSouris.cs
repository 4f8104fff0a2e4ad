using System;
using System.Runtime.InteropServices;
using System.Threading;
using Avalonia;
using Avalonia.Input;

namespace RalneRo.Host.Session.Controle;

/// <summary>
/// Confinement natif du pointeur Windows (ClipCursor) sur la zone de l'image reçue en session Contrôle.
/// Libération explicite par la combinaison Ctrl+Alt+P ou par appel à Liberer.
/// </summary>
internal static class ConfinementSouris
{
    [DllImport("user32.dll", EntryPoint = "ClipCursor", SetLastError = true)]
    private static extern bool ClipCursor(ref Rect32 rect);

    /// <summary>
    /// Passing a null pointer to ClipCursor removes the confinement.
    /// </summary>
    [DllImport("user32.dll", EntryPoint = "ClipCursor", SetLastError = true)]
    private static extern bool ClipCursor(nint aucun);

    private static bool _actif;

    public const string Combinaison = "Ctrl + Alt + P";

    public static bool Actif => Volatile.Read(ref _actif);

    /// <summary>
    /// HasFlag lets extra modifiers such as Shift still match.
    /// </summary>
    public static bool EstCombinaisonLiberation(Key touche, KeyModifiers modificateurs) =>
        touche == Key.P
        && modificateurs.HasFlag(KeyModifiers.Control)
        && modificateurs.HasFlag(KeyModifiers.Alt);

    /// <summary>
    /// Rectangle d'écran à confiner entre deux coins, ou null quand la largeur
    /// ou la hauteur obtenue est inférieure à 1.
    /// </summary>
    public static PixelRect? Rectangle(PixelPoint hautGauche, PixelPoint basDroit)
    {
        // The -1 shrinks each side by one pixel. For example, corners (100,50) and (900,650) give
        // a 799×599 rectangle at (100,50), so its Right is 899. Two corners closer than 2 pixels
        // apart return null.
        int largeur = basDroit.X - hautGauche.X - 1;
        int hauteur = basDroit.Y - hautGauche.Y - 1;
        if (largeur < 1 || hauteur < 1)
            return null;

        return new PixelRect(hautGauche.X, hautGauche.Y, largeur, hauteur);
    }

    public static bool Confiner(PixelRect zone)
    {
        if (!OperatingSystem.IsWindows())
            return false;

        var rect = new Rect32
        {
            Gauche = zone.X,
            Haut = zone.Y,
            Droite = zone.Right,
            Bas = zone.Bottom
        };

        // Actif reads true during the call and stays true only if ClipCursor succeeds.
        Volatile.Write(ref _actif, true);
        bool fonctionne = ClipCursor(ref rect);
        if (!fonctionne)
            Volatile.Write(ref _actif, false);
        return fonctionne;
    }

    public static void Liberer()
    {
        if (OperatingSystem.IsWindows())
            ClipCursor(IntPtr.Zero);
        // The flag is cleared even off Windows and whatever ClipCursor returns.
        Volatile.Write(ref _actif, false);
    }

    /// <summary>
    /// The field order must stay left, top, right, bottom to match the Win32 RECT layout passed to
    /// ClipCursor.
    /// </summary>
    private struct Rect32
    {
        public int Gauche;
        public int Haut;
        public int Droite;
        public int Bas;
    }
}
