using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using Microsoft.Extensions.Logging;
using RalneRo.Controller.Client.Micro;

namespace RalneRo.Host.Session.Micro;

/// <summary>
/// Le micro du contrôleur sous Windows, lu par waveIn sur le périphérique d'enregistrement par
/// défaut : PCM 48 kHz, 16 bits, mono, livré par trames de 960 échantillons (20 ms), comme la
/// capture PulseAudio sous Linux.
/// </summary>
[SupportedOSPlatform("windows")]
public sealed class CaptureMicroWaveIn : ICaptureMicro
{
    /// <summary>Le nombre de tampons tenus en file par waveIn.</summary>
    public const int Tampons = 4;

    private const int WaveMapper = -1;              // WAVE_MAPPER
    private const int CallbackEvent = 0x00050000;   // CALLBACK_EVENT
    private const int WhdrDone = 1;                 // WHDR_DONE

    // Une trame : 960 échantillons mono en 16 bits.
    private const int EchantillonsParTrame = 960;
    private const int OctetsParTrame = EchantillonsParTrame * sizeof(short);

    private readonly ILogger _logger;
    private readonly object _verrou = new();
    private Thread? _fil;
    private volatile bool _arret;

    [StructLayout(LayoutKind.Sequential, Pack = 2)]
    private struct WaveFormatEx
    {
        public ushort FormatTag;          // 1 = PCM
        public ushort Canaux;             // 1
        public uint Frequence;            // 48000
        public uint OctetsParSeconde;     // 96 000
        public ushort AlignementBloc;     // 2
        public ushort BitsParEchantillon; // 16
        public ushort TailleExtra;        // 0
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct WaveHdr
    {
        public nint Donnees;
        public int Longueur;
        public int OctetsEnregistres;
        public nint Utilisateur;
        public int Drapeaux;
        public int Boucles;
        public nint Suivant;
        public nint Reserve;
    }

    [DllImport("winmm.dll")]
    private static extern int waveInOpen(out nint entree, int peripherique, ref WaveFormatEx format,
        nint rappel, nint instance, int drapeaux);

    [DllImport("winmm.dll")]
    private static extern int waveInPrepareHeader(nint entree, nint entete, int taille);

    [DllImport("winmm.dll")]
    private static extern int waveInUnprepareHeader(nint entree, nint entete, int taille);

    [DllImport("winmm.dll")]
    private static extern int waveInAddBuffer(nint entree, nint entete, int taille);

    [DllImport("winmm.dll")]
    private static extern int waveInStart(nint entree);

    [DllImport("winmm.dll")]
    private static extern int waveInReset(nint entree);

    [DllImport("winmm.dll")]
    private static extern int waveInClose(nint entree);

    public CaptureMicroWaveIn(ILogger logger)
    {
        _logger = logger;
    }

    /// <inheritdoc />
    public void Demarrer(Action<ReadOnlySpan<float>> surEchantillons, Action<string> surEchec)
    {
        ArgumentNullException.ThrowIfNull(surEchantillons);
        ArgumentNullException.ThrowIfNull(surEchec);
        lock (_verrou)
        {
            if (_fil is not null) return;
            _arret = false;
            _fil = new Thread(() => Boucle(surEchantillons, surEchec))
            {
                IsBackground = true,
                Name = "RalneRo capture micro",
                Priority = ThreadPriority.AboveNormal,
            };
            _fil.Start();
        }
    }

    /// <inheritdoc />
    public void Arreter()
    {
        Thread? fil;
        lock (_verrou)
        {
            fil = _fil;
            _fil = null;
            _arret = true;
        }
        fil?.Join(TimeSpan.FromSeconds(2));
    }

    /// <inheritdoc />
    public void Dispose() => Arreter();

    private void Boucle(Action<ReadOnlySpan<float>> surEchantillons, Action<string> surEchec)
    {
        using var evenement = new AutoResetEvent(false);
        var format = new WaveFormatEx
        {
            FormatTag = 1,
            Canaux = 1,
            Frequence = 48000,
            OctetsParSeconde = 96000,
            AlignementBloc = 2,
            BitsParEchantillon = 16,
        };
        var code = waveInOpen(out var entree, WaveMapper, ref format,
            evenement.SafeWaitHandle.DangerousGetHandle(), nint.Zero, CallbackEvent);
        if (code != 0)
        {
            _logger.LogWarning("Micro indisponible (waveInOpen {Code}).", code);
            surEchec($"aucun micro utilisable (waveInOpen {code})");
            return;
        }

        var tailleEntete = Marshal.SizeOf<WaveHdr>();
        var offsetDrapeaux = (int)Marshal.OffsetOf<WaveHdr>("Drapeaux");
        var offsetEnregistres = (int)Marshal.OffsetOf<WaveHdr>("OctetsEnregistres");
        var entetes = new nint[Tampons];
        var pcm = new short[EchantillonsParTrame];
        var trame = new float[EchantillonsParTrame];
        var prochain = 0;

        try
        {
            for (var i = 0; i < Tampons; i++)
            {
                var donnees = Marshal.AllocHGlobal(OctetsParTrame);
                entetes[i] = Marshal.AllocHGlobal(tailleEntete);
                Marshal.StructureToPtr(new WaveHdr { Donnees = donnees, Longueur = OctetsParTrame }, entetes[i], false);
                waveInPrepareHeader(entree, entetes[i], tailleEntete);
                waveInAddBuffer(entree, entetes[i], tailleEntete);
            }
            waveInStart(entree);

            while (!_arret)
            {
                evenement.WaitOne(50);
                while ((Marshal.ReadInt32(entetes[prochain], offsetDrapeaux) & WhdrDone) != 0)
                {
                    var entete = entetes[prochain];
                    prochain = (prochain + 1) % Tampons;

                    // Le tampon est plein : ses échantillons partent, puis il est rendu aussitôt.
                    var enregistres = Marshal.ReadInt32(entete, offsetEnregistres) / sizeof(short);
                    Marshal.Copy(Marshal.ReadIntPtr(entete), pcm, 0, enregistres);
                    for (var i = 0; i < enregistres; i++)
                        trame[i] = pcm[i] / 32768f;
                    if (enregistres > 0)
                        surEchantillons(trame.AsSpan(0, enregistres));
                    Marshal.WriteInt32(entete, offsetDrapeaux, Marshal.ReadInt32(entete, offsetDrapeaux) & ~WhdrDone);
                    if (!_arret)
                        waveInAddBuffer(entree, entete, tailleEntete);
                }
            }
        }
        finally
        {
            waveInReset(entree);
            foreach (var entete in entetes)
            {
                if (entete == nint.Zero) continue;
                waveInUnprepareHeader(entree, entete, tailleEntete);
                Marshal.FreeHGlobal(Marshal.ReadIntPtr(entete));
                Marshal.FreeHGlobal(entete);
            }
            waveInClose(entree);
        }
    }
}
