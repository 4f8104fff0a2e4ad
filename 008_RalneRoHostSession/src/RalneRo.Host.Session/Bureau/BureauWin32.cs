using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Text;

namespace RalneRo.Host.Session.Bureau;

/// <summary>Bureaux Win32 (station interactive) : celui qui reçoit les entrées.</summary>
[SupportedOSPlatform("windows")]
public static class BureauWin32
{
    private const uint DesktopLectureSeule = 0x0001;  // DESKTOP_READOBJECTS
    private const int UoiNom = 2;                     // UOI_NAME

    [DllImport("user32.dll", SetLastError = true)]
    private static extern nint OpenInputDesktop(uint drapeaux, bool heriter, uint acces);

    [DllImport("user32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern nint OpenDesktopW(string nom, uint drapeaux, bool heriter, uint acces);

    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool CloseDesktop(nint bureau);

    [DllImport("user32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool GetUserObjectInformationW(nint objet, int index, [Out] char[]? tampon, int taille, out int besoin);

    /// <summary>
    /// Nom du bureau d'entrée (« Default », « Winlogon »…) ; <c>null</c> s'il est
    /// inaccessible, avec le code Win32 d'<c>OpenInputDesktop</c> et, à défaut, celui
    /// d'<c>OpenDesktop(« Winlogon »)</c> (0 s'il a réussi).
    /// </summary>
    public static (string? Nom, int CodeOuverture, int CodeWinlogon) NomBureauEntree()
    {
        nint bureau = OpenInputDesktop(0, false, DesktopLectureSeule);
        if (bureau != 0)
        {
            try
            {
                return (Nom(bureau), 0, 0);
            }
            finally
            {
                CloseDesktop(bureau);
            }
        }

        int codeOuverture = Marshal.GetLastWin32Error();
        nint winlogon = OpenDesktopW("Winlogon", 0, false, DesktopLectureSeule);
        if (winlogon == 0)
        {
            return (null, codeOuverture, Marshal.GetLastWin32Error());
        }

        CloseDesktop(winlogon);
        return (null, codeOuverture, 0);
    }

    private static string? Nom(nint bureau)
    {
        GetUserObjectInformationW(bureau, UoiNom, null, 0, out int besoin);
        if (besoin <= 0)
        {
            return null;
        }

        var tampon = new char[besoin / 2 + 1];
        return GetUserObjectInformationW(bureau, UoiNom, tampon, tampon.Length * 2, out _)
            ? new string(tampon).TrimEnd('\0')
            : null;
    }
}
