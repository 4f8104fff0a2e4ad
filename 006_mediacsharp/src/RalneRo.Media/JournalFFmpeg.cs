using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using FFmpeg.AutoGen;

namespace RalneRo.Media;

/// <summary>
/// Journal des diagnostics FFmpeg (niveau ≤ warning). Par défaut ils partent sur stderr,
/// personne ne les lit. Capture bornée au thread, armée par <see cref="Capturer"/> ;
/// hors capture l'affichage par défaut de FFmpeg est rendu, inchangé.
/// </summary>
public static partial class JournalFFmpeg
{
    /// <summary>
    /// Per-thread state, so a capture only sees messages FFmpeg logs on the capturing thread.
    /// Messages logged on other threads go to the default output.
    /// </summary>
    [ThreadStatic]
    private static List<string>? _messages;
    [ThreadStatic]
    private static int _profondeur;
    /// <summary>
    /// The static reference keeps the delegate from being collected while FFmpeg holds its native
    /// pointer.
    /// </summary>
    private static av_log_set_callback_callback? _rappel; // gardé vivant à vie
    private static int _installe;

    private const int MaxMessages = 12;

    internal static unsafe void Installer()
    {
        // Installation runs at most once, even with concurrent callers. It is never retried after
        // a failure.
        if (Interlocked.Exchange(ref _installe, 1) == 1) return;
        try
        {
            _rappel = Rappel;
            ffmpeg.av_log_set_callback(_rappel);
        }
        catch
        {
            _rappel = null; // journal indisponible : l'affichage FFmpeg par défaut reprend
        }
    }

    /// <summary>Capture bornée du thread : messages émis entre deux appels, prise explicite.</summary>
    public static Capture Capturer()
    {
        _messages ??= new List<string>();
        // Nested captures share one list. Only the outermost Dispose clears it.
        _profondeur++;
        return new Capture();
    }

    private static unsafe void Rappel(void* avcl, int niveau, string? format, byte* vl)
    {
        var messages = _messages;
        if (_profondeur == 0 || messages is null)
        {
            ffmpeg.av_log_default_callback(avcl, niveau, format, vl);
            return;
        }
        // During a capture, messages more verbose than warning are dropped. They are not forwarded
        // to the default output.
        if (niveau > ffmpeg.AV_LOG_WARNING) return;
        byte* tampon = stackalloc byte[1024];
        // This prefix flag makes the line start with the "[name @ address]" context.
        int ecrit = 1;
        ffmpeg.av_log_format_line(avcl, niveau, format, vl, tampon, 1024, &ecrit);
        // Dropping the address makes identical messages from different contexts equal, so repeats
        // are collapsed.
        var texte = AdresseContexte().Replace(Marshal.PtrToStringUTF8((IntPtr)tampon) ?? string.Empty, "]").Trim();
        if (string.IsNullOrEmpty(texte)) return;
        // At most 12 messages are kept, plus one "…" marker. Consecutive duplicates are kept once.
        if (messages.Count < MaxMessages)
        {
            if (messages.Count == 0 || messages[^1] != texte) messages.Add(texte);
        }
        else if (messages.Count == MaxMessages)
        {
            messages.Add("…");
        }
    }

    /// <summary>Capture d'un thread. <see cref="Prendre"/> vide les messages recueillis.</summary>
    public readonly struct Capture : IDisposable
    {
        public string Prendre()
        {
            var messages = _messages;
            if (messages is null || messages.Count == 0) return string.Empty;
            var sb = new StringBuilder();
            foreach (var message in messages)
            {
                if (sb.Length > 0) sb.Append(" | ");
                sb.Append(message);
            }
            messages.Clear();
            return sb.ToString();
        }

        public void Dispose()
        {
            // Guards against extra Dispose calls or a default Capture making the depth negative.
            if (_profondeur <= 0) return;
            if (--_profondeur == 0) _messages?.Clear();
        }
    }

    // Adresse de contexte, ex. « [av @ 0000000000] »
    [GeneratedRegex(@" @ (0x)?[0-9a-fA-F]+\]")]
    private static partial Regex AdresseContexte();
}
