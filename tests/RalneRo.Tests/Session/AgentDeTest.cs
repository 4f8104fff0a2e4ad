using System.Net;
using System.Net.Sockets;
using System.Threading.Channels;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using RalneRo.Host.Session;
using RalneRo.Host.Session.Audio;
using RalneRo.Host.Session.Capture;
using RalneRo.Host.Session.Diagnostic;
using RalneRo.Host.Session.Identity;
using RalneRo.Host.Session.Local;
using RalneRo.Host.Session.Manette;
using RalneRo.Host.Session.Streaming;

namespace RalneRo.Tests.Session;

/// <summary>Journal qui garde ses lignes : le simulateur d'entrées y écrit ce qu'il injecterait.</summary>
internal sealed class JournalDeTest : ILogger
{
    private readonly Channel<string> _lignes = Channel.CreateUnbounded<string>();

    public IDisposable? BeginScope<TState>(TState state) where TState : notnull => null;
    public bool IsEnabled(LogLevel logLevel) => true;
    public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception? exception,
        Func<TState, Exception?, string> formatter) => _lignes.Writer.TryWrite(formatter(state, exception));

    /// <summary>Première ligne à venir qui commence par <paramref name="debut"/>.</summary>
    public async Task<string> AttendreAsync(string debut)
    {
        using var delai = new CancellationTokenSource(AgentDeTest.Delai);
        await foreach (var ligne in _lignes.Reader.ReadAllAsync(delai.Token))
            if (ligne.StartsWith(debut, StringComparison.Ordinal))
                return ligne;
        throw new InvalidOperationException("Journal fermé.");
    }
}

/// <summary>
/// Un agent comme celui de <c>--simulate</c>, assemblé par <see cref="HostRuntime"/> : identité neuve
/// dans un dossier temporaire, mot de passe fixe, écran synthétique 640×360, entrées journalisées.
/// Sans FFmpeg ni codec imposé, les images partent en JPEG.
/// </summary>
internal sealed class AgentDeTest : IDisposable
{
    public const string MotDePasse = "cheval-correct";
    public static readonly TimeSpan Delai = TimeSpan.FromSeconds(30);

    public AgentDeTest(string serveur, IReadOnlyList<string>? codecs = null, ServeurLocal? local = null, ICaptureAudio? son = null)
    {
        var magasin = new HostStateStore(Directory.CreateTempSubdirectory("ralnero-agent-").FullName);
        using (var identite = new HostIdentity(magasin))
        {
            identite.Modifier(e => e with
            {
                ServeurUrl = serveur, MachineName = "AgentDeTest", PartageSon = son is not null, Micro = false, ModeSalon = false,
            });
            identite.DefinirMotDePasseFixe(MotDePasse);
        }
        Runtime = new HostRuntime(magasin, new StreamingOptions
        {
            Capturer = new SyntheticScreenCapturer(640, 360),
            Entree = new EntreeSimulateurJournalisee(Entrees),
            Logger = NullLogger.Instance,
            CodecsVideo = codecs ?? [],
            FabriquePressePapiers = () => null,
            FabriqueManettes = () => new BusManettesAbsent("essai"),
            FabriqueCaptureAudio = son is null ? null : () => son,
        });
        Runtime.Moteur.RendezVousLocal = local;
        Runtime.Demarrer();
    }

    public HostRuntime Runtime { get; }
    public JournalDeTest Entrees { get; } = new();
    public string MachineId => Runtime.Identite.MachineId;

    public void Dispose() => Runtime.Dispose();

    public static int PortLibre(SocketType type = SocketType.Stream)
    {
        using var prise = new Socket(AddressFamily.InterNetwork, type, type == SocketType.Stream ? ProtocolType.Tcp : ProtocolType.Udp);
        prise.Bind(new IPEndPoint(IPAddress.Loopback, 0));
        return ((IPEndPoint)prise.LocalEndPoint!).Port;
    }

    /// <summary>Attend qu'une condition devienne vraie (sondée toutes les 50 ms).</summary>
    public static async Task AttendreQueAsync(Func<bool> condition)
    {
        using var delai = new CancellationTokenSource(Delai);
        while (!condition())
            await Task.Delay(50, delai.Token);
    }
}

/// <summary>Capture du son qui ne livre que du silence : l'agent la démarre quand un contrôleur demande le son.</summary>
internal sealed class CaptureSilence : ICaptureAudio
{
    public void Demarrer(Action<ReadOnlySpan<float>> surEchantillons) => surEchantillons(new float[1920]);
    public void Arreter() { }
    public void Dispose() { }
}
