using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using Microsoft.Extensions.Logging.Abstractions;
using RalneRo.Host.Session.Capture;
using RalneRo.Host.Session.Diagnostic;
using RalneRo.Host.Session.Identity;
using RalneRo.Host.Session.Streaming;

namespace RalneRo.Tests.Session;

/// <summary>
/// Le remplaçant du relais (<c>stubs/RelaisLocal</c>), lancé une fois pour les essais du
/// contrôleur sur un port libre de la boucle locale, comme le README le lance.
/// </summary>
internal static class ControleRelais
{
    private static readonly Lazy<string> Adresse = new(Lancer);

    /// <summary>Adresse du relais, démarré au premier appel.</summary>
    public static string Url => Adresse.Value;

    private static string Lancer()
    {
        var ecoute = new TcpListener(IPAddress.Loopback, 0);
        ecoute.Start();
        int port = ((IPEndPoint)ecoute.LocalEndpoint).Port;
        ecoute.Stop();
        string url = $"http://127.0.0.1:{port}";

        var demarrage = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, RedirectStandardError = true };
        foreach (string argument in new[] { "run", "--project", Path.Combine(Racine(), "stubs", "RelaisLocal"), "--", "--urls", url })
            demarrage.ArgumentList.Add(argument);
        var processus = Process.Start(demarrage)!;
        processus.OutputDataReceived += (_, _) => { };
        processus.ErrorDataReceived += (_, _) => { };
        processus.BeginOutputReadLine();
        processus.BeginErrorReadLine();
        AppDomain.CurrentDomain.ProcessExit += (_, _) =>
        {
            try { processus.Kill(entireProcessTree: true); } catch (InvalidOperationException) { }
        };

        using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(2) };
        for (var debut = Stopwatch.StartNew(); debut.Elapsed < TimeSpan.FromMinutes(3); Thread.Sleep(200))
        {
            if (processus.HasExited)
                throw new InvalidOperationException("Le remplaçant du relais s'est arrêté au démarrage.");
            try
            {
                if (http.GetAsync(url + "/ready").GetAwaiter().GetResult().IsSuccessStatusCode)
                    return url;
            }
            catch (Exception e) when (e is HttpRequestException or TaskCanceledException) { }
        }
        throw new TimeoutException("Le remplaçant du relais ne répond pas.");
    }

    private static string Racine()
    {
        for (var dossier = new DirectoryInfo(AppContext.BaseDirectory); dossier is not null; dossier = dossier.Parent)
            if (File.Exists(Path.Combine(dossier.FullName, "RalneRo.slnx")))
                return dossier.FullName;
        throw new DirectoryNotFoundException("Racine du dépôt introuvable.");
    }
}

/// <summary>
/// Un hôte comme celui de <c>--simulate</c> : un <see cref="StreamingEngine"/> à écran synthétique,
/// attaché au remplaçant du relais, avec un mot de passe fixe.
/// </summary>
internal sealed class HoteSimule : IDisposable
{
    private readonly HostIdentity _identite;
    private readonly StreamingEngine _moteur;

    public HoteSimule(string motDePasse)
    {
        _identite = new HostIdentity(new HostStateStore(Directory.CreateTempSubdirectory("ralnero-hote-").FullName));
        _identite.AppliquerEtEnregistrer(_identite.Etat with { ServeurUrl = ControleRelais.Url, MachineName = "MachineSimulee" });
        _identite.DefinirMotDePasseFixe(motDePasse);
        _moteur = new StreamingEngine(_identite, new StreamingOptions
        {
            Capturer = new SyntheticScreenCapturer(640, 360),
            Entree = new EntreeSimulateurJournalisee(NullLogger.Instance),
            Logger = NullLogger.Instance,
        });
        _moteur.Start();
    }

    public string MachineId => _identite.MachineId;

    public void Dispose()
    {
        _moteur.Dispose();
        _identite.Dispose();
    }
}
