using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using Microsoft.Win32.SafeHandles;
using RalneRo.Protocol;

namespace RalneRo.Host.Session.Manette;

/// <summary>
/// Bus de manettes virtuelles Windows : le pilote ViGEmBus (installé avec RalneRo),
/// piloté directement par ses IOCTL. Chaque manette ouvre sa propre connexion au
/// bus, y branche une manette Xbox 360, lui soumet les états reçus et relaie ses
/// demandes de vibration ; fermer la connexion la débranche.
/// </summary>
[SupportedOSPlatform("windows")]
public sealed class BusViGEm : IBusManettes
{
    /// <summary>Interface du bus (GUID_DEVINTERFACE_BUSENUM_VIGEM).</summary>
    internal static readonly Guid InterfaceBus = new("96E42B22-F5E9-42F8-B043-ED0F932F014F");

    private string? _motif;

    public BusViGEm() => _motif = Sonder();

    public string? MotifIndisponible => _motif;

    public string? Reverifier() => _motif = Sonder();

    public IManetteVirtuelle? Brancher(out string? motif)
    {
        try
        {
            motif = null;
            return new ManetteViGEm(Ouvrir());
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidOperationException)
        {
            motif = ex.Message;
            return null;
        }
    }

    private static string? Sonder()
    {
        try
        {
            Ouvrir().Dispose();
            return null;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidOperationException)
        {
            return ex.Message;
        }
    }

    /// <summary>Connexion au bus, version vérifiée.</summary>
    internal static SafeFileHandle Ouvrir()
    {
        var chemin = NatifViGEm.CheminInterface(InterfaceBus)
            ?? throw new InvalidOperationException("pilote ViGEmBus absent");
        var bus = NatifViGEm.CreateFileW(chemin, 0xC0000000 /* lecture | écriture */, 3 /* partage */, 0,
            3 /* OPEN_EXISTING */, 0x80 | 0x20000000 | 0x80000000 | 0x40000000 /* normal, sans tampon, écriture directe, asynchrone */, 0);
        if (bus.IsInvalid)
            throw new IOException($"connexion au pilote ViGEmBus refusée (code {Marshal.GetLastPInvokeError()})");
        Span<uint> version = [8, NatifViGEm.VersionCommune];
        if (!NatifViGEm.Controle(bus, NatifViGEm.VerifierVersion, MemoryMarshal.AsBytes(version)))
        {
            bus.Dispose();
            throw new InvalidOperationException("version du pilote ViGEmBus incompatible");
        }
        return bus;
    }
}

/// <summary>Une manette Xbox 360 branchée sur ViGEmBus.</summary>
[SupportedOSPlatform("windows")]
internal sealed class ManetteViGEm : IManetteVirtuelle
{
    private readonly SafeFileHandle _bus;
    private readonly uint _serie;
    private readonly Thread _vibrations;
    private volatile bool _ferme;

    public event Action<byte, byte>? Vibration;
    public event Action<string, bool>? Diagnostic;

    public ManetteViGEm(SafeFileHandle bus)
    {
        _bus = bus;
        // Premier numéro de série libre sur le bus.
        uint serie = 1;
        Span<uint> branchement = stackalloc uint[4];
        for (; serie < ushort.MaxValue; serie++)
        {
            branchement[0] = 16;
            branchement[1] = serie;
            branchement[2] = 0;                       // Xbox 360 filaire
            branchement[3] = 0x045E | (0x028Eu << 16); // Microsoft, manette Xbox 360
            if (NatifViGEm.Controle(bus, NatifViGEm.Brancher, MemoryMarshal.AsBytes(branchement))) break;
        }
        if (serie == ushort.MaxValue)
        {
            bus.Dispose();
            throw new InvalidOperationException("aucun emplacement libre sur le bus ViGEmBus");
        }
        _serie = serie;
        Span<uint> pret = [8, serie];
        NatifViGEm.Controle(bus, NatifViGEm.AttendrePret, MemoryMarshal.AsBytes(pret)); // absent des anciens pilotes
        _vibrations = new Thread(Ecouter) { IsBackground = true, Name = "RalneRo vibrations ViGEm" };
        _vibrations.Start();
    }

    public bool Envoyer(ManetteMessage etat)
    {
        if (_ferme) return false;
        Span<byte> rapport = stackalloc byte[20];
        MemoryMarshal.Write(rapport, 20u);
        MemoryMarshal.Write(rapport[4..], _serie);
        MemoryMarshal.Write(rapport[8..], (ushort)((ushort)etat.Boutons & ManetteMessage.MasqueBoutons));
        rapport[10] = etat.GachetteGauche;
        rapport[11] = etat.GachetteDroite;
        MemoryMarshal.Write(rapport[12..], etat.StickGaucheX);
        MemoryMarshal.Write(rapport[14..], etat.StickGaucheY);
        MemoryMarshal.Write(rapport[16..], etat.StickDroitX);
        MemoryMarshal.Write(rapport[18..], etat.StickDroitY);
        return NatifViGEm.Controle(_bus, NatifViGEm.SoumettreRapport, rapport);
    }

    /// <summary>Demandes de vibration du jeu : une requête en attente à la fois, rendue par le pilote au changement.</summary>
    private void Ecouter()
    {
        byte grand = 0, petit = 0;
        Span<byte> requete = stackalloc byte[12];
        while (!_ferme)
        {
            requete.Clear();
            MemoryMarshal.Write(requete, 12u);
            MemoryMarshal.Write(requete[4..], _serie);
            if (!NatifViGEm.Controle(_bus, NatifViGEm.DemanderNotification, requete))
            {
                if (!_ferme) Diagnostic?.Invoke($"écoute des vibrations interrompue (code {Marshal.GetLastPInvokeError()})", true);
                return;
            }
            if (requete[8] == grand && requete[9] == petit) continue;
            (grand, petit) = (requete[8], requete[9]);
            Vibration?.Invoke(grand, petit);
        }
    }

    public void Dispose()
    {
        if (_ferme) return;
        _ferme = true;
        NatifViGEm.CancelIoEx(_bus, 0);
        Span<uint> debranchement = [8, _serie];
        NatifViGEm.Controle(_bus, NatifViGEm.Debrancher, MemoryMarshal.AsBytes(debranchement));
        _vibrations.Join(TimeSpan.FromSeconds(1));
        _bus.Dispose();
    }
}

/// <summary>IOCTL et SetupAPI du bus ViGEmBus.</summary>
[SupportedOSPlatform("windows")]
internal static partial class NatifViGEm
{
    public const uint VersionCommune = 0x0001;

    private static uint Code(uint fonction, uint acces) => (0x2Au << 16) | (acces << 14) | (fonction << 2); // CTL_CODE, METHOD_BUFFERED
    public static readonly uint Brancher = Code(0x801, 2);
    public static readonly uint Debrancher = Code(0x802, 2);
    public static readonly uint VerifierVersion = Code(0x803, 2);
    public static readonly uint AttendrePret = Code(0x804, 2);
    public static readonly uint DemanderNotification = Code(0xA01, 3);
    public static readonly uint SoumettreRapport = Code(0xA02, 2);

    /// <summary>IOCTL sur la connexion asynchrone, attendu jusqu'à sa fin ; le tampon sert à l'aller et au retour.</summary>
    public static unsafe bool Controle(SafeFileHandle bus, uint code, Span<byte> tampon)
    {
        using var fin = new ManualResetEvent(false);
        var attente = (NativeOverlapped*)NativeMemory.AllocZeroed((nuint)sizeof(NativeOverlapped));
        try
        {
            attente->EventHandle = fin.SafeWaitHandle.DangerousGetHandle();
            fixed (byte* p = tampon)
            {
                if (DeviceIoControl(bus, code, p, (uint)tampon.Length, p, (uint)tampon.Length, out _, attente))
                    return true;
                if (Marshal.GetLastPInvokeError() != 997) // ERROR_IO_PENDING
                    return false;
                return GetOverlappedResult(bus, attente, out _, true);
            }
        }
        finally
        {
            NativeMemory.Free(attente);
        }
    }

    /// <summary>Chemin du premier périphérique présent exposant l'interface, ou <c>null</c>.</summary>
    public static unsafe string? CheminInterface(Guid interfaceBus)
    {
        nint ensemble = SetupDiGetClassDevsW(ref interfaceBus, 0, 0, 0x2 | 0x10); // DIGCF_PRESENT | DIGCF_DEVICEINTERFACE
        if (ensemble == -1) return null;
        try
        {
            var donnees = new DonneesInterface { cbSize = (uint)sizeof(DonneesInterface) };
            if (!SetupDiEnumDeviceInterfaces(ensemble, 0, ref interfaceBus, 0, ref donnees)) return null;
            SetupDiGetDeviceInterfaceDetailW(ensemble, ref donnees, null, 0, out uint taille, 0);
            if (taille == 0) return null;
            var detail = new byte[taille];
            fixed (byte* p = detail)
            {
                *(uint*)p = (uint)(IntPtr.Size == 8 ? 8 : 6); // cbSize de SP_DEVICE_INTERFACE_DETAIL_DATA_W
                if (!SetupDiGetDeviceInterfaceDetailW(ensemble, ref donnees, p, taille, out _, 0)) return null;
                return new string((char*)(p + 4));
            }
        }
        finally
        {
            SetupDiDestroyDeviceInfoList(ensemble);
        }
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct DonneesInterface
    {
        public uint cbSize;
        public Guid InterfaceClassGuid;
        public uint Flags;
        public nint Reserved;
    }

    [LibraryImport("kernel32.dll", SetLastError = true, StringMarshalling = StringMarshalling.Utf16)]
    public static partial SafeFileHandle CreateFileW(string chemin, uint acces, uint partage, nint securite, uint creation, uint drapeaux, nint modele);

    [LibraryImport("kernel32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static unsafe partial bool DeviceIoControl(SafeFileHandle peripherique, uint code, void* entree, uint tailleEntree,
        void* sortie, uint tailleSortie, out uint rendus, NativeOverlapped* attente);

    [LibraryImport("kernel32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static unsafe partial bool GetOverlappedResult(SafeFileHandle peripherique, NativeOverlapped* attente, out uint rendus,
        [MarshalAs(UnmanagedType.Bool)] bool attendre);

    [LibraryImport("kernel32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static partial bool CancelIoEx(SafeFileHandle peripherique, nint attente);

    [LibraryImport("setupapi.dll", SetLastError = true)]
    private static partial nint SetupDiGetClassDevsW(ref Guid classe, nint enumerateur, nint parent, uint drapeaux);

    [LibraryImport("setupapi.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static partial bool SetupDiEnumDeviceInterfaces(nint ensemble, nint info, ref Guid classe, uint index, ref DonneesInterface donnees);

    [LibraryImport("setupapi.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static unsafe partial bool SetupDiGetDeviceInterfaceDetailW(nint ensemble, ref DonneesInterface donnees, byte* detail,
        uint taille, out uint requise, nint info);

    [LibraryImport("setupapi.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static partial bool SetupDiDestroyDeviceInfoList(nint ensemble);
}
