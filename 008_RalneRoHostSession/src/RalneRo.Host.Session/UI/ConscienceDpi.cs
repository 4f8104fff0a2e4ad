/*
 * Opts the process into per-monitor DPI awareness, v2 context, on Windows 10 build 1703 or later,
 * and does nothing on older systems.
 */
using System.Runtime.InteropServices;

namespace RalneRo.Host.Session;

internal static class ConscienceDpi
{
    private static readonly nint PerMonitorV2 = new(-4);

    public static void Configurer()
    {
        if (!OperatingSystem.IsWindowsVersionAtLeast(10, 0, 1703))
        {
            return;
        }

        // The return value is ignored and a missing export is swallowed, so a failure leaves the
        // DPI awareness unchanged.
        try
        {
            SetProcessDpiAwarenessContext(PerMonitorV2);
        }
        catch (EntryPointNotFoundException)
        {
        }
    }

    [DllImport("user32.dll")]
    private static extern bool SetProcessDpiAwarenessContext(nint value);
}
