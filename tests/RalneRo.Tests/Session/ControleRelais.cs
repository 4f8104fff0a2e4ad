using System.Diagnostics;
using System.Net;
using System.Net.Sockets;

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
