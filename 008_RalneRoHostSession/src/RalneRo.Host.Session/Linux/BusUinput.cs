using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using Microsoft.Extensions.Logging;
using RalneRo.Host.Session.Manette;
using RalneRo.Protocol;

namespace RalneRo.Host.Session.Linux;

/// <summary>
/// Bus des manettes virtuelles Linux : <c>/dev/uinput</c>. Le noyau sait créer une manette
/// Xbox 360 entière à partir d'un descripteur écrit par l'utilisateur ; nul besoin d'un
/// pilote (contrairement à Windows).
/// </summary>
/// <remarks>
/// Prérequis : module <c>uinput</c> chargé et la règle udev du paquet <c>ralnero</c>, qui
/// ouvre le nœud aux seuls utilisateurs de la session graphique (<c>TAG+="uaccess"</c>).
/// </remarks>
[System.Runtime.Versioning.SupportedOSPlatform("linux")]
internal sealed class BusUinput : IBusManettes
{
    public const string Chemin = "/dev/uinput";

    private readonly ILogger journal;
    private string? _motif;

    public BusUinput(ILogger logger)
    {
        journal = logger;
        _motif = Sonder();
    }

    public string? MotifIndisponible => _motif;

    public string? Reverifier() => _motif = Sonder();

    public IManetteVirtuelle? Brancher(out string? motif)
    {
        try
        {
            motif = null;
            return new ManetteUinput(journal);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or InvalidOperationException)
        {
            motif = exception.Message;
            return null;
        }
    }

    /// <summary>
    /// <c>null</c> si <c>/dev/uinput</c> s'ouvre en lecture/écriture, sinon le motif.
    /// </summary>
    private static string? Sonder()
    {
        if (!File.Exists(Chemin))
        {
            return "module noyau uinput absent (sudo modprobe uinput)";
        }

        int fd = Natif.Ouvrir(Chemin, Natif.ORdwr | Natif.ONonbloc);
        if (fd < 0)
        {
            int errno = System.Runtime.InteropServices.Marshal.GetLastPInvokeError();
            return errno == EACCES
                ? "accès refusé à /dev/uinput (règle udev du paquet ralnero absente, ou session ouverte avant son installation : reconnectez-vous)"
                : $"ouverture de /dev/uinput impossible (errno {errno})";
        }

        Natif.Fermer(fd);
        return null;
    }

    private const int EACCES = 13;
}

/// <summary>
/// Une manette Xbox 360 virtuelle du noyau : le jeu la voit comme une manette Microsoft.
/// </summary>
/// <remarks>
/// Les retours de vibration (<c>EV_FF</c>) arrivent sur le nœud que l'on a créé : un
/// thread de lecture les capte et les publie via <see cref="Vibration"/>.
/// </remarks>
[System.Runtime.Versioning.SupportedOSPlatform("linux")]
internal sealed class ManetteUinput : IManetteVirtuelle, IDisposable
{
    // type, code, valeur (input.h)
    private const ushort EvSyn = 0x00, EvKey = 0x01, EvAbs = 0x03, EvFf = 0x15;
    private const ushort EvUinput = 0x0101;
    private const ushort UiFfUpload = 1, UiFfErase = 2;
    private const ushort FfRumble = 0x50;

    // codes des axes (input-event-codes.h)
    private const ushort AbsX = 0x00, AbsY = 0x01, AbsZ = 0x02, AbsRx = 0x03, AbsRy = 0x04, AbsRz = 0x05, AbsHat0X = 0x10, AbsHat0Y = 0x11;

    /// <summary>Correspondance bouton protocole, code evdev (bloc BTN_GAMEPAD du noyau).</summary>
    private static readonly (BoutonManette Bouton, ushort Code)[] Boutons =
    [
        (BoutonManette.A, 0x130), (BoutonManette.B, 0x131), (BoutonManette.X, 0x133), (BoutonManette.Y, 0x134),
        (BoutonManette.EpauleGauche, 0x136), (BoutonManette.EpauleDroite, 0x137),
        (BoutonManette.Back, 0x13a), (BoutonManette.Start, 0x13b),
        (BoutonManette.Guide, 0x13c),
        (BoutonManette.StickGauche, 0x13d), (BoutonManette.StickDroit, 0x13e),
    ];

    private readonly ILogger _logger;
    private readonly int _fd;
    private readonly Thread _lecture;
    private readonly object _verrou = new();
    private readonly Dictionary<short, (ushort Gros, ushort Petit, ushort Duree)> _effets = new();
    private volatile bool _ferme;
    private ManetteMessage? _precedent;
    private System.Threading.Timer? _finEffet;
    private bool _premiereVibration = true;

    public event Action<byte, byte>? Vibration;
    public event Action<string, bool>? Diagnostic;

    public ManetteUinput(ILogger logger)
    {
        _logger = logger;
        _fd = Natif.Ouvrir(BusUinput.Chemin, Natif.ORdwr | Natif.ONonbloc);
        if (_fd < 0)
        {
            throw new IOException($"ouverture de {BusUinput.Chemin} impossible (errno {System.Runtime.InteropServices.Marshal.GetLastPInvokeError()})");
        }

        try
        {
            Creer();
        }
        catch
        {
            Natif.Fermer(_fd);
            throw;
        }

        _lecture = new Thread(BoucleRetour)
        {
            IsBackground = true,
            Name = "RalneRo manette uinput (vibrations)",
        };
        _lecture.Start();
    }

    /// <summary>
    /// Configure le périphérique puis le crée. L'ordre uinput est strict : toutes les
    /// déclarations, enfin <c>UI_DEV_CREATE</c>.
    /// </summary>
    private unsafe void Creer()
    {
        Ioctl(Natif.UiSetEvbit, EvKey);
        Ioctl(Natif.UiSetEvbit, EvAbs);
        Ioctl(Natif.UiSetEvbit, EvSyn);
        Ioctl(Natif.UiSetEvbit, EvFf);
        foreach ((_, ushort code) in Boutons)
        {
            Ioctl(Natif.UiSetKeybit, code);
        }

        Ioctl(Natif.UiSetFfbit, FfRumble);

        // Axes : borne min/max, bruit, zone morte.
        Axe(AbsX, -32768, 32767, bruit: 16, zoneMorte: 128);
        Axe(AbsY, -32768, 32767, bruit: 16, zoneMorte: 128);
        Axe(AbsRx, -32768, 32767, bruit: 16, zoneMorte: 128);
        Axe(AbsRy, -32768, 32767, bruit: 16, zoneMorte: 128);
        Axe(AbsZ, 0, 255, bruit: 0, zoneMorte: 0);
        Axe(AbsRz, 0, 255, bruit: 0, zoneMorte: 0);
        Axe(AbsHat0X, -1, 1, bruit: 0, zoneMorte: 0);
        Axe(AbsHat0Y, -1, 1, bruit: 0, zoneMorte: 0);

        // struct uinput_setup : input_id, nom sur 80 octets, nombre maximal d'effets.
        byte* identite = stackalloc byte[92];
        new Span<byte>(identite, 92).Clear();
        Unsafe.WriteUnaligned(identite + 0, (ushort)3); // BUS_USB
        Unsafe.WriteUnaligned(identite + 2, (ushort)0x045e); // Microsoft
        Unsafe.WriteUnaligned(identite + 4, (ushort)0x028e); // Xbox 360
        Unsafe.WriteUnaligned(identite + 6, (ushort)0x0110); // révision
        System.Text.Encoding.ASCII.GetBytes("Microsoft X-Box 360 pad").CopyTo(new Span<byte>(identite + 8, 79));
        Unsafe.WriteUnaligned(identite + 88, 16u); // ff_effects_max
        if (Natif.Ioctl(_fd, Natif.UiDevSetup, identite) < 0
            || Natif.Ioctl(_fd, Natif.UiDevCreate, null) < 0)
        {
            throw new InvalidOperationException($"création de la manette uinput refusée (errno {System.Runtime.InteropServices.Marshal.GetLastPInvokeError()})");
        }
    }

    private void Ioctl(nuint requete, int valeur)
    {
        if (Natif.IoctlEntier(_fd, requete, valeur) < 0)
        {
            throw new InvalidOperationException($"uinput : ioctl 0x{requete:X} refusé (errno {System.Runtime.InteropServices.Marshal.GetLastPInvokeError()})");
        }
    }

    /// <summary>Déclare un axe via <c>UI_ABS_SETUP</c> (struct <c>uinput_abs_setup</c>).</summary>
    private unsafe void Axe(ushort code, int min, int max, int bruit, int zoneMorte)
    {
        // code, puis struct input_absinfo : value, minimum, maximum, fuzz, flat, resolution
        int* absSetup = stackalloc int[7];
        absSetup[0] = code;
        absSetup[1] = 0;
        absSetup[2] = min;
        absSetup[3] = max;
        absSetup[4] = bruit;
        absSetup[5] = zoneMorte;
        absSetup[6] = 0;
        if (Natif.Ioctl(_fd, Natif.UiAbsSetup, absSetup) < 0)
        {
            throw new InvalidOperationException($"uinput : axe 0x{code:X} refusé (errno {System.Runtime.InteropServices.Marshal.GetLastPInvokeError()})");
        }
    }

    public bool Envoyer(ManetteMessage etat)
    {
        lock (_verrou)
        {
            if (_ferme)
            {
                return false;
            }

            Span<byte> lot = stackalloc byte[24 * 24];
            int n = 0;
            ManetteMessage? ancien = _precedent;

            foreach ((BoutonManette bouton, ushort code) in Boutons)
            {
                bool appuye = etat.Connectee && etat.Boutons.HasFlag(bouton);
                if (ancien is not null && (ancien.Connectee && ancien.Boutons.HasFlag(bouton)) == appuye)
                {
                    continue;
                }

                Evenement(lot, ref n, EvKey, code, appuye ? 1 : 0);
            }

            ManetteMessage rendu = etat.Connectee ? etat : ManetteMessage.Debranchee(etat.Index);
            Evenement(lot, ref n, EvAbs, AbsX, rendu.StickGaucheX);
            Evenement(lot, ref n, EvAbs, AbsY, InverserY(rendu.StickGaucheY));
            Evenement(lot, ref n, EvAbs, AbsRx, rendu.StickDroitX);
            Evenement(lot, ref n, EvAbs, AbsRy, InverserY(rendu.StickDroitY));
            Evenement(lot, ref n, EvAbs, AbsZ, rendu.GachetteGauche);
            Evenement(lot, ref n, EvAbs, AbsRz, rendu.GachetteDroite);
            Evenement(lot, ref n, EvAbs, AbsHat0X, Croix(rendu.Boutons, BoutonManette.Gauche, BoutonManette.Droite));
            Evenement(lot, ref n, EvAbs, AbsHat0Y, Croix(rendu.Boutons, BoutonManette.Haut, BoutonManette.Bas));
            Evenement(lot, ref n, EvSyn, 0, 0);

            _precedent = etat;
            return Ecrire(lot[..(n * 24)]);
        }
    }

    /// <summary>
    /// Y vers le haut dans le protocole, vers le bas dans l'évdev. <c>-y - 1</c> et non
    /// <c>-y</c> : sinon Int16.MinValue devient +32768, hors plage.
    /// </summary>
    internal static int InverserY(short y) => Math.Clamp(-y - 1, short.MinValue, short.MaxValue);

    internal static int Croix(BoutonManette b, BoutonManette moins, BoutonManette plus)
        => (b.HasFlag(plus) ? 1 : 0) - (b.HasFlag(moins) ? 1 : 0);

    private static void Evenement(Span<byte> lot, ref int n, ushort type, ushort code, int valeur)
    {
        var evenement = lot.Slice(n * 24, 24);
        evenement.Slice(0, 16).Clear(); // timeval
        MemoryMarshal.Write(evenement.Slice(16), in type);
        MemoryMarshal.Write(evenement.Slice(18), in code);
        MemoryMarshal.Write(evenement.Slice(20), in valeur);
        n++;
    }

    private unsafe bool Ecrire(ReadOnlySpan<byte> octets)
    {
        fixed (byte* p = octets)
        {
            return Natif.Ecrire(_fd, p, (nuint)octets.Length) == octets.Length;
        }
    }

    /// <summary>
    /// Traite les retours de force dès qu'ils arrivent.
    /// <para>
    /// Par <c>poll</c> à délai : un read seul bloquerait pour toujours et empêcherait la
    /// fermeture nette du thread. <c>_ferme</c> est relu au plus tard toutes les 200 ms.
    /// </para>
    /// </summary>
    private unsafe void BoucleRetour()
    {
        byte* evenement = stackalloc byte[24];
        var fds = stackalloc Natif.PollFd[1];
        fds[0] = new Natif.PollFd { Fd = _fd, Evenements = 1 }; // POLLIN
        const int DelaiMs = 200;

        while (!_ferme)
        {
            if (Natif.Poll(fds, 1, DelaiMs) <= 0)
            {
                continue;
            }

            while (!_ferme && Natif.Lire(_fd, evenement, 24) == 24)
            {
                ushort type = Unsafe.ReadUnaligned<ushort>(evenement + 16);
                ushort code = Unsafe.ReadUnaligned<ushort>(evenement + 18);
                int valeur = Unsafe.ReadUnaligned<int>(evenement + 20);
                if (type == EvUinput && code == UiFfUpload)
                {
                    Televerser(unchecked((uint)valeur));
                }
                else if (type == EvUinput && code == UiFfErase)
                {
                    Effacer(unchecked((uint)valeur));
                }
                else if (type == EvFf)
                {
                    Jouer(unchecked((short)code), valeur != 0);
                }
            }
        }
    }

    /// <summary>
    /// Lit l'effet par <c>BEGIN_FF_UPLOAD</c>, en retient les intensités rumble puis le rend
    /// par <c>END_FF_UPLOAD</c>. Un effet autre que rumble reçoit une erreur.
    /// </summary>
    private unsafe void Televerser(uint requete)
    {
        byte* cadre = stackalloc byte[104];
        new Span<byte>(cadre, 104).Clear();
        Unsafe.WriteUnaligned(cadre, requete);

        if (Natif.Ioctl(_fd, Natif.UiBeginFfUpload, cadre) < 0)
        {
            return;
        }

        byte* effet = cadre + 8;
        ushort type = Unsafe.ReadUnaligned<ushort>(effet);
        short id = Unsafe.ReadUnaligned<short>(effet + 2);
        ushort duree = Unsafe.ReadUnaligned<ushort>(effet + 10);

        if (type == FfRumble)
        {
            lock (_effets)
            {
                _effets[id] = (Unsafe.ReadUnaligned<ushort>(effet + 16), Unsafe.ReadUnaligned<ushort>(effet + 18), duree);
            }

            Unsafe.WriteUnaligned(cadre + 4, 0); // retval : accepté
        }
        else
        {
            Unsafe.WriteUnaligned(cadre + 4, -22); // -EINVAL
        }

        Natif.Ioctl(_fd, Natif.UiEndFfUpload, cadre);
    }

    private unsafe void Effacer(uint requete)
    {
        // struct uinput_ff_erase : request_id, retval, effect_id
        uint* requeteErase = stackalloc uint[3];
        requeteErase[0] = requete;
        requeteErase[1] = 0;
        requeteErase[2] = 0;
        if (Natif.Ioctl(_fd, Natif.UiBeginFfErase, requeteErase) < 0)
        {
            return;
        }

        lock (_effets)
        {
            _effets.Remove((short)requeteErase[2]);
        }

        Natif.Ioctl(_fd, Natif.UiEndFfErase, requeteErase);
    }

    private void Jouer(short id, bool lecture)
    {
        (ushort Gros, ushort Petit, ushort Duree) effet;
        lock (_effets)
        {
            if (!_effets.TryGetValue(id, out effet))
            {
                return;
            }
        }

        _finEffet?.Dispose();
        _finEffet = null;

        if (!lecture)
        {
            Vibration?.Invoke(0, 0);
            return;
        }

        // Le noyau exprime les intensités sur 16 bits ; la manette en attend 8. On prend
        // l'octet de poids fort.
        byte gros = (byte)(effet.Gros >> 8);
        byte petit = (byte)(effet.Petit >> 8);
        if (_premiereVibration && (gros | petit) != 0)
        {
            _premiereVibration = false;
            _logger.LogInformation("Manette uinput : première vibration du jeu (fort {Gros}, faible {Petit}).", gros, petit);
            Diagnostic?.Invoke("première vibration du jeu reçue par la manette virtuelle", false);
        }

        Vibration?.Invoke(gros, petit);
        if (effet.Duree > 0)
        {
            _finEffet = new Timer(_ => Vibration?.Invoke(0, 0), null, effet.Duree, Timeout.Infinite);
        }
    }

    public unsafe void Dispose()
    {
        lock (_verrou)
        {
            if (_ferme)
            {
                return;
            }

            _ferme = true;
        }

        _lecture.Join(TimeSpan.FromSeconds(1));
        _finEffet?.Dispose();
        Natif.Ioctl(_fd, Natif.UiDevDestroy, null);
        Natif.Fermer(_fd);
    }
}

/// <summary>
/// Appels libc nécessaires à la manette virtuelle. Constantes de
/// <c>linux/uinput.h</c> (numéros ioctl).
/// </summary>
[System.Runtime.Versioning.SupportedOSPlatform("linux")]
internal static partial class Natif
{
    public const int ORdwr = 0x2;
    public const int ONonbloc = 0x800;

    public const nuint UiDevCreate = 0x5501;
    public const nuint UiDevDestroy = 0x5502;
    public const nuint UiDevSetup = 0x405c5503; // struct uinput_setup
    public const nuint UiAbsSetup = 0x401c5504; // struct uinput_abs_setup
    public const nuint UiSetEvbit = 0x40045564;
    public const nuint UiSetKeybit = 0x40045565;
    public const nuint UiSetAbsbit = 0x40045567;
    public const nuint UiSetFfbit = 0x4004556b;

    public const nuint UiBeginFfUpload = 0xc06855c8; // struct uinput_ff_upload
    public const nuint UiEndFfUpload = 0x406855c9;
    public const nuint UiBeginFfErase = 0xc00c55ca; // struct uinput_ff_erase
    public const nuint UiEndFfErase = 0x400c55cb;

    [LibraryImport("libc", EntryPoint = "close")]
    public static partial int Fermer(int fd);

    [LibraryImport("libc", EntryPoint = "poll")]
    public static unsafe partial int Poll(PollFd* fds, nuint nombre, int delai);

    /// <summary><c>ioctl</c> à argument pointeur (ou <c>null</c>).</summary>
    [LibraryImport("libc", EntryPoint = "ioctl", SetLastError = true)]
    public static unsafe partial int Ioctl(int fd, nuint requete, void* argument);

    /// <summary><c>ioctl</c> à argument entier (<c>UI_SET_*BIT</c>).</summary>
    [LibraryImport("libc", EntryPoint = "ioctl", SetLastError = true)]
    public static partial int IoctlEntier(int fd, nuint requete, nint valeur);

    /// <summary>Envoi d'événements d'entrée (bouton, axe, SYN).</summary>
    [LibraryImport("libc", EntryPoint = "write", SetLastError = true)]
    public static unsafe partial nint Ecrire(int fd, byte* donnees, nuint taille);

    /// <summary>Réception des retours de force (EV_FF) depuis le nœud virtuel.</summary>
    [LibraryImport("libc", EntryPoint = "read", SetLastError = true)]
    public static unsafe partial nint Lire(int fd, byte* donnees, nuint taille);

    public struct PollFd
    {
        public int Fd;
        public short Evenements;
        public short Rendus;
    }
}
