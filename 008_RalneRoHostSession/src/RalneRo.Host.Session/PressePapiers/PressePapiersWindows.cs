using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using RalneRo.Controller.Client.PressePapiers;

namespace RalneRo.Host.Session.PressePapiers;

/// <summary>
/// Presse-papiers Windows (API Win32) : texte Unicode et listes de fichiers (<c>CF_HDROP</c>).
/// Un agent lancé sous SYSTEM ne lit pas le presse-papiers de l'utilisateur : la lecture passe
/// alors par l'assistant lancé dans sa session (<see cref="LectureUtilisateur"/>).
/// </summary>
[SupportedOSPlatform("windows")]
public sealed class PressePapiersWindows : IPressePapiersLocal
{
    private const uint TexteUnicode = 13; // CF_UNICODETEXT
    private const uint ListeFichiers = 15; // CF_HDROP
    private const uint MemoireMobile = 0x0002; // GMEM_MOVEABLE
    private const int TailleDropFiles = 20; // sizeof(DROPFILES)

    /// <inheritdoc />
    public uint Sequence => GetClipboardSequenceNumber();

    /// <inheritdoc />
    public ContenuPressePapiers? Lire() =>
        LectureUtilisateur.ProcessusSysteme ? LectureUtilisateur.Lire() : LireIci();

    /// <summary>Lecture sous l'identité de ce processus ; lève si le presse-papiers reste tenu.</summary>
    internal static ContenuPressePapiers? LireIci()
    {
        Ouvrir();
        try
        {
            if (IsClipboardFormatAvailable(ListeFichiers) && GetClipboardData(ListeFichiers) is var hdrop and not 0)
            {
                uint nombre = DragQueryFileW(hdrop, uint.MaxValue, null, 0);
                var chemins = new List<string>((int)nombre);
                for (uint i = 0; i < nombre; i++)
                {
                    uint longueur = DragQueryFileW(hdrop, i, null, 0);
                    var tampon = new char[longueur + 1];
                    DragQueryFileW(hdrop, i, tampon, longueur + 1);
                    chemins.Add(new string(tampon, 0, (int)longueur));
                }
                return chemins.Count > 0 ? new FichiersCopies(chemins) : null;
            }
            if (IsClipboardFormatAvailable(TexteUnicode) && GetClipboardData(TexteUnicode) is var donnees and not 0)
            {
                nint texte = GlobalLock(donnees);
                if (texte == 0)
                    return null;
                try
                {
                    return new TexteCopie(Marshal.PtrToStringUni(texte) ?? "");
                }
                finally
                {
                    GlobalUnlock(donnees);
                }
            }
            return null;
        }
        finally
        {
            CloseClipboard();
        }
    }

    /// <inheritdoc />
    public uint EcrireTexte(string texte)
    {
        int taille = (texte.Length + 1) * sizeof(char);
        nint bloc = Allouer(taille, pointeur =>
        {
            Marshal.Copy(texte.ToCharArray(), 0, pointeur, texte.Length);
            Marshal.WriteInt16(pointeur, texte.Length * sizeof(char), 0);
        });
        return Poser(TexteUnicode, bloc);
    }

    /// <inheritdoc />
    public uint EcrireFichiers(IReadOnlyList<string> chemins)
    {
        // DROPFILES puis les chemins en UTF-16, chacun terminé par un zéro, la liste par un second.
        string liste = string.Concat(chemins.Select(c => c + '\0')) + '\0';
        nint bloc = Allouer(TailleDropFiles + liste.Length * sizeof(char), pointeur =>
        {
            Marshal.WriteInt32(pointeur, 0, TailleDropFiles); // pFiles
            Marshal.WriteInt32(pointeur, 4, 0);                // pt.x
            Marshal.WriteInt32(pointeur, 8, 0);                // pt.y
            Marshal.WriteInt32(pointeur, 12, 0);               // fNC
            Marshal.WriteInt32(pointeur, 16, 1);               // fWide
            Marshal.Copy(liste.ToCharArray(), 0, pointeur + TailleDropFiles, liste.Length);
        });
        return Poser(ListeFichiers, bloc);
    }

    private static nint Allouer(int taille, Action<nint> remplir)
    {
        nint bloc = GlobalAlloc(MemoireMobile, (nuint)taille);
        if (bloc == 0)
            throw new Win32Exception(Marshal.GetLastWin32Error());
        nint pointeur = GlobalLock(bloc);
        try
        {
            remplir(pointeur);
        }
        finally
        {
            GlobalUnlock(bloc);
        }
        return bloc;
    }

    /// <summary>Remplace le contenu ; le bloc appartient au système une fois posé.</summary>
    private static uint Poser(uint format, nint bloc)
    {
        try
        {
            Ouvrir();
        }
        catch
        {
            GlobalFree(bloc);
            throw;
        }
        try
        {
            EmptyClipboard();
            if (SetClipboardData(format, bloc) == 0)
            {
                int code = Marshal.GetLastWin32Error();
                GlobalFree(bloc);
                throw new Win32Exception(code);
            }
        }
        finally
        {
            CloseClipboard();
        }
        return GetClipboardSequenceNumber();
    }

    /// <summary>Le presse-papiers se partage : quelques essais avant de renoncer.</summary>
    private static void Ouvrir()
    {
        for (int essai = 0; ; essai++)
        {
            if (OpenClipboard(0))
                return;
            if (essai == 10)
                throw new Win32Exception(Marshal.GetLastWin32Error(), "presse-papiers tenu par une autre application");
            Thread.Sleep(10);
        }
    }

    [DllImport("user32.dll")]
    private static extern uint GetClipboardSequenceNumber();

    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool OpenClipboard(nint fenetre);

    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool CloseClipboard();

    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool EmptyClipboard();

    [DllImport("user32.dll")]
    private static extern bool IsClipboardFormatAvailable(uint format);

    [DllImport("user32.dll", SetLastError = true)]
    private static extern nint GetClipboardData(uint format);

    [DllImport("user32.dll", SetLastError = true)]
    private static extern nint SetClipboardData(uint format, nint donnees);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern nint GlobalAlloc(uint drapeaux, nuint taille);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern nint GlobalLock(nint bloc);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool GlobalUnlock(nint bloc);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern nint GlobalFree(nint bloc);

    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    private static extern uint DragQueryFileW(nint hdrop, uint indice, [Out] char[]? fichier, uint taille);
}
