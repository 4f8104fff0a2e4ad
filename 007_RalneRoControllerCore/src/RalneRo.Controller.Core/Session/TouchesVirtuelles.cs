/*
 * Translates Avalonia keys into Windows virtual-key codes through one table, built once on first
 * use of the class and only read afterwards. Traduire looks a key up, and Equivalences exposes the
 * same table read-only.
 */
using Avalonia.Input;

namespace RalneRo.Controller.Core.Session;

/// <summary>La traduction des touches Avalonia en codes de touches virtuelles Windows.</summary>
public static class TouchesVirtuelles
{
    private static readonly Dictionary<Key, int> Table = Construire();

    /// <summary>Les équivalences : la touche Avalonia et son code virtuel.</summary>
    public static IReadOnlyDictionary<Key, int> Equivalences => Table;

    /// <summary>
    /// Gives null instead of throwing for any key the table lacks, so callers must handle keys left
    /// unmapped.
    /// </summary>
    public static int? Traduire(Key cle) => Table.TryGetValue(cle, out var code) ? code : null;

    private static Dictionary<Key, int> Construire()
    {
        // The loops below add an offset to a Key value, so they rely on letters, digits, keypad
        // digits and F1 to F12 each being consecutive in Avalonia's Key enum.
        var t = new Dictionary<Key, int>();
        // Les lettres et les chiffres : leur code ASCII.
        for (var i = 0; i <= 25; i++) t[Key.A + i] = 'A' + i;
        // For example, D7 gives '0' + 7, that is 0x37.
        for (var i = 0; i <= 9; i++) t[Key.D0 + i] = '0' + i;
        // Le pavé numérique.
        for (var i = 0; i <= 9; i++) t[Key.NumPad0 + i] = 0x60 + i;
        // The keypad operators continue the keypad range, from 0x6A to 0x6F.
        t[Key.Multiply] = 0x6A;
        t[Key.Add] = 0x6B;
        t[Key.Separator] = 0x6C;
        t[Key.Subtract] = 0x6D;
        t[Key.Decimal] = 0x6E;
        t[Key.Divide] = 0x6F;
        // F1 à F12.
        for (var i = 0; i <= 11; i++) t[Key.F1 + i] = 0x70 + i;
        t[Key.Back] = 0x08;
        t[Key.Tab] = 0x09;
        t[Key.Clear] = 0x0C;
        t[Key.Enter] = 0x0D;
        t[Key.Pause] = 0x13;
        t[Key.CapsLock] = 0x14;
        t[Key.Escape] = 0x1B;
        t[Key.Space] = 0x20;
        t[Key.PageUp] = 0x21;
        t[Key.PageDown] = 0x22;
        t[Key.End] = 0x23;
        t[Key.Home] = 0x24;
        t[Key.Left] = 0x25;
        t[Key.Up] = 0x26;
        t[Key.Right] = 0x27;
        t[Key.Down] = 0x28;
        t[Key.Select] = 0x29;
        t[Key.Print] = 0x2A;
        t[Key.Execute] = 0x2B;
        t[Key.PrintScreen] = 0x2C;
        t[Key.Insert] = 0x2D;
        t[Key.Delete] = 0x2E;
        t[Key.Help] = 0x2F;
        t[Key.LWin] = 0x5B;
        t[Key.RWin] = 0x5C;
        t[Key.Apps] = 0x5D;
        t[Key.Sleep] = 0x5F;
        t[Key.NumLock] = 0x90;
        t[Key.Scroll] = 0x91;
        // Les modificateurs : le code générique, sans côté.
        t[Key.LeftShift] = 0x10;
        // Left and right variants share one code, so the side is lost and a reverse lookup from a
        // code back to a single key is not possible for these.
        t[Key.RightShift] = 0x10;
        t[Key.LeftCtrl] = 0x11;
        t[Key.RightCtrl] = 0x11;
        t[Key.LeftAlt] = 0x12;
        t[Key.RightAlt] = 0x12;
        // Les touches OEM.
        t[Key.OemSemicolon] = 0xBA;
        t[Key.OemPlus] = 0xBB;
        t[Key.OemComma] = 0xBC;
        t[Key.OemMinus] = 0xBD;
        t[Key.OemPeriod] = 0xBE;
        t[Key.OemQuestion] = 0xBF;
        t[Key.OemTilde] = 0xC0;
        t[Key.OemOpenBrackets] = 0xDB;
        t[Key.OemPipe] = 0xDC;
        t[Key.OemCloseBrackets] = 0xDD;
        t[Key.OemQuotes] = 0xDE;
        t[Key.Oem8] = 0xDF;
        t[Key.OemBackslash] = 0xE2;
        return t;
    }
}
