/*
 * Turns a machine id into a fixed card colour: the hash of its characters picks a hue, and with
 * fixed saturation and lightness that hue is converted to a packed 0xRRGGBB value.
 */
namespace RalneRo.Controller.Core.Carnet;

/// <summary>Couleur déterministe, stable au redémarrage, d'une carte mémorisée.</summary>
public static class CouleurCarte
{
    public static uint PourId(string machineId)
    {
        ArgumentNullException.ThrowIfNull(machineId);
        uint hash = 2166136261;
        foreach (var c in machineId)
        {
            unchecked { hash = (hash ^ c) * 16777619; }
        }

        return HslVersRgb(hash % 360, 0.55, 0.38);
    }

    internal static uint HslVersRgb(double h, double satur, double lum)
    {
        var c = (1 - Math.Abs((2 * lum) - 1)) * satur;
        var x = c * (1 - Math.Abs(((h / 60) % 2) - 1));
        var m = lum - (c / 2);
        var (r, g, b) = h switch
        {
            < 60 => (c, x, 0.0),
            < 120 => (x, c, 0.0),
            < 180 => (0.0, c, x),
            < 240 => (0.0, x, c),
            < 300 => (x, 0.0, c),
            _ => (c, 0.0, x),
        };
        // Channels are truncated, not rounded: hue 0 gives c 0.418 and m 0.171, so red 150 and
        // green and blue 43, which packs to 0x962B2B.
        return ((uint)((r + m) * 255) << 16) | ((uint)((g + m) * 255) << 8) | (uint)((b + m) * 255);
    }
}
