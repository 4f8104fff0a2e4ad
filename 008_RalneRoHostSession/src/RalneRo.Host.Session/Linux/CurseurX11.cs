using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using RalneRo.Protocol;
namespace RalneRo.Host.Session.Linux;
/// <summary>
/// La forme du curseur de la session X, lue par <c>XFixesGetCursorImage</c>.
///
/// <para>Cette requête donne le curseur réel sous le pointeur, quelle que soit
/// l'application.</para>
/// </summary>
[SupportedOSPlatform("linux")]
internal static class CurseurX11
{
    private static readonly object Verrou = new();
    /// <summary>
    /// This connection is separate from the capture's, opened on first read and kept open across
    /// reads.
    /// </summary>
    private static nint _dpy;

    /// <summary>
    /// Vrai si l'image du curseur a au moins un pixel non transparent (un curseur d'un seul
    /// pixel compte comme caché) ; <c>null</c> si la lecture a échoué.
    /// </summary>
    public static bool? EstVisible()
    {
        Lire();
        return _visible;
    }
    private static bool? _visible;

    /// <summary>
    /// La forme déduite du nom X du curseur, sinon <c>null</c> (lecture impossible).
    /// </summary>
    public static FormeCurseur? LireForme()
    {
        Lire();
        return _forme;
    }
    private static FormeCurseur? _forme;

    /// <summary>
    /// The start value lies far in the past, so the first call always reads.
    /// </summary>
    private static long _derniereLecture = -1000000;

    /// <summary>
    /// A diagnostic text describing the outcome of the last read.
    /// </summary>
    public static string DerniereLecture { get; private set; }

    /// <summary>
    /// <c>XFixesGetCursorImage</c> est un aller-retour avec le serveur : on en limite la
    /// cadence à une lecture toutes les 50 ms.
    /// </summary>
    private static unsafe void Lire()
    {
        lock (Verrou)
        {
            var maintenant = Environment.TickCount64;
            // Within 50 ms of the previous read, the values already cached are returned.
            if (maintenant - _derniereLecture < 50) return;
            _derniereLecture = maintenant;
            try
            {
                if (_dpy == 0)
                {
                    X11.Initialiser();
                    _dpy = X11.OpenDisplay(null);
                    // If the display cannot be opened, the previous values stay and the open is
                    // retried on a later read.
                    if (_dpy == 0) return;
                }
                var image = X11.FixesGetCursorImage(_dpy);
                if (image == 0)
                {
                    _visible = null;
                    _forme = null;
                    DerniereLecture = "XFixesGetCursorImage sans image";
                    return;
                }
                try
                {
                    var c = Marshal.PtrToStructure<X11.ImageCurseur>(image);
                    var transparent = true;
                    var n = c.Largeur * c.Hauteur;
                    // XFixes pixels are unsigned longs holding ARGB, hence nuint. Alpha is in bits
                    // 24 to 31.
                    var pixels = (nuint*)c.Pixels;
                    for (var i = 0; i < n && transparent; i++)
                        transparent = ((long)pixels[i] & unchecked((long)0xFF000000)) == 0;
                    var nom = c.Nom == 0 ? "" : Marshal.PtrToStringUTF8(c.Nom) ?? "";
                    // A one-pixel cursor counts as hidden even when it is opaque.
                    _visible = !transparent && n > 1;
                    _forme = Forme(nom);
                    DerniereLecture = $"nom « {nom} » {c.Largeur}×{c.Hauteur}{(transparent ? " transparent" : "")}";
                }
                finally { X11.Free(image); }
            }
            catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException)
            {
                _visible = null;
                _forme = null;
                DerniereLecture = "libXfixes absente";
            }
        }
    }

    /// <summary>
    /// Traduit le nom X du curseur (noms X historiques et noms du thème freedesktop) en
    /// forme du protocole.
    ///
    /// <para>Un nom inconnu donne <see cref="FormeCurseur.Autre"/>, distinct
    /// d'Arrow.</para>
    /// </summary>
    internal static FormeCurseur Forme(string nom) => nom switch
    {
        "left_ptr" or "default" or "arrow" or "top_left_arrow" => FormeCurseur.Fleche,
        "xterm" or "ibeam" or "text" or "vertical-text" => FormeCurseur.Texte,
        "watch" or "wait" => FormeCurseur.Attente,
        "progress" or "left_ptr_watch" or "half-busy" => FormeCurseur.Demarrage,
        "cross" or "crosshair" or "tcross" => FormeCurseur.Croix,
        "up-arrow" or "center_ptr" or "sb_up_arrow" => FormeCurseur.FlecheHaut,
        "nw-resize" or "se-resize" or "size_fdiag" or "nwse-resize" or
            "top_left_corner" or "bottom_right_corner" => FormeCurseur.RedimNordOuestSudEst,
        "ne-resize" or "sw-resize" or "size_bdiag" or "nesw-resize" or
            "top_right_corner" or "bottom_left_corner" => FormeCurseur.RedimNordEstSudOuest,
        "e-resize" or "w-resize" or "size_hor" or "h_double_arrow" or "left_side" or
            "ew-resize" or "right_side" or "col-resize" or "sb_h_double_arrow" =>
            FormeCurseur.RedimOuestEst,
        "s-resize" or "size_ver" or "top_side" or "n-resize" or "v_double_arrow" or
            "ns-resize" or "row-resize" or "bottom_side" or "sb_v_double_arrow" =>
            FormeCurseur.RedimNordSud,
        "size_all" or "grabbing" or "fleur" or "move" or "all-scroll" => FormeCurseur.Deplacer,
        "no-drop" or "crossed_circle" or "forbidden" or "circle" or "not-allowed" =>
            FormeCurseur.Interdit,
        "openhand" or "pointer" or "hand1" or "hand2" or "grab" or "pointing_hand" =>
            FormeCurseur.Main,
        "question_arrow" or "help" or "left_ptr_help" or "whats_this" => FormeCurseur.Aide,
        _ => FormeCurseur.Autre,
    };
}
