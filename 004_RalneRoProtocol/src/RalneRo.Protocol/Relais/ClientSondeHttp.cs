using System.Net.Http;

namespace RalneRo.Protocol.Relais;

/// <summary>
/// Client HTTP réel du repli de sonde : une seule connexion par serveur, réutilisée entre
/// le GET de préchauffage et le GET mesuré ; seul le statut compte, aucun suivi de redirection.
/// </summary>
public sealed class ClientSondeHttp : IClientSondeHttp
{
    private readonly HttpClient _client;

    public ClientSondeHttp()
    {
        var handler = new SocketsHttpHandler
        {
            MaxConnectionsPerServer = 1,
            PooledConnectionLifetime = TimeSpan.FromMinutes(1),
            PooledConnectionIdleTimeout = TimeSpan.FromSeconds(30),
            AllowAutoRedirect = false,
        };
        // Only the caller's cancellation token bounds a request; an uncancelled token can wait
        // indefinitely.
        _client = new HttpClient(handler) { Timeout = Timeout.InfiniteTimeSpan };
    }

    public async Task<bool> GetAsync(Uri adresse, CancellationToken annulation)
    {
        // The call completes only after the whole body is downloaded.
        using var reponse = await _client
            .GetAsync(adresse, HttpCompletionOption.ResponseContentRead, annulation)
            .ConfigureAwait(false);
        // With redirects off, a 3xx returns false.
        return reponse.IsSuccessStatusCode;
    }

    public void Dispose() => _client.Dispose();
}
