using System.Globalization;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using RalneRo.Protocol.Telemetrie;

namespace RalneRo.Host.Session.Telemetrie;

/// <summary>
/// Mesures du poste pour la télémétrie : identité matérielle, charge du
/// processeur (entre deux lectures), mémoire, disques et interfaces réseau.
/// Windows par l'API et le registre, Linux par <c>/proc</c> et <c>/sys</c>.
/// Aucune mesure ne lève : une valeur illisible est absente.
/// </summary>
internal sealed partial class SondesMachine
{
    /// <summary>Identité matérielle et logicielle du poste.</summary>
    internal sealed record Materiel(string? Systeme, string? VersionSysteme, string? Fabricant, string? Modele, string? Processeur);

    private ulong _inactifPrecedent, _totalPrecedent;

    /// <summary>Charge du processeur en % depuis l'appel précédent ; <c>null</c> au premier appel ou si illisible.</summary>
    public double? Processeur()
    {
        try
        {
            ulong inactif, total;
            if (OperatingSystem.IsWindows())
            {
                if (!GetSystemTimes(out var repos, out var noyau, out var utilisateur)) return null;
                inactif = repos;
                total = noyau + utilisateur; // le temps noyau inclut le temps inactif
            }
            else if (OperatingSystem.IsLinux())
            {
                var champs = File.ReadLines("/proc/stat").First()
                    .Split(' ', StringSplitOptions.RemoveEmptyEntries).Skip(1)
                    .Select(c => ulong.Parse(c, CultureInfo.InvariantCulture)).ToArray();
                inactif = champs[3] + (champs.Length > 4 ? champs[4] : 0);
                total = champs.Aggregate(0UL, (s, c) => s + c);
            }
            else return null;

            ulong dInactif = inactif - _inactifPrecedent, dTotal = total - _totalPrecedent;
            bool premier = _totalPrecedent == 0;
            (_inactifPrecedent, _totalPrecedent) = (inactif, total);
            if (premier || dTotal == 0) return null;
            return Math.Round(100.0 * (dTotal - dInactif) / dTotal, 1);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or FormatException or OverflowException or InvalidOperationException or IndexOutOfRangeException)
        {
            return null;
        }
    }

    public static Materiel LireMateriel()
    {
        try
        {
            if (OperatingSystem.IsWindows()) return MaterielWindows();
            if (OperatingSystem.IsLinux()) return MaterielLinux();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.Security.SecurityException)
        {
        }
        return new Materiel(RuntimeInformation.OSDescription, Environment.OSVersion.VersionString, null, null, null);
    }

    /// <summary>Mémoire physique totale et disponible, en octets (0 si illisible).</summary>
    public static (long Total, long Disponible) Memoire()
    {
        try
        {
            if (OperatingSystem.IsWindows())
            {
                var etat = new MEMORYSTATUSEX { dwLength = (uint)Marshal.SizeOf<MEMORYSTATUSEX>() };
                return GlobalMemoryStatusEx(ref etat) ? ((long)etat.ullTotalPhys, (long)etat.ullAvailPhys) : (0, 0);
            }
            if (OperatingSystem.IsLinux())
            {
                long total = 0, disponible = 0;
                foreach (var ligne in File.ReadLines("/proc/meminfo"))
                {
                    if (ligne.StartsWith("MemTotal:", StringComparison.Ordinal)) total = KiloOctets(ligne);
                    else if (ligne.StartsWith("MemAvailable:", StringComparison.Ordinal)) disponible = KiloOctets(ligne);
                }
                return (total, disponible);
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or FormatException)
        {
        }
        return (0, 0);
    }

    /// <summary>Disques fixes prêts.</summary>
    public static IReadOnlyList<DisqueTelemetrie> Disques()
    {
        var disques = new List<DisqueTelemetrie>();
        try
        {
            foreach (var lecteur in DriveInfo.GetDrives())
            {
                try
                {
                    if (lecteur.DriveType != DriveType.Fixed || !lecteur.IsReady || lecteur.TotalSize <= 0) continue;
                    disques.Add(new DisqueTelemetrie(lecteur.Name, lecteur.VolumeLabel, lecteur.TotalSize, lecteur.AvailableFreeSpace));
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
        return disques;
    }

    /// <summary>Interfaces réseau hors boucle locale.</summary>
    public static IReadOnlyList<ReseauTelemetrie> Reseaux()
    {
        var reseaux = new List<ReseauTelemetrie>();
        try
        {
            foreach (var carte in NetworkInterface.GetAllNetworkInterfaces())
            {
                if (carte.NetworkInterfaceType is NetworkInterfaceType.Loopback or NetworkInterfaceType.Tunnel) continue;
                var mac = string.Join(":", carte.GetPhysicalAddress().GetAddressBytes().Select(o => o.ToString("X2", CultureInfo.InvariantCulture)));
                var adresses = carte.GetIPProperties().UnicastAddresses.Select(u => u.Address.ToString()).ToArray();
                long? vitesse = carte.OperationalStatus == OperationalStatus.Up && carte.Speed > 0 ? carte.Speed / 1_000_000 : null;
                reseaux.Add(new ReseauTelemetrie(carte.Name, carte.NetworkInterfaceType.ToString(), mac, adresses, vitesse));
            }
        }
        catch (Exception ex) when (ex is NetworkInformationException or PlatformNotSupportedException) { }
        return reseaux;
    }

    private static long KiloOctets(string ligne) =>
        long.Parse(ligne.Split(' ', StringSplitOptions.RemoveEmptyEntries)[1], CultureInfo.InvariantCulture) * 1024;

    private static Materiel MaterielLinux()
    {
        string? systeme = null;
        if (File.Exists("/etc/os-release"))
            systeme = File.ReadLines("/etc/os-release")
                .FirstOrDefault(l => l.StartsWith("PRETTY_NAME=", StringComparison.Ordinal))?["PRETTY_NAME=".Length..].Trim('"');
        static string? Lire(string chemin) => File.Exists(chemin) ? File.ReadAllText(chemin).Trim() is { Length: > 0 } t ? t : null : null;
        var processeur = File.Exists("/proc/cpuinfo")
            ? File.ReadLines("/proc/cpuinfo").FirstOrDefault(l => l.StartsWith("model name", StringComparison.Ordinal))?.Split(':', 2)[1].Trim()
            : null;
        return new Materiel(systeme ?? "Linux", Environment.OSVersion.Version.ToString(),
            Lire("/sys/class/dmi/id/sys_vendor"), Lire("/sys/class/dmi/id/product_name"), processeur);
    }

    [SupportedOSPlatform("windows")]
    private static Materiel MaterielWindows()
    {
        const string Version = @"SOFTWARE\Microsoft\Windows NT\CurrentVersion";
        const string Bios = @"HARDWARE\DESCRIPTION\System\BIOS";
        const string Cpu = @"HARDWARE\DESCRIPTION\System\CentralProcessor\0";
        static string? Lire(string cle, string valeur) =>
            (Microsoft.Win32.Registry.LocalMachine.OpenSubKey(cle)?.GetValue(valeur) as string)?.Trim();
        var build = Environment.OSVersion.Version.Build;
        var produit = Lire(Version, "ProductName");
        // Windows 11 se présente encore « Windows 10 » dans le registre : le numéro de build tranche.
        if (build >= 22000 && produit?.StartsWith("Windows 10", StringComparison.Ordinal) == true)
            produit = "Windows 11" + produit["Windows 10".Length..];
        var affichage = Lire(Version, "DisplayVersion");
        var revision = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(Version)?.GetValue("UBR") ?? 0;
        return new Materiel(produit ?? "Windows",
            (affichage is null ? "" : affichage + " ") + $"(build {build}.{revision})",
            Lire(Bios, "SystemManufacturer"), Lire(Bios, "SystemProductName"), Lire(Cpu, "ProcessorNameString"));
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct MEMORYSTATUSEX
    {
        public uint dwLength;
        public uint dwMemoryLoad;
        public ulong ullTotalPhys;
        public ulong ullAvailPhys;
        public ulong ullTotalPageFile;
        public ulong ullAvailPageFile;
        public ulong ullTotalVirtual;
        public ulong ullAvailVirtual;
        public ulong ullAvailExtendedVirtual;
    }

    [LibraryImport("kernel32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static partial bool GlobalMemoryStatusEx(ref MEMORYSTATUSEX etat);

    [LibraryImport("kernel32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static partial bool GetSystemTimes(out ulong inactif, out ulong noyau, out ulong utilisateur);
}
