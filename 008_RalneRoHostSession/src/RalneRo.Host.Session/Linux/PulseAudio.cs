using System;
using System.Runtime.InteropServices;
using System.Threading;

namespace RalneRo.Host.Session.Linux;

/// <summary>
/// Liaison minimale avec l'API simple de PulseAudio (pulse/simple.h). On ouvre
/// un flux bloquant vers un périphérique du serveur, en lecture (sortie) ou en
/// enregistrement. On lit ou on écrit ensuite bloc par bloc. Cela suffit au
/// partage du son sans gérer le mainloop PulseAudio.
///
/// Les bibliothèques sont résolues par leur SONAME exact (.0). Le lien non
/// versionné n'est pas fourni partout. Si la bibliothèque est absente, Ouvrir
/// lance InvalidOperationException (le service démarre sans son s'il le faut).
/// </summary>
[System.Runtime.Versioning.SupportedOSPlatform("linux")]
internal static partial class PulseAudio
{
    private const string LibSimple = "libpulse-simple.so.0";
    private const string Lib = "libpulse.so.0";

    // Valeurs numériques stables de l'API (pulse/sample.h, pulse/stream.h,
    // pulse/def.h) — déclarées ici pour ne pas dépendre d'un en-tête installé.
    public const int FormatFloat32 = 5;        // PA_SAMPLE_FLOAT32LE
    /// <summary>
    /// PulseAudio resolves this name to the monitor source of the default sink, so recording
    /// captures what the default output is playing.
    /// </summary>
    public const string MoniteurParDefaut = "@DEFAULT_MONITOR@";

    public enum Sens
    {
        Lecture = 1,     // PA_STREAM_PLAYBACK
        Enregistrement = 2 // PA_STREAM_RECORD
    }

    // Layout des structures pour le marshalling direct (ordre des champs de
    // l'en-tête PulseAudio) : pa_sample_spec {enum:int; uint32; uint8},
    // pa_buffer_attr {5 x uint32}.
    [StructLayout(LayoutKind.Sequential)]
    public struct SpecEchantillons
    {
        public int Format;
        public uint Frequence;
        public byte Canaux;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct AttributsTampon
    {
        public uint LongueurMax;
        public uint LongueurCible;
        public uint PreTampon;
        public uint DemandeMin;
        public uint TailleFragment;
    }

    [LibraryImport(LibSimple, EntryPoint = "pa_simple_new")]
    private static partial nint NouveauNatif([MarshalAs(UnmanagedType.LPUTF8Str)] string? serveur,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string nom,
        Sens sens,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string? peripherique,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string nomFlux,
        ref SpecEchantillons spec,
        nint carte,
        ref AttributsTampon attributs,
        out int erreur);

    [LibraryImport(LibSimple, EntryPoint = "pa_simple_read")]
    private static unsafe partial int LireNatif(nint s, void* donnees, nuint octets, out int erreur);

    [LibraryImport(LibSimple, EntryPoint = "pa_simple_write")]
    private static unsafe partial int EcrireNatif(nint s, void* donnees, nuint octets, out int erreur);

    [LibraryImport(LibSimple, EntryPoint = "pa_simple_free")]
    private static partial void Liberer(nint s);

    /// <summary>
    /// pa_strerror is exported by libpulse, not libpulse-simple, hence the separate library.
    /// </summary>
    [DllImport(Lib, EntryPoint = "pa_strerror")] // libpulse (principale)
    private static extern nint ErreurNatif(int erreur);

    /// <summary>
    /// Message PulseAudio pour un code. Si la bibliothèque est absente, on
    /// renvoie un libellé générique.
    /// </summary>
    public static string Erreur(int code)
    {
        // The returned string belongs to PulseAudio. It is only read here, never freed.
        try { return Marshal.PtrToStringUTF8(ErreurNatif(code)) ?? $"erreur {code}"; }
        catch (Exception e) when (e is DllNotFoundException or EntryPointNotFoundException)
        { return $"erreur {code}"; }
    }

    /// <summary>
    /// Ouvre un flux bloquant vers le périphérique du serveur (lecture ou
    /// enregistrement). Lance InvalidOperationException si le serveur n'est pas
    /// joignable ou si la bibliothèque est absente. L'appelant décide alors
    /// s'il réessaie plus tard ou s'il abandonne.
    /// </summary>
    public static Flux Ouvrir(Sens sens, string peripherique, string nomFlux, int canaux, int latenceMs)
    {
        // Fragments/tampons en octets : 4 octets (float 32 bits) × canaux ×
        // 48 échantillons par ms (48 kHz) × latence. Le fragment d'enregistrement
        // est fixé. Sinon, le serveur choisit librement le sien.
        var spec = new SpecEchantillons { Format = FormatFloat32, Frequence = 48000, Canaux = (byte)canaux };
        // Example for 2 channels and 20 ms: 48 × 2 × 4 × 20 = 7680 bytes, i.e. 960 stereo frames.
        var octetsParTrame = (uint)(48 * canaux * 4 * latenceMs);
        // In PulseAudio, (uint32)-1 means the server picks the value. Only tlength for playback
        // and fragsize for recording are set to one period.
        var attributs = new AttributsTampon
        {
            LongueurMax = uint.MaxValue,
            LongueurCible = sens == Sens.Lecture ? octetsParTrame : uint.MaxValue,
            PreTampon = uint.MaxValue,
            DemandeMin = uint.MaxValue,
            TailleFragment = sens == Sens.Enregistrement ? octetsParTrame : uint.MaxValue
        };
        nint s;
        int erreur;
        // The retry loop in FilPulse catches only InvalidOperationException, so a missing library
        // is turned into one.
        try { s = NouveauNatif(null, "RalneRo", sens, peripherique, nomFlux, ref spec, nint.Zero, ref attributs, out erreur); }
        catch (DllNotFoundException) { throw new InvalidOperationException($"{LibSimple} absente (paquet libpulse0)"); }
        // pa_simple_new returns null on failure and leaves the reason code in erreur.
        if (s == nint.Zero)
        {
            throw new InvalidOperationException($"PulseAudio : {Erreur(erreur)}");
        }
        return new Flux(s);
    }

    public sealed class Flux : IDisposable
    {
        private nint _s;

        internal Flux(nint s)
        {
            _s = s;
        }

        public unsafe void Lire(Span<float> tampon)
        {
            fixed (float* f = &tampon.GetPinnableReference())
            {
                // The byte count is length × 4, and the call blocks until the whole span is
                // filled. A negative result becomes IOException, which FilPulse treats as a
                // dropped stream and reopens.
                if (LireNatif(_s, f, (uint)(tampon.Length * 4), out var erreur) < 0)
                {
                    throw new System.IO.IOException($"PulseAudio (lecture) : {Erreur(erreur)}");
                }
            }
        }

        public unsafe void Ecrire(ReadOnlySpan<float> tampon)
        {
            fixed (float* f = &tampon.GetPinnableReference())
            {
                // The whole span is written, blocking while the server's buffer is full.
                if (EcrireNatif(_s, f, (uint)(tampon.Length * 4), out var erreur) < 0)
                {
                    throw new System.IO.IOException($"PulseAudio (écriture) : {Erreur(erreur)}");
                }
            }
        }

        public void Dispose()
        {
            // The exchange lets only one caller get the handle, so Dispose frees it at most once
            // even when called twice or concurrently.
            var s = Interlocked.Exchange(ref _s, 0);
            if (s != 0)
            {
                Liberer(s);
            }
        }
    }
}
