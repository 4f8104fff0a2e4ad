/*
 * Brings to the front a window owned by one of the given processes by asking the X window manager
 * to activate it. Activer opens the default display, reads the root window's list of managed
 * client windows, then reads each window's owner PID. The first window whose PID is in the list
 * gets an activation client message sent to the root window. Propriete reads one 32-bit-format
 * window property into an array and frees the Xlib buffer. The display is closed on every path
 * once opened.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;

namespace RalneRo.Host.Session.Linux;

/// <summary>
/// Met au premier plan une fenêtre déjà ouverte. On envoie au window manager
/// une requête _NET_ACTIVE_WINDOW, le geste standard de tout pager EWMH. La
/// fenêtre est trouvée par son _NET_WM_PID. Sans serveur X, OpenDisplay échoue
/// et l'appel renvoie false.
/// </summary>
[System.Runtime.Versioning.SupportedOSPlatform("linux")]
internal static partial class FenetresX11
{
    private const string LibX11 = "libX11.so.6";

    public static unsafe bool Activer(IReadOnlyList<int> pids)
    {
        // An empty list returns false without opening a display.
        if (pids.Count == 0)
        {
            return false;
        }
        var dpy = X11.OpenDisplay(null);
        if (dpy == nint.Zero)
        {
            return false;
        }
        try
        {
            var racine = X11.RootWindow(dpy, X11.DefaultScreen(dpy));
            var listeClients = XInternAtom(dpy, "_NET_CLIENT_LIST", 0);
            var pidNet = XInternAtom(dpy, "_NET_WM_PID", 0);
            var fenetreActive = XInternAtom(dpy, "_NET_ACTIVE_WINDOW", 0);
            var clients = Propriete(dpy, racine, listeClients);
            for (var i = 0; i < clients.Length; i++)
            {
                var fenetre = clients[i];
                var proprietaire = Propriete(dpy, fenetre, pidNet);
                // Windows without a PID property are skipped, and only the first value of the
                // property is compared.
                if (proprietaire.Length == 0 || !pids.Contains((int)proprietaire[0]))
                {
                    continue;
                }

                // XClientMessageEvent dans un XEvent (24 longs) : type, serial,
                // send_event, display, window, message_type, format, data.l[].
                const int ClientMessage = 33;
                const int SourcePager = 2;
                const int Masque = (1 << 19) | (1 << 20); // SubstructureNotify | SubstructureRedirect
                // 192 bytes is 24 longs of 8 bytes. The buffer is cleared so the unused data.l
                // fields are sent as zero.
                var evenement = stackalloc byte[192];
                new Span<byte>(evenement, 192).Clear();
                *(int*)evenement = ClientMessage;
                *(int*)(evenement + 16) = 1;
                *(nint*)(evenement + 24) = dpy;
                *(nint*)(evenement + 32) = (nint)fenetre;
                *(nint*)(evenement + 40) = (nint)fenetreActive;
                *(int*)(evenement + 48) = 32;
                *(nint*)(evenement + 56) = SourcePager;
                // Sent to the root window with the substructure masks so the window manager
                // receives the request, not the client window.
                XSendEvent(dpy, racine, 0, Masque, (nint)evenement);
                // XSendEvent only queues the event; the flush pushes it to the server before
                // returning.
                X11.Flush(dpy);
                // Only the first matching window is activated; the other windows are not looked
                // at.
                return true;
            }
            return false;
        }
        finally
        {
            X11.CloseDisplay(dpy);
        }
    }

    /// <summary>
    /// Asks for up to 4096 32-bit units of any type, without deleting the property.
    /// </summary>
    private static nuint[] Propriete(nint dpy, nuint fenetre, nuint atome)
    {
        if (XGetWindowProperty(dpy, fenetre, atome, 0, 4096, 0, 0,
                out _, out var format, out var elements, out _, out var donnees) != 0 || donnees == nint.Zero)
        {
            // A failed call or an absent property gives an empty array, which Activer treats as no
            // match.
            return Array.Empty<nuint>();
        }
        try
        {
            // Format 32 : un long C par élément, de la taille d'un pointeur.
            if (format != 32)
            {
                return Array.Empty<nuint>();
            }
            var valeurs = new nuint[(int)elements];
            for (var i = 0; i < valeurs.Length; i++)
            {
                // Format-32 items are C longs, so they are read at pointer-size strides.
                valeurs[i] = (nuint)Marshal.ReadIntPtr(donnees, i * IntPtr.Size);
            }
            return valeurs;
        }
        finally
        {
            // The buffer is freed even when the format is rejected.
            X11.Free(donnees);
        }
    }

    [LibraryImport(LibX11)]
    private static partial int XSendEvent(nint dpy, nuint fenetre, int propager, nint masque,
        nint evenement);

    [LibraryImport(LibX11)]
    private static partial nuint XInternAtom(nint dpy, [MarshalAs(UnmanagedType.LPUTF8Str)] string nom, int existantSeulement);

    [LibraryImport(LibX11)]
    private static partial int XGetWindowProperty(nint dpy, nuint fenetre, nuint propriete,
        nint decalage, nint longueur, int supprimer, nuint typeDemande,
        out nuint type, out int format, out nuint elements, out nuint restants, out nint donnees);
}
