using System.Runtime.InteropServices;

namespace RalneRo.Host.Session.Linux;

internal sealed partial class CaptureX11
{
    /// <summary>
    /// <c>XDestroyImage</c> (macro d'Xutil.h) : appelle la fonction de destruction
    /// portée par l'image elle-même (<see cref="X11.XImageDestroy"/>).
    /// </summary>
    private static unsafe void Detruire(nint image)
    {
        var detruire = (delegate* unmanaged[Cdecl]<nint, int>)Marshal.ReadIntPtr(image, X11.XImageDestroy);
        detruire(image);
    }
}
