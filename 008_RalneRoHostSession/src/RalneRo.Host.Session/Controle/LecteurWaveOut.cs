/*
 * Plays host audio through the Windows waveOut API, pulling it from a jitter buffer. Demarrer
 * starts one background thread, and a second call is ignored while that thread exists. The thread
 * opens the device, queues five native buffers, then waits on an event and refills and resubmits
 * each buffer whose done flag is set. Arreter raises the stop flag under the lock and waits up to
 * two seconds for the thread. The thread's finally block then resets the device and frees all
 * native memory.
 */
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using Microsoft.Extensions.Logging;
using RalneRo.Controller.Client;
using RalneRo.Controller.Core.Session;

namespace RalneRo.Host.Session.Controle;

/// <summary>
/// Le son de l'hôte, sur la carte par défaut — Windows le mixe avec ce que la machine joue
/// déjà. Formatage standard (PCM non compressé, 48 kHz, 16 bits, stéréo),
/// donc indépendant du matériel.
/// </summary>
[SupportedOSPlatform("windows")]
public sealed class LecteurWaveOut : ILecteurAudio, IDisposable
{
    /// <summary>Le nombre de tampons tenus en file par waveOut.</summary>
    public const int Tampons = 5;

    /// <summary>
    /// WAVE_MAPPER lets Windows pick the default output device.
    /// </summary>
    private const int WaveMapper = -1;      // WAVE_MAPPER
    /// <summary>
    /// With CALLBACK_EVENT, waveOut signals the handle passed as the callback whenever a buffer
    /// finishes.
    /// </summary>
    private const int CallbackEvent = 0x00050000;   // CALLBACK_EVENT
    private const int WhdrDone = 1;         // WHDR_DONE

    // Une trame : 960 échantillons stéréo en 16 bits.
    private const int OctetsParTrame = 3840;

    private readonly ILogger _logger;
    private readonly int _peripherique;
    private Thread? _fil;
    /// <summary>
    /// Volatile so the playback loop sees Arreter's write without taking the lock.
    /// </summary>
    private volatile bool _arret;
    private readonly object _verrou = new();

    /// <summary>
    /// Pack = 2 matches the native WAVEFORMATEX layout, which has no padding after its ushort
    /// fields.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 2)]
    private struct WaveFormatEx
    {
        public ushort FormatTag;          // 1 = PCM
        public ushort Canaux;             // 2
        public uint Frequence;            // 48000
        /// <summary>
        /// 48000 blocks per second × 4 bytes per block (2 channels × 2 bytes) = 192000.
        /// </summary>
        public uint OctetsParSeconde;     // 192 000
        public ushort AlignementBloc;     // 4
        public ushort BitsParEchantillon; // 16
        public ushort TailleExtra;        // 0
    }

    /// <summary>
    /// Mirrors the native WAVEHDR. Donnees must stay first, because the loop and the cleanup read
    /// the data pointer at offset 0.
    /// </summary>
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
    private static extern int waveOutOpen(out nint sortie, int peripherique, ref WaveFormatEx format,
        nint rappel, nint instance, int drapeaux);

    [DllImport("winmm.dll")]
    private static extern int waveOutPrepareHeader(nint sortie, nint entete, int taille);

    [DllImport("winmm.dll")]
    private static extern int waveOutUnprepareHeader(nint sortie, nint entete, int taille);

    [DllImport("winmm.dll")]
    private static extern int waveOutWrite(nint sortie, nint entete, int taille);

    [DllImport("winmm.dll")]
    private static extern int waveOutReset(nint sortie);

    [DllImport("winmm.dll")]
    private static extern int waveOutClose(nint sortie);

    public LecteurWaveOut(ILogger logger) : this(logger, peripherique: WaveMapper) { }

    /// <param name="peripherique"><c>WAVE_MAPPER</c> (-1) par défaut ; le numéro de périphérique
    /// waveOut de Windows sinon.</param>
    public LecteurWaveOut(ILogger logger, int peripherique)
    {
        _logger = logger;
        _peripherique = peripherique;
    }

    /// <inheritdoc />
    public void Demarrer(TamponAntiGigue source)
    {
        ArgumentNullException.ThrowIfNull(source);
        lock (_verrou)
        {
            if (_fil is not null) return;
            // Reset so a restart after Arreter does not exit at once.
            _arret = false;
            _fil = new Thread(() => Boucle(source))
            {
                IsBackground = true,
                Name = "RalneRo restitution audio",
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
            // Clearing _fil lets a later Demarrer start a new thread. The join happens outside the
            // lock.
            _arret = true;
        }
        fil?.Join(TimeSpan.FromSeconds(2));
    }

    /// <inheritdoc />
    public void Dispose() => Arreter();

    private void Boucle(TamponAntiGigue source)
    {
        using var evenement = new AutoResetEvent(false);
        var format = new WaveFormatEx
        {
            FormatTag = 1,
            Canaux = 2,
            Frequence = 48000,
            OctetsParSeconde = 192000,
            AlignementBloc = 4,
            BitsParEchantillon = 16,
        };
        var code = waveOutOpen(out var sortie, _peripherique, ref format,
            evenement.SafeWaitHandle.DangerousGetHandle(), nint.Zero, CallbackEvent);
        // On failure the thread just ends, and _fil stays set, so Demarrer does nothing until
        // Arreter is called.
        if (code != 0)
        {
            _logger.LogWarning("Carte son indisponible (waveOutOpen {Code}) : pas de son.", code);
            return;
        }

        var tailleEntete = Marshal.SizeOf<WaveHdr>();
        // The driver updates the flags in native memory, so they are read there rather than from a
        // managed copy.
        var offsetDrapeaux = (int)Marshal.OffsetOf<WaveHdr>("Drapeaux");

        var entetes = new nint[Tampons];
        // 3840 / 2 = 1920 values, 960 per channel, which is 20 ms at 48 kHz.
        var tampon = new float[OctetsParTrame / sizeof(short)];
        var pcm = new short[OctetsParTrame / sizeof(short)];

        try
        {
            // All buffers are primed before the loop, so the device starts with five frames
            // queued.
            for (var i = 0; i < Tampons; i++)
            {
                var donnees = Marshal.AllocHGlobal(OctetsParTrame);
                entetes[i] = Marshal.AllocHGlobal(tailleEntete);
                Marshal.StructureToPtr(new WaveHdr { Donnees = donnees, Longueur = OctetsParTrame }, entetes[i], false);
                waveOutPrepareHeader(sortie, entetes[i], tailleEntete);
                Remplir(source, tampon, pcm, donnees);
                waveOutWrite(sortie, entetes[i], tailleEntete);
            }

            while (!_arret)
            {
                // The 50 ms timeout lets the stop flag be checked even when no buffer completes.
                evenement.WaitOne(50);
                foreach (var entete in entetes)
                {
                    if ((Marshal.ReadInt32(entete, offsetDrapeaux) & WhdrDone) == 0) continue;

                    // Le tampon a joué : on le remplit et on le rend aussitôt.
                    var donnees = Marshal.ReadIntPtr(entete);
                    Remplir(source, tampon, pcm, donnees);
                    waveOutWrite(sortie, entete, tailleEntete);
                }
            }
        }
        finally
        {
            // Reset stops playback and hands back every queued buffer, so the headers can be
            // unprepared and freed.
            waveOutReset(sortie);
            foreach (var entete in entetes)
            {
                // An entry stays zero if the allocation loop stopped early.
                if (entete == nint.Zero) continue;
                waveOutUnprepareHeader(sortie, entete, tailleEntete);
                // The data pointer is read from the header before the header itself is freed.
                Marshal.FreeHGlobal(Marshal.ReadIntPtr(entete));
                Marshal.FreeHGlobal(entete);
            }
            waveOutClose(sortie);
        }
    }

    /// <summary>
    /// Maps floats to 16-bit PCM: 0.25 × 32767 = 8191.75 → 8192; 1.5 is first clamped to 1 → 32767;
    /// -1 → -32767.
    /// </summary>
    private static void Remplir(TamponAntiGigue source, float[] trame, short[] pcm, nint destination)
    {
        source.Tirer(trame);
        for (var i = 0; i < trame.Length; i++)
            pcm[i] = (short)MathF.Round(Math.Clamp(trame[i], -1f, 1f) * short.MaxValue);
        // Copies 1920 shorts, which is 3840 bytes, filling the whole native buffer.
        Marshal.Copy(pcm, 0, destination, pcm.Length);
    }
}
