/*
 * Implements a local clipboard on X11 with a hidden 1x1 window. The window owns CLIPBOARD,
 * receives XFixes selection-change events and answers other clients' conversion requests. All Xlib
 * calls run on one background thread. Public methods queue a closure through Executer and block up
 * to three seconds for its result, while Boucle alternates between draining X events, running
 * queued work and polling the connection socket. Sequence counts clipboard changes: writes made
 * here bump it themselves, and the matching XFixes notification is swallowed through
 * _notificationsPropresAttendues. Reading from another owner goes through Convertir, which pumps
 * events itself until the owner's SelectionNotify arrives.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using RalneRo.Controller.Client.PressePapiers;
using Microsoft.Extensions.Logging;

namespace RalneRo.Host.Session.Linux;

/// <summary>
/// Presse-papiers X11 sans dépendance ni enregistrement global : une fenêtre invisible
/// dédiée reçoit les notifications XFixes, possède la sélection CLIPBOARD,
/// relaie son contenu et sert les demandes de cet agent.
/// </summary>
[SupportedOSPlatform("linux")]
internal sealed partial class PressePapiersX11 : IPressePapiersLocal
{
    private const string LibX11 = "libX11.so.6";
    private const int SelectionClear = 29;
    private const int SelectionRequest = 30;
    private const int SelectionNotify = 31;
    /// <summary>
    /// Size of the XEvent union in 64-bit Xlib; every event buffer here is allocated at this size.
    /// </summary>
    private const int TailleEvenement = 192;

    /// <summary>
    /// How long Convertir waits for the owner's SelectionNotify before treating a conversion as
    /// refused.
    /// </summary>
    private static readonly TimeSpan DelaiLecture = TimeSpan.FromMilliseconds(800);

    private readonly ILogger _logger;
    /// <summary>
    /// Consumed only by the event thread, so Xlib and the mutable fields below are used from that
    /// single thread.
    /// </summary>
    private readonly BlockingCollection<Action> _travaux = new();
    private readonly Thread _fil;
    private readonly nint _dpy;
    private readonly nuint _fenetre;
    private readonly int _baseXFixes;
    private readonly nuint _clipboard;
    private readonly nuint _targets;
    private readonly nuint _utf8;
    private readonly nuint _string;
    private readonly nuint _text;
    private readonly nuint _uriList;
    private readonly nuint _gnome;
    private readonly nuint _propriete;
    private readonly nuint _atom;
    /// <summary>
    /// Volatile because Dispose sets it from another thread while Boucle checks it on each
    /// iteration.
    /// </summary>
    private volatile bool _arret;
    /// <summary>
    /// Incremented with Interlocked on the event thread and read with Volatile.Read by callers;
    /// starts at 1.
    /// </summary>
    private uint _sequence = 1;
    /// <summary>
    /// Own ownership changes whose XFixes notification is still to be swallowed in Traiter.
    /// </summary>
    private int _notificationsPropresAttendues;
    /// <summary>
    /// Content served while this window owns the selection; Posseder sets it, and SelectionClear
    /// clears both fields.
    /// </summary>
    private string? _texte;
    private IReadOnlyList<string>? _fichiers;

    private PressePapiersX11(ILogger logger, nint dpy)
    {
        _logger = logger;
        _dpy = dpy;
        var ecran = X11.DefaultScreen(dpy);
        _fenetre = XCreateSimpleWindow(dpy, X11.RootWindow(dpy, ecran), 0, 0, 1, 1, 0, 0, 0);
        _clipboard = Atome("CLIPBOARD");
        _targets = Atome("TARGETS");
        _utf8 = Atome("UTF8_STRING");
        // STRING and ATOM are predefined atoms with fixed ids, so no server round trip is needed.
        _string = (nuint)31;
        _atom = (nuint)4;
        _text = Atome("TEXT");
        _uriList = Atome("text/uri-list");
        _gnome = Atome("x-special/gnome-copied-files");
        _propriete = Atome("RALNERO_PRESSE_PAPIERS");

        // XFixes events are numbered from this base; Traiter compares event types against it,
        // since selection notify is the extension's first event.
        if (XFixesQueryExtension(dpy, out _baseXFixes, out _) == 0)
            throw new InvalidOperationException("extension XFixes absente");
        // CLIPBOARD seul
        XFixesSelectSelectionInput(dpy, _fenetre, _clipboard, 1);
        X11.Flush(dpy);

        // Background thread, so it does not keep the process alive if Dispose is never called.
        _fil = new Thread(Boucle) { IsBackground = true, Name = "RalneRo presse-papiers X11" };
        _fil.Start();
    }

    /// <summary>
    /// Returns null instead of throwing when a library or entry point is missing, no display opens,
    /// or XFixes is absent; other exceptions propagate.
    /// </summary>
    public static PressePapiersX11? Creer(ILogger logger)
    {
        try
        {
            X11.Initialiser();
            var dpy = X11.OpenDisplay(null);
            if (dpy == nint.Zero)
            {
                logger.LogWarning("Presse-papiers indisponible : affichage X11 inaccessible.");
                return null;
            }
            return new PressePapiersX11(logger, dpy);
        }
        catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException or InvalidOperationException)
        {
            logger.LogWarning("Presse-papiers indisponible : {Motif}.", ex.Message);
            return null;
        }
    }

    /// <summary>
    /// Callers compare successive values to detect that the clipboard changed.
    /// </summary>
    public uint Sequence => Volatile.Read(ref _sequence);

    public ContenuPressePapiers? Lire() => Executer(LireSurFil);

    public uint EcrireTexte(string texte) => Executer(() => Posseder(texte, null));

    public uint EcrireFichiers(IReadOnlyList<string> chemins) => Executer(() => Posseder(null, chemins));

    public void Dispose()
    {
        // Set first so the loop exits after its current poll of at most 20 ms; the window and
        // display are released by the loop's finally, not here.
        _arret = true;
        _travaux.CompleteAdding();
        _fil.Join(TimeSpan.FromSeconds(1));
    }

    private T Executer<T>(Func<T> travail)
    {
        // RunContinuationsAsynchronously keeps waiters' continuations off the event thread; an
        // exception from travail resurfaces from Result wrapped in an AggregateException.
        var fin = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
        _travaux.Add(() =>
        {
            try { fin.SetResult(travail()); }
            catch (Exception ex) { fin.SetException(ex); }
        });
        if (!fin.Task.Wait(TimeSpan.FromSeconds(3)))
            throw new TimeoutException("presse-papiers X11 sans réponse");
        return fin.Task.Result;
    }

    private void Boucle()
    {
        // One event buffer reused for the thread's whole lifetime.
        var evenement = Marshal.AllocHGlobal(TailleEvenement);
        try
        {
            var connexion = XConnectionNumber(_dpy);
            // Each pass handles pending events, then all queued work, then polls the X socket for
            // up to 20 ms, so queued work waits at most about that long.
            while (!_arret)
            {
                TraiterEvenements(evenement);
                while (_travaux.TryTake(out var travail)) travail();
                Attendre(connexion, 20);
            }
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Presse-papiers X11 arrêté.");
        }
        finally
        {
            Marshal.FreeHGlobal(evenement);
            // Released on this thread because the display is only ever used here.
            XDestroyWindow(_dpy, _fenetre);
            X11.CloseDisplay(_dpy);
        }
    }

    private void TraiterEvenements(nint evenement)
    {
        while (XPending(_dpy) > 0)
        {
            XNextEvent(_dpy, evenement);
            Traiter(evenement);
        }
    }

    private void Traiter(nint ev)
    {
        // The event type is the first int of every XEvent.
        var type = Marshal.ReadInt32(ev);
        if (type == _baseXFixes)
        {
            // Owner field of the XFixes selection notify event in the 64-bit layout.
            var owner = Marshal.ReadIntPtr(ev, 48);
            // nos propres prises de possession ne sont pas des copies locales
            if ((nuint)owner == _fenetre && _notificationsPropresAttendues > 0)
            {
                _notificationsPropresAttendues--;
                return;
            }
            // Example: after Posseder the counter is 1; our own notification brings it to 0
            // without a bump, and the next foreign copy bumps Sequence.
            Interlocked.Increment(ref _sequence);
        }
        else if (type == SelectionClear)
        {
            // Another client took the selection; dropping the content makes Servir refuse and
            // LireSurFil stop returning it.
            _texte = null;
            _fichiers = null;
        }
        else if (type == SelectionRequest)
        {
            Repondre(ev);
        }
    }

    private uint Posseder(string? texte, IReadOnlyList<string>? fichiers)
    {
        // Content is stored before taking ownership so requests arriving right after are already
        // served; the returned sequence lets the caller recognise this write.
        _texte = texte;
        _fichiers = fichiers;
        _notificationsPropresAttendues++;
        var sequence = Interlocked.Increment(ref _sequence);
        // Time 0 is CurrentTime.
        XSetSelectionOwner(_dpy, _clipboard, _fenetre, 0);
        X11.Flush(_dpy);
        // le serveur peut refuser la possession
        if (XGetSelectionOwner(_dpy, _clipboard) != _fenetre)
        {
            // le compte pré-suppose la notification qui ne viendra pas
            _notificationsPropresAttendues--;
            throw new InvalidOperationException("possession du presse-papiers refusée par le serveur X");
        }
        return sequence;
    }

    private unsafe void Repondre(nint ev)
    {
        // Requestor, selection, target, property and time fields of the selection request event at
        // their 64-bit offsets.
        var demandeur = (nuint)Marshal.ReadIntPtr(ev, 40);
        var selection = (nuint)Marshal.ReadIntPtr(ev, 48);
        var cible = (nuint)Marshal.ReadIntPtr(ev, 56);
        var propriete = (nuint)Marshal.ReadIntPtr(ev, 64);
        var temps = (nuint)Marshal.ReadIntPtr(ev, 72);
        if (propriete == 0)
            propriete = cible; // client ancien : propriété absente = cible convenue

        // Only CLIPBOARD requests reach Servir; any other selection gets a refusal.
        var ok = selection == _clipboard && Servir(demandeur, cible, propriete);

        var reponse = Marshal.AllocHGlobal(TailleEvenement);
        try
        {
            // Zeroing leaves unset fields such as serial at 0.
            new Span<byte>((void*)reponse, TailleEvenement).Clear();
            Marshal.WriteInt32(reponse, 0, SelectionNotify);
            Marshal.WriteInt32(reponse, 16, 1); // send_event, comme le suppose le demandeur
            Marshal.WriteIntPtr(reponse, 24, _dpy);
            Marshal.WriteIntPtr(reponse, 32, (nint)demandeur);
            Marshal.WriteIntPtr(reponse, 40, (nint)selection);
            Marshal.WriteIntPtr(reponse, 48, (nint)cible);
            Marshal.WriteIntPtr(reponse, 56, ok ? (nint)propriete : nint.Zero); // échec = propriété None
            Marshal.WriteIntPtr(reponse, 64, (nint)temps);
            // No propagation and an empty mask deliver the event straight to the client owning the
            // requestor window.
            XSendEvent(_dpy, demandeur, 0, 0, reponse);
            X11.Flush(_dpy);
        }
        finally
        {
            Marshal.FreeHGlobal(reponse);
        }
    }

    /// <summary>Écrit le contenu cible dans la propriété du demandeur ; faux : refus.</summary>
    private unsafe bool Servir(nuint demandeur, nuint cible, nuint propriete)
    {
        // Nothing owned, so every target is refused.
        if (_texte is null && _fichiers is null) return false;

        if (cible == _targets)
        {
            // Advertises exactly the formats converted below; file lists add the URI and GNOME
            // formats, and UTF8_STRING/STRING then give one path per line.
            var formats = _fichiers is null
                ? new[] { _targets, _utf8, _string, _text }
                : new[] { _targets, _uriList, _gnome, _utf8, _string };
            fixed (nuint* p = formats)
            {
                // Format 32 with type ATOM: Xlib reads each element as a C long, matching nuint on
                // 64-bit.
                XChangeProperty(_dpy, demandeur, propriete, _atom, 32, 0, (nint)p, formats.Length);
            }
            return true;
        }

        string texte;
        byte[] octets;
        if (cible == _uriList && _fichiers is not null)
            texte = string.Join("\r\n", _fichiers.Select(VersUri)) + "\r\n";
        else if (cible == _gnome && _fichiers is not null)
            texte = "copy\n" + string.Join("\n", _fichiers.Select(VersUri));
        else if (cible == _utf8 || cible == _string || cible == _text)
            texte = _texte ?? string.Join("\n", _fichiers!);
        else return false;

        // STRING is Latin-1, so characters outside it are replaced during encoding.
        octets = cible == _string ? Encoding.Latin1.GetBytes(texte) : Encoding.UTF8.GetBytes(texte);
        fixed (byte* p = octets)
        {
            // TEXT requests are answered with type UTF8_STRING; other targets keep their own atom
            // as type.
            XChangeProperty(_dpy, demandeur, propriete,
                cible == _string ? _string : cible == _text ? _utf8 : cible, 8, 0, (nint)p, octets.Length);
        }
        return true;
    }

    /// <summary>
    /// Our own content is returned directly. Otherwise the code asks for TARGETS, then tries
    /// text/uri-list, then UTF8_STRING, then STRING.
    /// </summary>
    private ContenuPressePapiers? LireSurFil()
    {
        var proprietaire = XGetSelectionOwner(_dpy, _clipboard);
        if (proprietaire == 0) return null;
        if (proprietaire == _fenetre)
        {
            // nous possédons la sélection : notre propre contenu
            if (_fichiers is not null) return new FichiersCopies(_fichiers);
            return _texte is null ? null : new TexteCopie(_texte);
        }

        HashSet<nuint> cibles = [];
        // Each atom arrives as a C long, so entries are read every nint.Size bytes.
        if (Convertir(_targets) is { Format: 32 } liste)
            for (var i = 0; i + nint.Size <= liste.Donnees.Length; i += nint.Size)
                cibles.Add((nuint)BitConverter.ToUInt64(liste.Donnees, i));

        if (cibles.Contains(_uriList) && Convertir(_uriList) is { } uris)
        {
            // Comment lines starting with '#' are skipped and DepuisUri drops non-file URIs; with
            // no paths left, reading falls through to text.
            var chemins = Encoding.UTF8.GetString(uris.Donnees).Split(["\r\n", "\n", "\r"], StringSplitOptions.RemoveEmptyEntries)
                .Where(l => !l.StartsWith('#')).Select(DepuisUri).OfType<string>().ToList();
            if (chemins.Count > 0) return new FichiersCopies(chemins);
        }
        // texte via UTF8_STRING quand les cibles sont inconnues ou l'annoncent,
        // sinon via la cible STRING (Latin-1)
        if ((cibles.Count == 0 || cibles.Contains(_utf8))
            && Convertir(_utf8) is { } brut)
        {
            // le serveur peut effectivement étendre la chaîne avec un terminateur nul
            // de plus que la longueur indiquée
            return new TexteCopie(Encoding.UTF8.GetString(brut.Donnees).TrimEnd('\0'));
        }
        // STRING is tried even when TARGETS did not list it.
        return Convertir(_string) is { } latin
            ? new TexteCopie(Encoding.Latin1.GetString(latin.Donnees).TrimEnd('\0'))
            : null;
    }

    /// <summary>Demande une cible ; null en cas de refus ou de dépassement du délai.</summary>
    private Propriete? Convertir(nuint cible)
    {
        // Clearing the property first avoids reading a stale value left by an earlier conversion.
        XDeleteProperty(_dpy, _fenetre, _propriete);
        XConvertSelection(_dpy, _clipboard, cible, _propriete, _fenetre, 0);
        X11.Flush(_dpy);

        var ev = Marshal.AllocHGlobal(TailleEvenement);
        try
        {
            var fin = DateTime.UtcNow + DelaiLecture;
            var connexion = XConnectionNumber(_dpy);
            while (DateTime.UtcNow < fin)
            {
                while (XPending(_dpy) > 0)
                {
                    XNextEvent(_dpy, ev);
                    // Only a SelectionNotify for our window ends the wait, and property None means
                    // refusal; other events still go to Traiter so requests and change
                    // notifications keep being handled.
                    if (Marshal.ReadInt32(ev) == SelectionNotify
                        && Marshal.ReadIntPtr(ev, 32) == (nint)_fenetre)
                        return Marshal.ReadIntPtr(ev, 56) == nint.Zero ? null : LirePropriete();
                    Traiter(ev);
                }
                Attendre(connexion, 10);
            }
            return null;
        }
        finally
        {
            Marshal.FreeHGlobal(ev);
        }
    }

    private Propriete? LirePropriete()
    {
        // Delete flag 1 removes the property once read; type 0 accepts any type.
        if (XGetWindowProperty(_dpy, _fenetre, _propriete, 0, 536870911, 1, 0,
                out var type, out var format, out var elements, out _, out var donnees) != 0
            || donnees == nint.Zero)
            return null;
        try
        {
            // INCR means the owner wants a chunked transfer, which is not performed here.
            if (type == Atome("INCR"))
            {
                _logger.LogInformation("Presse-papiers : copie trop volumineuse (transfert INCR non pris en charge), ignorée.");
                return null;
            }
            // Format 32 items come back as C longs, e.g. three atoms on 64-bit give 3 × 8 = 24
            // bytes.
            var longueur = (format == 8 ? (int)elements : format == 16 ? (int)elements * 2 : (int)elements * nint.Size);
            var buffer = new byte[longueur];
            Marshal.Copy(donnees, buffer, 0, longueur);
            return new Propriete(format, buffer);
        }
        finally
        {
            // Frees the Xlib-allocated buffer on every path, including INCR.
            X11.Free(donnees);
        }
    }

    private static string VersUri(string chemin) => new Uri(chemin).AbsoluteUri;

    private static string? DepuisUri(string ligne)
    {
        // Non-file URIs and unparsable lines yield null, which the caller filters out.
        return Uri.TryCreate(ligne.Trim(), UriKind.Absolute, out var uri) && uri.IsFile ? uri.LocalPath : null;
    }

    /// <summary>
    /// Flag 0 makes the server create the atom if it does not exist yet.
    /// </summary>
    private nuint Atome(string nom) => XInternAtom(_dpy, nom, 0);

    /// <summary>
    /// Mirrors struct pollfd: int fd, short events, short revents.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct PollFd
    {
        public int Fd;
        public short Evenements;
        public short Rendus;
    }

    [LibraryImport("libc", EntryPoint = "poll")]
    private static unsafe partial int Poll(PollFd* fds, nuint nombre, int delai);

    /// <summary>
    /// The result and revents are ignored; callers re-check XPending after the wait.
    /// </summary>
    private static unsafe void Attendre(int fd, int millisecondes)
    {
        var pollfd = new PollFd { Fd = fd, Evenements = 0x1 /* POLLIN */ };
        Poll(&pollfd, 1, millisecondes);
    }

    private sealed record Propriete(int Format, byte[] Donnees);

    #region X11

    [LibraryImport("libX11.so.6")]
    private static partial nuint XCreateSimpleWindow(nint dpy, nuint parent, int x, int y,
        uint l, uint h, uint bord, nuint couleurBord, nuint fond);
    [LibraryImport("libX11.so.6")]
    private static partial int XDestroyWindow(nint dpy, nuint fenetre);
    [LibraryImport("libX11.so.6")]
    private static partial int XConnectionNumber(nint dpy);
    [LibraryImport("libX11.so.6")]
    private static partial int XPending(nint dpy);
    [LibraryImport("libX11.so.6")]
    private static partial int XNextEvent(nint dpy, nint evenement);
    [LibraryImport("libX11.so.6")]
    private static partial int XSetSelectionOwner(nint dpy, nuint selection, nuint fenetre, nuint temps);
    [LibraryImport("libX11.so.6")]
    private static partial nuint XGetSelectionOwner(nint dpy, nuint selection);
    [LibraryImport("libX11.so.6")]
    private static partial int XConvertSelection(nint dpy, nuint selection, nuint cible, nuint propriete, nuint demandeur, nuint temps);
    [LibraryImport("libX11.so.6")]
    private static partial nuint XInternAtom(nint dpy, [MarshalAs(UnmanagedType.LPUTF8Str)] string nom, int existantSeulement);
    [LibraryImport("libX11.so.6")]
    private static partial int XChangeProperty(nint dpy, nuint fenetre, nuint propriete,
        nuint type, int format, int mode, nint donnees, int nombre);
    [LibraryImport("libX11.so.6")]
    private static partial int XGetWindowProperty(nint dpy, nuint fenetre, nuint propriete, nint decalage, nint longueur, int supprimer, nuint typeDemande, out nuint type, out int format, out nuint elements, out nuint restants, out nint donnees);
    [LibraryImport("libX11.so.6")]
    private static partial int XDeleteProperty(nint dpy, nuint fenetre, nuint propriete);
    [LibraryImport("libX11.so.6")]
    private static partial int XSendEvent(nint dpy, nuint fenetre, int propager, nint masque, nint evenement);
    [LibraryImport("libXfixes.so.3")]
    private static partial int XFixesQueryExtension(nint dpy, out int baseEvenements, out int baseErreurs);
    [LibraryImport("libXfixes.so.3")]
    private static partial void XFixesSelectSelectionInput(nint dpy, nuint fenetre, nuint selection, nuint masque);

    #endregion
}
