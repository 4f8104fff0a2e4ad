using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using Microsoft.Extensions.Logging;
using RalneRo.Host.Session.Capture;
using RalneRo.Protocol;
namespace RalneRo.Host.Session.Linux;
/// <summary>
/// Captureur X11 (<see cref="X11.GetImage"/> ou XShm), pour les sessions Xorg et les
/// sessions XWayland.
///
/// <para>En session Wayland le serveur X ne porte que les fenêtres XWayland : une
/// application native Wayland ne paraît pas dans la capture.</para>
/// </summary>
[SupportedOSPlatform("linux")]
internal sealed partial class CaptureX11 : IScreenCapturer, IDisposable
{
    private readonly ILogger _logger;
    private readonly JournalCaptureLente _lentes;
    private nint _dpy;
    private int _ecran;
    private nuint _racine;
    // XShm : l'image a pour support un segment de mémoire partagée, tenu ouvert d'une
    // capture à l'autre (une création/liaison par capture coûte bien plus que la copie).
    private bool _shm;
    private nint _image;
    private nint _segment;
    private int _largeurImage;
    private int _hauteurImage;
    private CapturedScreen? _derniere;
    private byte[]? _reserve;
    /// <summary>
    /// Every use of _dpy, of the shared image and segment, and of _derniere/_reserve goes through
    /// this lock.
    /// </summary>
    private readonly object _verrou = new();
    private DateTime _dernierLogErreur = DateTime.MinValue;

    public CaptureX11(ILogger logger)
    {
        _logger = logger;
        _lentes = new JournalCaptureLente(logger, "X11");
        X11.Initialiser();
        _dpy = X11.OpenDisplay(null);
        if (_dpy == 0)
            throw new InvalidOperationException(
                $"Affichage X11 « {Environment.GetEnvironmentVariable("DISPLAY") ?? "(DISPLAY absent)"} » inaccessible : l'agent doit tourner dans la session graphique de l'utilisateur.");
        _ecran = X11.DefaultScreen(_dpy);
        _racine = X11.RootWindow(_dpy, _ecran);
        _shm = X11.ShmQueryExtension(_dpy) != 0;
        var profondeur = X11.DefaultDepth(_dpy, _ecran);
        _logger.LogInformation(
            "Capture X11 sur « {Affichage} » : {Largeur}×{Hauteur}, profondeur {Profondeur}, {Voie}{Wayland}.",
            Environment.GetEnvironmentVariable("DISPLAY"),
            X11.DisplayWidth(_dpy, _ecran),
            X11.DisplayHeight(_dpy, _ecran),
            profondeur,
            _shm ? "XShm" : "XGetImage (XShm absent)",
            X11.SessionWayland()
                ? " — SESSION WAYLAND : seules les fenêtres XWayland seront visibles, ouvrir une session « Xorg »"
                : "");
    }

    public IReadOnlyList<MonitorInfo> EnumererMoniteurs()
    {
        lock (_verrou)
            return _dpy == 0 ? [] : X11.Moniteurs(_dpy);
    }

    public CapturedScreen? Capturer(int indexMoniteur)
    {
        lock (_verrou)
        {
            if (_dpy == 0) return null;
            var moniteurs = X11.Moniteurs(_dpy);
            var moniteur = moniteurs.FirstOrDefault(m => m.Index == indexMoniteur);
            // An unknown index gives the default MonitorInfo, whose width is 0, so the capture
            // falls back to the first monitor.
            if (moniteur.Width <= 0) moniteur = moniteurs[0];
            var debut = JournalCaptureLente.Debut();
            try { return CapturerSousVerrou(moniteur); }
            catch (Exception ex) when (ex is InvalidOperationException or ExternalException)
            {
                // L'écran a disparu ou la session graphique a changé : on libère l'image,
                // la prochaine capture la recrée.
                if (DateTime.UtcNow - _dernierLogErreur > TimeSpan.FromSeconds(30))
                {
                    // The warning is logged at most once every 30 seconds. Failures in between
                    // only return null.
                    _dernierLogErreur = DateTime.UtcNow;
                    _logger.LogWarning("Capture X11 en échec : {Motif}", ex.Message);
                }
                LibererImage();
                return null;
            }
            finally
            {
                _lentes.Fin(debut, moniteur.Width, moniteur.Height);
            }
        }
    }

    private CapturedScreen CapturerSousVerrou(MonitorInfo m)
    {
        var largeur = m.Width;
        var hauteur = m.Height;
        // Four bytes per BGRA pixel. For example, 1920×1080 gives 8,294,400 bytes.
        var octets = largeur * hauteur * 4;
        // The spare buffer is reused only when its length matches exactly. Any change of size
        // allocates a new one.
        var destination = _reserve is { Length: var l } && l == octets ? _reserve : new byte[octets];
        nint image;
        var aRecuperer = false;
        if (_shm && PreparerShm(largeur, hauteur))
        {
            // This is reset before the request, so the error code in the exception belongs to this
            // request.
            X11.DerniereErreur = 0;
            if (X11.ShmGetImage(_dpy, _racine, _image, m.X, m.Y, X11.AllPlanes) == 0)
                throw new InvalidOperationException($"XShmGetImage refusé (erreur X {X11.DerniereErreur})");
            image = _image;
        }
        else
        {
            image = X11.GetImage(_dpy, _racine, m.X, m.Y, (uint)largeur, (uint)hauteur, X11.AllPlanes, X11.ZPixmap);
            if (image == 0)
                throw new InvalidOperationException($"XGetImage refusé (erreur X {X11.DerniereErreur})");
            // XGetImage allocates a new image on every call, and it is destroyed right after the
            // copy. The XShm image is kept instead.
            aRecuperer = true;
        }
        try
        {
            Copier(image, largeur, hauteur, destination);
        }
        finally
        {
            if (aRecuperer) Detruire(image);
        }
        // A frame identical to the last one returns the same object and Version, so consumers see
        // "unchanged". The buffer just filled becomes the spare again.
        var ancienne = _derniere;
        if (ancienne is not null && ancienne.Width == largeur && ancienne.Height == hauteur &&
            ancienne.Bgra.AsSpan().SequenceEqual(destination))
        {
            _reserve = destination;
            return ancienne;
        }
        // The previous frame's buffer becomes the spare for the next capture, so two buffers
        // alternate while the size stays the same.
        _reserve = ancienne is not null && ancienne.Bgra.Length == octets ? ancienne.Bgra : null;
        _derniere = new CapturedScreen(largeur, hauteur, destination) { Version = VersionsCapture.Suivante() };
        return _derniere;
    }
    /// <summary>
    /// Recopie l'image X (pixels ZPixmap) dans le bitmap BGRA du captureur.
    ///
    /// <para>L'octet de poids fort (alpha) est forcé à 255.</para>
    /// </summary>
    private static unsafe void Copier(nint image, int largeur, int hauteur, byte[] destination)
    {
        // Only 32-bit pixels are handled. Any other depth throws, which Capturer turns into null
        // and the release of the image.
        if (Marshal.ReadInt32(image, X11.XImageBitsParPixel) != 32)
            throw new InvalidOperationException(
                $"format d'écran non pris en charge ({Marshal.ReadInt32(image, X11.XImageBitsParPixel)} bits par pixel, 32 attendus)");
        var rangee = Marshal.ReadInt32(image, X11.XImageOctetsParLigne);
        var source = (byte*)Marshal.ReadIntPtr(image, X11.XImageData);
        var largeurCible = largeur * 4;
        fixed (byte* cible = destination)
        {
            for (var y = 0; y < hauteur; y++)
            {
                // Source rows advance by the server's bytes per line, which may exceed largeur ×
                // 4. The long cast keeps y × stride from overflowing int.
                var ligne = (uint*)(source + (long)y * rangee);
                var sortie = (uint*)(cible + (long)y * largeurCible);
                for (var x = 0; x < largeur; x++)
                    sortie[x] = ligne[x] | 0xFF000000u;
            }
        }
    }

    /// <summary>
    /// Prépare l'image XShm — support partagé durable, créé une fois par résolution.
    /// Renvoie <c>false</c> en cas d'échec, en repliant définitivement sur XGetImage
    /// (SSH, noyau sans SysV shm, ressources épuisées).
    /// </summary>
    private bool PreparerShm(int largeur, int hauteur)
    {
        // At an unchanged size the attached segment is reused as is.
        if (_image != 0 && _largeurImage == largeur && _hauteurImage == hauteur) return true;
        LibererImage();
        // The segment descriptor lives in unmanaged memory because the XImage keeps a pointer to
        // it for attach and detach.
        _segment = Marshal.AllocHGlobal(Marshal.SizeOf<X11.SegmentShm>());
        Marshal.StructureToPtr(new X11.SegmentShm(), _segment, false);
        var image = X11.ShmCreateImage(
            _dpy, X11.DefaultVisual(_dpy, _ecran), (uint)X11.DefaultDepth(_dpy, _ecran),
            X11.ZPixmap, 0, _segment, (uint)largeur, (uint)hauteur);
        if (image == 0) return AbandonnerShm("XShmCreateImage refusé");
        // The segment is sized from the server's bytes per line, not from largeur × 4. For
        // example, 7680 × 1080 bytes.
        var rangee = Marshal.ReadInt32(image, X11.XImageOctetsParLigne);
        // IPC_PRIVATE, IPC_CREAT | 0600
        var id = X11.ShmGet(X11.IpcPrivate, (nuint)rangee * (nuint)hauteur, 0x380);
        if (id < 0)
        {
            Detruire(image);
            return AbandonnerShm($"shmget refusé (errno {Marshal.GetLastPInvokeError()})");
        }
        var adresse = X11.ShmAt(id, 0, 0);
        if (adresse == new nint(-1))
        {
            // 0 = IPC_RMID
            X11.ShmCtl(id, X11.IpcRmid, 0);
            Detruire(image);
            return AbandonnerShm("shmat refusé");
        }
        Marshal.StructureToPtr(
            new X11.SegmentShm { Id = id, Adresse = adresse, LectureSeule = 0 }, _segment, false);
        // The image data now points into the shared segment, where XShmGetImage writes.
        Marshal.WriteIntPtr(image, X11.XImageData, adresse);
        // Les erreurs sont asynchrones : XSync fait remonter un refus de XShmAttach.
        X11.DerniereErreur = 0;
        X11.ShmAttach(_dpy, _segment);
        X11.Sync(_dpy, 0);
        // La marque de suppression est posée quelle que soit l'issue : sinon le segment fuit
        // au prochain crash.
        X11.ShmCtl(id, X11.IpcRmid, 0);
        if (X11.DerniereErreur != 0)
        {
            X11.ShmDt(adresse);
            // The data pointer is cleared before destruction so that destroying the image does not
            // try to free the shared memory itself.
            Marshal.WriteIntPtr(image, X11.XImageData, 0);
            Detruire(image);
            return AbandonnerShm($"XShmAttach refusé (erreur X {X11.DerniereErreur})");
        }
        _image = image;
        _largeurImage = largeur;
        _hauteurImage = hauteur;
        return true;
    }

    private bool AbandonnerShm(string motif)
    {
        _logger.LogWarning("Capture X11 : {Motif}, repli sur XGetImage (plus lent).", motif);
        if (_segment != 0) { Marshal.FreeHGlobal(_segment); _segment = 0; }
        // Once cleared, XShm is never retried for this instance. Every later capture uses
        // XGetImage.
        _shm = false;
        return false;
    }

    private void LibererImage()
    {
        if (_image != 0)
        {
            // The server detaches first, and XSync waits for it, before the segment is unmapped on
            // this side.
            X11.ShmDetach(_dpy, _segment);
            X11.Sync(_dpy, 0);
            X11.ShmDt(Marshal.PtrToStructure<X11.SegmentShm>(_segment).Adresse);
            Marshal.WriteIntPtr(_image, X11.XImageData, 0);
            Detruire(_image);
            _image = 0;
        }
        if (_segment != 0) { Marshal.FreeHGlobal(_segment); _segment = 0; }
        _largeurImage = _hauteurImage = 0;
        // Le prochain Bgra est neuf : l'identité signalerait à tort « inchangé ».
        _derniere = null;
        _reserve = null;
    }

    public void LibererRessources()
    {
        lock (_verrou)
            LibererImage();
    }

    public void Dispose()
    {
        lock (_verrou)
        {
            LibererImage();
            // The display is closed last, because LibererImage still needs it to detach the
            // segment.
            if (_dpy != 0) { X11.CloseDisplay(_dpy); _dpy = 0; }
        }
    }
}
