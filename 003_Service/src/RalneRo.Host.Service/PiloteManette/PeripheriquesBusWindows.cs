using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Text;
using Microsoft.Win32;
using Microsoft.Win32.SafeHandles;

namespace RalneRo.Host.Service.PiloteManette;

/// <summary>
/// Le bus de manettes virtuelles (ViGEmBus) par SetupAPI et newdev : un périphérique racine de la
/// classe « System » portant l'identifiant matériel du bus, et son pilote dans le magasin.
/// Windows uniquement ; un échec lève <see cref="Win32Exception"/>.
/// </summary>
public sealed class PeripheriquesBusWindows : IPeripheriquesBus
{
    /// <summary>Identifiant matériel du bus, celui de son <c>.inf</c>.</summary>
    public const string IdMateriel = @"Nefarius\ViGEmBus\Gen1";

    /// <summary>Classe « System » (GUID_DEVCLASS_SYSTEM).</summary>
    private static readonly Guid ClasseSysteme = new("4d36e97d-e325-11ce-bfc1-08002be10318");

    private const uint ProprieteIdsMateriel = 1;      // SPDRP_HARDWAREID
    private const uint GenererId = 1;                 // DICD_GENERATE_ID
    private const uint EnregistrerPeripherique = 0x19; // DIF_REGISTERDEVICE
    private const uint ConfigurationGlobale = 1;      // DICS_FLAG_GLOBAL
    private const uint CleDuPilote = 2;               // DIREG_DRV
    private const int LectureCle = 0x20019;           // KEY_READ
    private const uint CheminSource = 1;              // SPOST_PATH
    private const uint Forcer = 1;                    // INSTALLFLAG_FORCE, SUOI_FORCEDELETE
    private const int TailleChemin = 260;

    [StructLayout(LayoutKind.Sequential)]
    private struct DonneesPeripherique                 // SP_DEVINFO_DATA
    {
        public int cbSize;
        public Guid ClassGuid;
        public uint DevInst;
        public IntPtr Reserved;
    }

    [DllImport("setupapi.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern IntPtr SetupDiGetClassDevsW(ref Guid classe, string? enumerateur, IntPtr parent, uint drapeaux);

    [DllImport("setupapi.dll", SetLastError = true)]
    private static extern IntPtr SetupDiCreateDeviceInfoList(ref Guid classe, IntPtr parent);

    [DllImport("setupapi.dll", SetLastError = true)]
    private static extern bool SetupDiDestroyDeviceInfoList(IntPtr ensemble);

    [DllImport("setupapi.dll", SetLastError = true)]
    private static extern bool SetupDiEnumDeviceInfo(IntPtr ensemble, uint index, ref DonneesPeripherique donnees);

    [DllImport("setupapi.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool SetupDiGetDeviceRegistryPropertyW(
        IntPtr ensemble, ref DonneesPeripherique donnees, uint propriete, out uint type, byte[]? tampon, int taille, out int requis);

    [DllImport("setupapi.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool SetupDiSetDeviceRegistryPropertyW(
        IntPtr ensemble, ref DonneesPeripherique donnees, uint propriete, byte[] valeur, int taille);

    [DllImport("setupapi.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool SetupDiGetDeviceInstanceIdW(
        IntPtr ensemble, ref DonneesPeripherique donnees, char[] instance, int taille, out int requis);

    [DllImport("setupapi.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool SetupDiCreateDeviceInfoW(
        IntPtr ensemble, string nom, ref Guid classe, string? description, IntPtr fenetre, uint drapeaux, ref DonneesPeripherique donnees);

    [DllImport("setupapi.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool SetupDiOpenDeviceInfoW(
        IntPtr ensemble, string instance, IntPtr fenetre, uint drapeaux, ref DonneesPeripherique donnees);

    [DllImport("setupapi.dll", SetLastError = true)]
    private static extern bool SetupDiCallClassInstaller(uint fonction, IntPtr ensemble, ref DonneesPeripherique donnees);

    [DllImport("setupapi.dll", SetLastError = true)]
    private static extern IntPtr SetupDiOpenDevRegKey(
        IntPtr ensemble, ref DonneesPeripherique donnees, uint portee, uint profil, uint typeCle, int acces);

    [DllImport("setupapi.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool SetupCopyOEMInfW(
        string source, string? mediaRacine, uint typeMedia, uint style, char[] destination, int taille, out int requis, IntPtr partieFichier);

    [DllImport("setupapi.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool SetupUninstallOEMInfW(string infOem, uint drapeaux, IntPtr reserve);

    [DllImport("newdev.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool UpdateDriverForPlugAndPlayDevicesW(
        IntPtr fenetre, string idMateriel, string cheminInf, uint drapeaux, out bool redemarrer);

    [DllImport("newdev.dll", SetLastError = true)]
    private static extern bool DiUninstallDevice(
        IntPtr fenetre, IntPtr ensemble, ref DonneesPeripherique donnees, uint drapeaux, out bool redemarrer);

    /// <inheritdoc />
    public IReadOnlyList<NoeudBus> Lister()
    {
        var classe = ClasseSysteme;
        // Sans DIGCF_PRESENT : les périphériques débranchés restent à retirer.
        var ensemble = Verifier(SetupDiGetClassDevsW(ref classe, null, IntPtr.Zero, 0));
        try
        {
            var noeuds = new List<NoeudBus>();
            var donnees = new DonneesPeripherique { cbSize = Marshal.SizeOf<DonneesPeripherique>() };
            for (uint i = 0; SetupDiEnumDeviceInfo(ensemble, i, ref donnees); i++)
            {
                if (IdsMateriel(ensemble, ref donnees).Contains(IdMateriel, StringComparer.OrdinalIgnoreCase))
                {
                    noeuds.Add(new NoeudBus(Instance(ensemble, ref donnees), InfOem(ensemble, ref donnees)));
                }
            }
            return noeuds;
        }
        finally
        {
            SetupDiDestroyDeviceInfoList(ensemble);
        }
    }

    /// <inheritdoc />
    public string Creer()
    {
        var classe = ClasseSysteme;
        var ensemble = Verifier(SetupDiCreateDeviceInfoList(ref classe, IntPtr.Zero));
        try
        {
            var donnees = new DonneesPeripherique { cbSize = Marshal.SizeOf<DonneesPeripherique>() };
            if (!SetupDiCreateDeviceInfoW(ensemble, "System", ref classe, null, IntPtr.Zero, GenererId, ref donnees))
                throw new Win32Exception();
            var ids = Encoding.Unicode.GetBytes(IdMateriel + "\0\0");
            if (!SetupDiSetDeviceRegistryPropertyW(ensemble, ref donnees, ProprieteIdsMateriel, ids, ids.Length))
                throw new Win32Exception();
            if (!SetupDiCallClassInstaller(EnregistrerPeripherique, ensemble, ref donnees))
                throw new Win32Exception();
            return Instance(ensemble, ref donnees);
        }
        finally
        {
            SetupDiDestroyDeviceInfoList(ensemble);
        }
    }

    /// <inheritdoc />
    /// <returns>Nom du pilote dans le magasin (<c>oemNN.inf</c>).</returns>
    public string AjouterAuMagasin(string cheminInf)
    {
        var destination = new char[TailleChemin];
        if (!SetupCopyOEMInfW(cheminInf, null, CheminSource, 0, destination, destination.Length, out _, IntPtr.Zero))
            throw new Win32Exception();
        return Path.GetFileName(new string(destination).TrimEnd('\0'));
    }

    /// <inheritdoc />
    /// <returns>Vrai si un redémarrage est nécessaire pour finir l'installation.</returns>
    public bool InstallerPilote(string cheminInf)
    {
        if (!UpdateDriverForPlugAndPlayDevicesW(IntPtr.Zero, IdMateriel, cheminInf, Forcer, out bool redemarrer))
            throw new Win32Exception();
        return redemarrer;
    }

    /// <inheritdoc />
    public void Supprimer(string instance)
    {
        var classe = ClasseSysteme;
        var ensemble = Verifier(SetupDiCreateDeviceInfoList(ref classe, IntPtr.Zero));
        try
        {
            var donnees = new DonneesPeripherique { cbSize = Marshal.SizeOf<DonneesPeripherique>() };
            if (!SetupDiOpenDeviceInfoW(ensemble, instance, IntPtr.Zero, 0, ref donnees)
                || !DiUninstallDevice(IntPtr.Zero, ensemble, ref donnees, 0, out _))
                throw new Win32Exception();
        }
        finally
        {
            SetupDiDestroyDeviceInfoList(ensemble);
        }
    }

    /// <inheritdoc />
    public void RetirerDuMagasin(string infOem)
    {
        if (!SetupUninstallOEMInfW(infOem, Forcer, IntPtr.Zero))
            throw new Win32Exception();
    }

    private static IntPtr Verifier(IntPtr ensemble) =>
        ensemble == new IntPtr(-1) ? throw new Win32Exception() : ensemble;

    /// <summary>Identifiants matériel du périphérique (REG_MULTI_SZ) ; aucun s'il n'en porte pas.</summary>
    private static string[] IdsMateriel(IntPtr ensemble, ref DonneesPeripherique donnees)
    {
        SetupDiGetDeviceRegistryPropertyW(ensemble, ref donnees, ProprieteIdsMateriel, out _, null, 0, out int requis);
        if (requis <= 0)
            return [];
        var tampon = new byte[requis];
        if (!SetupDiGetDeviceRegistryPropertyW(ensemble, ref donnees, ProprieteIdsMateriel, out _, tampon, tampon.Length, out _))
            return [];
        return Encoding.Unicode.GetString(tampon).Split('\0', StringSplitOptions.RemoveEmptyEntries);
    }

    private static string Instance(IntPtr ensemble, ref DonneesPeripherique donnees)
    {
        var instance = new char[TailleChemin];
        if (!SetupDiGetDeviceInstanceIdW(ensemble, ref donnees, instance, instance.Length, out int requis))
            throw new Win32Exception();
        return new string(instance, 0, requis - 1);
    }

    /// <summary>Le <c>.inf</c> du magasin installé sur le périphérique (clé du pilote, <c>InfPath</c>).</summary>
    private static string? InfOem(IntPtr ensemble, ref DonneesPeripherique donnees)
    {
        var cle = SetupDiOpenDevRegKey(ensemble, ref donnees, ConfigurationGlobale, 0, CleDuPilote, LectureCle);
        if (cle == new IntPtr(-1))
            return null; // aucun pilote installé
        using var registre = RegistryKey.FromHandle(new SafeRegistryHandle(cle, ownsHandle: true));
        return registre.GetValue("InfPath") as string;
    }
}
