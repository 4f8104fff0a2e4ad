using System.Collections.Generic;
using RalneRo.Protocol;

namespace RalneRo.Controller.Core.Session;

/// <summary>
/// Combinaison de clavier : un libellé et les touches virtuelles à enfoncer dans l'ordre.
/// </summary>
public readonly record struct ComboClavier(
    string Libelle,
    int[] VirtualKeys)
{
    /// <summary>
    /// Appuis puis relâchements, dans l'ordre d'enfoncement puis l'inverse.
    /// </summary>
    public IEnumerable<(int VirtualKey, bool Enfonce)> VersSequences()
    {
        // Example, Alt + F4: Menu down, F4 down, F4 up, Menu up. Modifiers stay held until the
        // main key is released. An empty array yields nothing.
        foreach (var k in VirtualKeys) yield return (k, true);
        for (var i = VirtualKeys.Length - 1; i >= 0; i--) yield return (VirtualKeys[i], false);
    }
}

/// <summary>
/// Combinaisons de clavier proposées à l'utilisateur, dans l'ordre d'affichage.
/// </summary>
public static class CombosClavier
{
    /// <summary>
    /// Array order is the display order; each entry lists modifiers first, as VersSequences presses
    /// them in that order.
    /// </summary>
    public static readonly ComboClavier[] Tous =
    [
        new("Échap", [(int)VirtualKey.Escape]),
        new("Alt + F4", [(int)VirtualKey.Menu, (int)VirtualKey.F4]),
        new("Alt + Tab", [(int)VirtualKey.Menu, (int)VirtualKey.Tab]),
        new("Alt + Échap", [(int)VirtualKey.Menu, (int)VirtualKey.Escape]),
        new("Ctrl + Échap", [(int)VirtualKey.Control, (int)VirtualKey.Escape]),
        new("Win + D", [(int)VirtualKey.LWin, (int)VirtualKey.D]),
        new("Win + E", [(int)VirtualKey.LWin, (int)VirtualKey.E]),
        new("Win + I", [(int)VirtualKey.LWin, (int)VirtualKey.I]),
        new("Win + L", [(int)VirtualKey.LWin, (int)VirtualKey.L]),
        new("Win + R", [(int)VirtualKey.LWin, (int)VirtualKey.R]),
    ];

    /// <summary>Touches modificatrices du panneau clavier, avec leur libellé.</summary>
    public static readonly (int VirtualKey, string Libelle)[] Modificateurs =
    [
        ((int)VirtualKey.Control, "Ctrl"),
        ((int)VirtualKey.Menu, "Alt"),
        ((int)VirtualKey.Shift, "Maj"),
        ((int)VirtualKey.LWin, "Win"),
    ];
}
