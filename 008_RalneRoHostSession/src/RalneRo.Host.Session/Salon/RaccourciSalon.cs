using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using System.Runtime.Versioning;
using System.Text;

namespace RalneRo.Host.Session.Salon;

/// <summary>
/// Raccourcis « RalneRo Salon » sur le Bureau et dans le menu Démarrer : ils lancent ce
/// programme avec <c>--salon</c>, qui ouvre le Salon (ou le demande à l'instance déjà
/// lancée). Créés par <c>IShellLinkW</c>.
/// </summary>
[SupportedOSPlatform("windows")]
public static class RaccourciSalon
{
    /// <summary>Nom du raccourci.</summary>
    public const string Nom = "RalneRo Salon";

    private static IEnumerable<string> Chemins() =>
    [
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), Nom + ".lnk"),
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs), Nom + ".lnk"),
    ];

    /// <summary>Vrai si l'un des deux raccourcis est présent.</summary>
    public static bool Existe() => Chemins().Any(File.Exists);

    /// <summary>
    /// (Re)crée les deux raccourcis ; faux si l'un n'a pas pu l'être, <paramref name="resume"/>
    /// dit lequel et pourquoi.
    /// </summary>
    public static bool Creer(out string resume)
    {
        string? programme = Environment.ProcessPath;
        if (string.IsNullOrEmpty(programme))
        {
            resume = "chemin du programme introuvable";
            return false;
        }
        List<string> echecs = [];
        foreach (string chemin in Chemins())
        {
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(chemin)!);
                var lien = (IShellLinkW)new ShellLink();
                try
                {
                    lien.SetPath(programme);
                    lien.SetArguments("--salon");
                    lien.SetWorkingDirectory(Path.GetDirectoryName(programme)!);
                    lien.SetDescription("RalneRo en mode Salon : lanceur de jeux plein écran, à la manette");
                    lien.SetIconLocation(programme, 0);
                    ((IPersistFile)lien).Save(chemin, true);
                }
                finally
                {
                    Marshal.ReleaseComObject(lien);
                }
            }
            catch (Exception ex) when (ex is COMException or IOException or UnauthorizedAccessException or InvalidCastException)
            {
                echecs.Add($"{chemin} : {ex.Message}");
            }
        }
        resume = echecs.Count == 0 ? "Bureau et menu Démarrer" : string.Join(" ; ", echecs);
        return echecs.Count == 0;
    }

    /// <summary>Retire les raccourcis présents ; une suppression refusée est ignorée.</summary>
    public static void Retirer()
    {
        foreach (string chemin in Chemins())
        {
            try
            {
                File.Delete(chemin);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
            }
        }
    }

    [ComImport]
    [Guid("00021401-0000-0000-C000-000000000046")]
    private class ShellLink
    {
    }

    [ComImport]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    [Guid("000214F9-0000-0000-C000-000000000046")]
    private interface IShellLinkW
    {
        void GetPath([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder fichier, int taille, nint donnees, uint drapeaux);
        void GetIDList(out nint liste);
        void SetIDList(nint liste);
        void GetDescription([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder nom, int taille);
        void SetDescription([MarshalAs(UnmanagedType.LPWStr)] string nom);
        void GetWorkingDirectory([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder dossier, int taille);
        void SetWorkingDirectory([MarshalAs(UnmanagedType.LPWStr)] string dossier);
        void GetArguments([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder arguments, int taille);
        void SetArguments([MarshalAs(UnmanagedType.LPWStr)] string arguments);
        void GetHotkey(out short touche);
        void SetHotkey(short touche);
        void GetShowCmd(out int affichage);
        void SetShowCmd(int affichage);
        void GetIconLocation([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder chemin, int taille, out int indice);
        void SetIconLocation([MarshalAs(UnmanagedType.LPWStr)] string chemin, int indice);
        void SetRelativePath([MarshalAs(UnmanagedType.LPWStr)] string chemin, uint reserve);
        void Resolve(nint fenetre, uint drapeaux);
        void SetPath([MarshalAs(UnmanagedType.LPWStr)] string fichier);
    }
}
