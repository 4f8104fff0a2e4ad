using System.Buffers.Binary;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using Avalonia.Controls;
using static Avalonia.Controls.Win32Properties;
using Avalonia.Platform;
using Avalonia.Threading;
namespace RalneRo.Host.Session.Controle;

/// <summary>
/// Déplacements relatifs de la souris lus directement depuis le
/// matériel via Raw Input (<c>WM_INPUT</c>), quand la position du
/// curseur ne suffit pas à les mesurer.
/// </summary>
[SupportedOSPlatform("windows")]
internal sealed class CaptureSourisRelative : IDisposable
{
    private const uint WmInput = 0x00FF;
    private const uint RidInput = 0x10000003;
    private const uint TypeSouris = 0;
    private const ushort PageGenerique = 0x01;
    private const ushort UsageSouris = 0x02;
    private const uint RetirerInscription = 0x00000001;
    private const ushort DeplacementAbsolu = 0x01;
    private const ushort BureauVirtuel = 0x02;
    private const int SmCxScreen = 0;
    private const int SmCyScreen = 1;
    private const int SmCxVirtualScreen = 78;
    private const int SmCyVirtualScreen = 79;

    private readonly TopLevel _fenetre;
    private readonly Action<int, int> _surDeplacement;
    private readonly CustomWndProcHookCallback _crochet;
    private readonly Stopwatch _horloge = Stopwatch.StartNew();
    private readonly byte[] _tampon = new byte[128];

    private DispatcherTimer? _vidage;
    private nint _hwnd;
    private int _dx;
    private int _dy;
    private long _dernierEnvoiMs;
    private int? _absoluX;
    private int? _absoluY;

    /// <summary>Intervalle d'agrégation des déplacements avant envoi.</summary>
    public const int IntervalleEnvoiMs = 4;

    [StructLayout(LayoutKind.Sequential)]
    private struct RawInputDevice
    {
        public ushort PageUsage;
        public ushort Usage;
        public uint Drapeaux;
        public nint Cible;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct RawInputHeader
    {
        public uint Type;
        public uint Taille;
        public nint Peripherique;
        public nint WParam;
    }

    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool RegisterRawInputDevices(RawInputDevice[] peripheriques, uint nombre, int taille);

    [DllImport("user32.dll")]
    private static extern uint GetRawInputData(nint donnees, uint commande, byte[] tampon, ref uint taille, uint tailleEntete);

    [DllImport("user32.dll")]
    private static extern int GetSystemMetrics(int index);

    public CaptureSourisRelative(TopLevel fenetre, Action<int, int> surDeplacement)
    {
        _fenetre = fenetre;
        _surDeplacement = surDeplacement;
        _crochet = Crochet;
    }

    /// <summary>True si la souris est inscrite en Raw Input.</summary>
    public bool Active { get; private set; }

    /// <summary>Dernière cause d'un <c>Activer</c> refusé.</summary>
    public string? DernierEchec { get; private set; }

    public bool Activer()
    {
        if (Active) return true;

        _hwnd = _fenetre.TryGetPlatformHandle()?.Handle ?? nint.Zero;
        if (_hwnd == nint.Zero)
        {
            DernierEchec = "fenêtre sans poignée Win32";
            return false;
        }

        var inscription = new RawInputDevice
        {
            PageUsage = PageGenerique,
            Usage = UsageSouris,
            Drapeaux = 0, // recevoir WM_INPUT seulement quand la fenêtre a le focus
            Cible = _hwnd,
        };
        if (!RegisterRawInputDevices([inscription], 1, Marshal.SizeOf<RawInputDevice>()))
        {
            DernierEchec = $"RegisterRawInputDevices en échec (erreur {Marshal.GetLastPInvokeError()})";
            return false;
        }

        AddWndProcHookCallback(_fenetre, _crochet);
        _dx = _dy = 0;
        _absoluX = _absoluY = null;
        _vidage ??= new DispatcherTimer(
            TimeSpan.FromMilliseconds(IntervalleEnvoiMs),
            DispatcherPriority.Input,
            (_, _) => Vider());
        _vidage.Start();
        Active = true;
        DernierEchec = null;
        return true;
    }

    public void Desactiver()
    {
        if (!Active) return;
        Active = false;
        _vidage?.Stop();
        Vider();
        RemoveWndProcHookCallback(_fenetre, _crochet);
        var desinscription = new RawInputDevice
        {
            PageUsage = PageGenerique,
            Usage = UsageSouris,
            Drapeaux = RetirerInscription,
            Cible = nint.Zero,
        };
        RegisterRawInputDevices([desinscription], 1, Marshal.SizeOf<RawInputDevice>());
    }

    public void Dispose() => Desactiver();

    /// <summary>
    /// Cumule les déplacements reçus par <c>WM_INPUT</c> ; l'envoi se fait
    /// dès que l'intervalle est écoulé, sinon au prochain tic de
    /// <see cref="_vidage"/>.
    /// </summary>
    private nint Crochet(nint hwnd, uint message, nint wParam, nint lParam, ref bool traite)
    {
        if (message != WmInput || !Active) return nint.Zero;
        if (Lire(lParam) is not var (deltaX, deltaY)) return nint.Zero;
        if (deltaX == 0 && deltaY == 0) return nint.Zero;
        _dx += deltaX;
        _dy += deltaY;
        if (_horloge.ElapsedMilliseconds - _dernierEnvoiMs >= IntervalleEnvoiMs) Vider();
        return nint.Zero;
    }

    private void Vider()
    {
        if (_dx == 0 && _dy == 0) return;
        var dx = _dx;
        var dy = _dy;
        _dx = _dy = 0;
        _dernierEnvoiMs = _horloge.ElapsedMilliseconds;
        _surDeplacement(dx, dy);
    }

    /// <summary>
    /// Souris relative seule, ou absolue normalisée convertie en delta
    /// depuis la position absolue précédente.
    /// </summary>
    private (int DX, int DY)? Lire(nint donnees)
    {
        var entete = Marshal.SizeOf<RawInputHeader>();
        var taille = (uint)_tampon.Length;
        var octets = GetRawInputData(donnees, RidInput, _tampon, ref taille, (uint)entete);
        if (octets == uint.MaxValue || octets < entete + 20) return null;
        var brut = _tampon.AsSpan(0, (int)octets);
        var type = BinaryPrimitives.ReadUInt32LittleEndian(brut);
        if (type != TypeSouris) return null;
        var souris = brut[entete..];
        // RAWMOUSE : indicateurs en tête, puis déplacements X / Y aux décalages 12 et 16.
        var indicateurs = BinaryPrimitives.ReadUInt16LittleEndian(souris);
        var posX = BinaryPrimitives.ReadInt32LittleEndian(souris[12..]);
        var posY = BinaryPrimitives.ReadInt32LittleEndian(souris[16..]);
        if ((indicateurs & DeplacementAbsolu) == 0)
            return (posX, posY);

        var tablette = (indicateurs & BureauVirtuel) != 0;
        var largeur = GetSystemMetrics(tablette ? SmCxVirtualScreen : SmCxScreen);
        var hauteur = GetSystemMetrics(tablette ? SmCyVirtualScreen : SmCyScreen);
        var virtualX = (int)((long)posX * largeur / 65535);
        var virtualY = (int)((long)posY * hauteur / 65535);
        var delta = _absoluX is {} dernierX && _absoluY is {} dernierY
            ? (virtualX - dernierX, virtualY - dernierY)
            : ((int, int)?)null;
        _absoluX = virtualX;
        _absoluY = virtualY;
        return delta;
    }
}
