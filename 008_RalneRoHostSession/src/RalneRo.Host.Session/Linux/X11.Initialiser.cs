using System.Runtime.InteropServices;

namespace RalneRo.Host.Session.Linux;

internal static partial class X11
{
    /// <summary>
    /// Une fois par processus, avant toute connexion : Xlib sûre entre fils
    /// (<c>XInitThreads</c>) et <see cref="GestionnaireErreur"/> à la place du gestionnaire
    /// par défaut, qui abattrait le processus à la première erreur X.
    /// </summary>
    public static unsafe void Initialiser()
    {
        if (Interlocked.Exchange(ref _initialise, 1) != 0) return;
        InitThreads();
        SetErrorHandler((nint)(delegate* unmanaged[Cdecl]<nint, nint, int>)&GestionnaireErreur);
    }
}
