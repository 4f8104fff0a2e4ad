using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using Microsoft.Extensions.Logging;

namespace RalneRo.Host.Session.Audio;

/// <summary>
/// Capture du son joué par Windows (WASAPI en boucle sur la sortie par défaut),
/// convertie par le moteur audio en 48 kHz stéréo flottant
/// (<c>AUTOCONVERTPCM</c>) : les blocs partent tels quels vers la pompe Opus.
/// Un fil dédié relève les paquets toutes les 10 ms.
/// </summary>
[SupportedOSPlatform("windows")]
public sealed class CaptureBoucleWasapi : ICaptureAudio
{
    private const int Frequence = 48000, Canaux = 2;
    private const uint Partage = 0;                      // AUDCLNT_SHAREMODE_SHARED
    private const uint EnBoucle = 0x00020000;            // AUDCLNT_STREAMFLAGS_LOOPBACK
    private const uint ConversionAuto = 0x80000000;      // AUDCLNT_STREAMFLAGS_AUTOCONVERTPCM
    private const uint QualiteConversion = 0x08000000;   // AUDCLNT_STREAMFLAGS_SRC_DEFAULT_QUALITY
    private const uint Silence = 0x2;                    // AUDCLNT_BUFFERFLAGS_SILENT
    private const long DureeTampon = 200_0000;           // 200 ms en unités de 100 ns

    private readonly ILogger _logger;
    private Thread? _fil;
    private volatile bool _arret;

    public CaptureBoucleWasapi(ILogger logger) => _logger = logger;

    public void Demarrer(Action<ReadOnlySpan<float>> surEchantillons)
    {
        ArgumentNullException.ThrowIfNull(surEchantillons);
        if (_fil is not null) return;
        // Ouverture sur le fil appelant : une erreur remonte à l'appelant.
        var (client, capture) = Ouvrir();
        _arret = false;
        _fil = new Thread(() => Boucle(client, capture, surEchantillons)) { IsBackground = true, Name = "RalneRo capture son WASAPI" };
        _fil.Start();
    }

    public void Arreter()
    {
        _arret = true;
        _fil?.Join(TimeSpan.FromSeconds(1));
        _fil = null;
    }

    public void Dispose() => Arreter();

    private static (IAudioClient Client, IAudioCaptureClient Capture) Ouvrir()
    {
        var enumerateur = (IMMDeviceEnumerator)new MMDeviceEnumerator();
        Marshal.ThrowExceptionForHR(enumerateur.GetDefaultAudioEndpoint(0 /* eRender */, 1 /* eMultimedia */, out var peripherique));
        var iid = typeof(IAudioClient).GUID;
        Marshal.ThrowExceptionForHR(peripherique.Activate(ref iid, 1 /* CLSCTX_INPROC_SERVER */, 0, out var objet));
        var client = (IAudioClient)objet;
        var format = new WaveFormatEx
        {
            wFormatTag = 3, // WAVE_FORMAT_IEEE_FLOAT
            nChannels = Canaux,
            nSamplesPerSec = Frequence,
            wBitsPerSample = 32,
            nBlockAlign = Canaux * 4,
            nAvgBytesPerSec = Frequence * Canaux * 4,
        };
        Marshal.ThrowExceptionForHR(client.Initialize(Partage, EnBoucle | ConversionAuto | QualiteConversion, DureeTampon, 0, ref format, 0));
        var iidCapture = typeof(IAudioCaptureClient).GUID;
        Marshal.ThrowExceptionForHR(client.GetService(ref iidCapture, out var service));
        var capture = (IAudioCaptureClient)service;
        Marshal.ThrowExceptionForHR(client.Start());
        return (client, capture);
    }

    private unsafe void Boucle(IAudioClient client, IAudioCaptureClient capture, Action<ReadOnlySpan<float>> surEchantillons)
    {
        var silence = new float[Frequence / 100 * Canaux];
        try
        {
            while (!_arret)
            {
                Thread.Sleep(10);
                while (capture.GetNextPacketSize(out uint trames) == 0 && trames > 0)
                {
                    if (capture.GetBuffer(out nint donnees, out uint lues, out uint drapeaux, out _, out _) != 0) break;
                    int valeurs = (int)lues * Canaux;
                    if ((drapeaux & Silence) != 0)
                    {
                        if (silence.Length < valeurs) silence = new float[valeurs];
                        surEchantillons(silence.AsSpan(0, valeurs));
                    }
                    else surEchantillons(new ReadOnlySpan<float>((void*)donnees, valeurs));
                    capture.ReleaseBuffer(lues);
                }
            }
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Capture du son WASAPI interrompue.");
        }
        finally
        {
            client.Stop();
            Marshal.ReleaseComObject(capture);
            Marshal.ReleaseComObject(client);
        }
    }

    [StructLayout(LayoutKind.Sequential, Pack = 2)]
    private struct WaveFormatEx
    {
        public ushort wFormatTag, nChannels;
        public uint nSamplesPerSec, nAvgBytesPerSec;
        public ushort nBlockAlign, wBitsPerSample, cbSize;
    }

    [ComImport, Guid("BCDE0395-E52F-467C-8E3D-C4579291692E")]
    private class MMDeviceEnumerator { }

    [ComImport, Guid("A95664D2-9614-4F35-A746-DE8DB63617E6"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IMMDeviceEnumerator
    {
        [PreserveSig] int EnumAudioEndpoints(int flux, int etat, out nint collection);
        [PreserveSig] int GetDefaultAudioEndpoint(int flux, int role, out IMMDevice peripherique);
    }

    [ComImport, Guid("D666063F-1587-4E43-81F1-B948E807363F"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IMMDevice
    {
        [PreserveSig] int Activate(ref Guid iid, int contexte, nint parametres, [MarshalAs(UnmanagedType.IUnknown)] out object objet);
    }

    [ComImport, Guid("1CB9AD4C-DBFA-4C32-B178-C2F568A703B2"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IAudioClient
    {
        [PreserveSig] int Initialize(uint mode, uint drapeaux, long duree, long periode, ref WaveFormatEx format, nint session);
        [PreserveSig] int GetBufferSize(out uint trames);
        [PreserveSig] int GetStreamLatency(out long latence);
        [PreserveSig] int GetCurrentPadding(out uint trames);
        [PreserveSig] int IsFormatSupported(uint mode, ref WaveFormatEx format, out nint proche);
        [PreserveSig] int GetMixFormat(out nint format);
        [PreserveSig] int GetDevicePeriod(out long defaut, out long minimum);
        [PreserveSig] int Start();
        [PreserveSig] int Stop();
        [PreserveSig] int Reset();
        [PreserveSig] int SetEventHandle(nint evenement);
        [PreserveSig] int GetService(ref Guid iid, [MarshalAs(UnmanagedType.IUnknown)] out object service);
    }

    [ComImport, Guid("C8ADBD64-E71E-48A0-A4DE-185C395CD317"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IAudioCaptureClient
    {
        [PreserveSig] int GetBuffer(out nint donnees, out uint trames, out uint drapeaux, out ulong position, out ulong horodatage);
        [PreserveSig] int ReleaseBuffer(uint trames);
        [PreserveSig] int GetNextPacketSize(out uint trames);
    }
}
