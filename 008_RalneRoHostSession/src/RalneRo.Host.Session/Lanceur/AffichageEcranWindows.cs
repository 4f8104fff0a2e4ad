using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using RalneRo.Protocol;

namespace RalneRo.Host.Session.Lanceur;

/// <summary>
/// Modes d'affichage Windows (user32) : lecture par <c>EnumDisplaySettingsEx</c>,
/// changement dynamique par <c>ChangeDisplaySettingsEx</c> sans écrire le registre,
/// retour au mode du registre.
/// </summary>
/// <param name="accorderFil">Aligne le fil appelant sur le bureau d'entrée avant un
/// changement ; <c>false</c> s'il est inaccessible. <c>null</c> : rien à aligner.</param>
[SupportedOSPlatform("windows")]
public sealed class AffichageEcranWindows(Func<bool>? accorderFil) : IAffichageEcran
{
    private const int ParametresCourants = -1;            // ENUM_CURRENT_SETTINGS
    private const uint AttacheAuBureau = 0x1;             // DISPLAY_DEVICE_ATTACHED_TO_DESKTOP
    private const uint ChampsMode = 0x00040000 | 0x00080000 | 0x00100000 | 0x00400000; // BITSPERPEL | PELSWIDTH | PELSHEIGHT | DISPLAYFREQUENCY
    private const uint Entrelace = 0x2;                   // DM_INTERLACED

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct DevMode                                // DEVMODEW, variante affichage
    {
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)] public string NomPeripherique;
        public ushort VersionSpec, VersionPilote, Taille, ExtraPilote;
        public uint Champs;
        public int PositionX, PositionY;
        public uint Orientation, SortieFixe;
        public short Couleur, RectoVerso, ResolutionY, OptionTt, Assemblage;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)] public string NomFormulaire;
        public ushort PixelsLogiques;
        public uint BitsParPixel, Largeur, Hauteur, Drapeaux, Frequence;
        public uint MethodeIcm, IntentionIcm, Support, Tramage, Reserve1, Reserve2, PanoramiqueLargeur, PanoramiqueHauteur;
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct PeripheriqueAffichage                  // DISPLAY_DEVICEW
    {
        public int Taille;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)] public string Nom;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)] public string Description;
        public uint Etat;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)] public string Id;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)] public string Cle;
    }

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern bool EnumDisplayDevicesW(string? peripherique, uint index, ref PeripheriqueAffichage resultat, uint drapeaux);

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern bool EnumDisplaySettingsExW(string peripherique, int mode, ref DevMode resultat, uint drapeaux);

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern int ChangeDisplaySettingsExW(string peripherique, ref DevMode mode, nint fenetre, uint drapeaux, nint parametre);

    [DllImport("user32.dll", CharSet = CharSet.Unicode, EntryPoint = "ChangeDisplaySettingsExW")]
    private static extern int ChangeDisplaySettingsExRegistre(string peripherique, nint mode, nint fenetre, uint drapeaux, nint parametre);

    public string? Peripherique(MonitorInfo moniteur)
    {
        var peripherique = new PeripheriqueAffichage { Taille = Marshal.SizeOf<PeripheriqueAffichage>() };
        for (uint i = 0; EnumDisplayDevicesW(null, i, ref peripherique, 0); i++)
        {
            if ((peripherique.Etat & AttacheAuBureau) != 0
                && Lire(peripherique.Nom, ParametresCourants) is { } dm
                && dm.PositionX == moniteur.X && dm.PositionY == moniteur.Y
                && dm.Largeur == moniteur.Width && dm.Hauteur == moniteur.Height)
            {
                return peripherique.Nom;
            }
            peripherique = new PeripheriqueAffichage { Taille = Marshal.SizeOf<PeripheriqueAffichage>() };
        }
        return null;
    }

    public ModeAffichage? ModeActuel(string peripherique)
        => Lire(peripherique, ParametresCourants) is { } dm ? Mode(dm) : null;

    public IReadOnlyList<ModeAffichage> Modes(string peripherique)
    {
        var modes = new List<ModeAffichage>();
        for (int i = 0; Lire(peripherique, i) is { } dm; i++)
        {
            modes.Add(Mode(dm));
        }
        return modes;
    }

    public bool Appliquer(string peripherique, ModeAffichage mode, out string erreur)
    {
        if (accorderFil is not null && !accorderFil())
        {
            erreur = "bureau d'entrée inaccessible";
            return false;
        }
        var dm = Nouveau();
        dm.Largeur = (uint)mode.Largeur;
        dm.Hauteur = (uint)mode.Hauteur;
        dm.Frequence = (uint)mode.Frequence;
        dm.BitsParPixel = (uint)mode.Bits;
        dm.Champs = ChampsMode;
        // Drapeaux 0 : changement dynamique, le registre garde le mode de l'utilisateur.
        return Resultat(ChangeDisplaySettingsExW(peripherique, ref dm, 0, 0, 0), out erreur);
    }

    public bool RetablirRegistre(string peripherique, out string erreur)
    {
        if (accorderFil is not null && !accorderFil())
        {
            erreur = "bureau d'entrée inaccessible";
            return false;
        }
        return Resultat(ChangeDisplaySettingsExRegistre(peripherique, 0, 0, 0, 0), out erreur);
    }

    private static DevMode Nouveau() => new()
    {
        NomPeripherique = "",
        NomFormulaire = "",
        Taille = (ushort)Marshal.SizeOf<DevMode>(),
    };

    private static DevMode? Lire(string peripherique, int mode)
    {
        var dm = Nouveau();
        return EnumDisplaySettingsExW(peripherique, mode, ref dm, 0) ? dm : null;
    }

    private static ModeAffichage Mode(DevMode dm)
        => new((int)dm.Largeur, (int)dm.Hauteur, (int)dm.Frequence, (int)dm.BitsParPixel, (dm.Drapeaux & Entrelace) != 0);

    private static bool Resultat(int code, out string erreur)
    {
        erreur = code switch
        {
            0 => "",
            1 => "redémarrage nécessaire (DISP_CHANGE_RESTART)",
            -1 => "échec du pilote (DISP_CHANGE_FAILED)",
            -2 => "mode non pris en charge (DISP_CHANGE_BADMODE)",
            -3 => "registre non écrit (DISP_CHANGE_NOTUPDATED)",
            -4 => "drapeaux refusés (DISP_CHANGE_BADFLAGS)",
            -5 => "paramètre refusé (DISP_CHANGE_BADPARAM)",
            -6 => "bureau à deux vues (DISP_CHANGE_BADDUALVIEW)",
            _ => $"code {code}",
        };
        return code == 0;
    }
}
