using System.Net;
using System.Net.Sockets;
using System.Text;

namespace RalneRo.Tests.Core;

/// <summary>Petit serveur HTTP de boucle locale pour les essais : une réponse JSON par requête,
/// les requêtes reçues sont retenues.</summary>
internal sealed class ServeurBoucle : IDisposable
{
    private readonly HttpListener _ecoute = new();
    private readonly Func<HttpListenerRequest, (int Statut, string Json)> _repondre;

    public ServeurBoucle(Func<HttpListenerRequest, (int Statut, string Json)> repondre)
    {
        _repondre = repondre;
        var prise = new TcpListener(IPAddress.Loopback, 0);
        prise.Start();
        var port = ((IPEndPoint)prise.LocalEndpoint).Port;
        prise.Stop();
        Url = $"http://127.0.0.1:{port}";
        _ecoute.Prefixes.Add(Url + "/");
        _ecoute.Start();
        _ = ServirAsync();
    }

    public string Url { get; }

    public List<(string Chemin, string? Autorisation, string? Prise)> Requetes { get; } = [];

    private async Task ServirAsync()
    {
        while (_ecoute.IsListening)
        {
            HttpListenerContext contexte;
            try { contexte = await _ecoute.GetContextAsync(); }
            catch (Exception e) when (e is HttpListenerException or ObjectDisposedException) { return; }
            var requete = contexte.Request;
            lock (Requetes)
                Requetes.Add((requete.Url!.PathAndQuery, requete.Headers["Authorization"], requete.Headers["X-RalneRo-Prise"]));
            var (statut, json) = _repondre(requete);
            var corps = Encoding.UTF8.GetBytes(json);
            contexte.Response.StatusCode = statut;
            contexte.Response.ContentType = "application/json";
            await contexte.Response.OutputStream.WriteAsync(corps);
            contexte.Response.Close();
        }
    }

    public void Dispose() => _ecoute.Close();
}
