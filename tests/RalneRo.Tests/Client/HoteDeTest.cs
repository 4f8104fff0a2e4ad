using System.Net;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Text;
using System.Threading.Channels;
using RalneRo.Protocol;
using RalneRo.Protocol.Control;
using RalneRo.Protocol.E2E;

namespace RalneRo.Tests.Client;

/// <summary>
/// Relais et agent réduits à ce qu'une session contrôleur attend d'eux, sur une boucle locale :
/// jeton viewer, WebSocket viewer, hello-ok, rôle agent du handshake E2E, puis canal chiffré.
/// </summary>
internal sealed class HoteDeTest : IAsyncDisposable
{
    public const string Machine = "123456789";

    private readonly HttpListener _http = new();
    private readonly string _motDePasse;
    private readonly CancellationTokenSource _arret = new();
    private readonly SemaphoreSlim _envoi = new(1, 1);
    private WebSocket? _ws;
    private readonly List<E2EHandshake> _agents = [];

    public string Url { get; }

    /// <summary>Canal chiffré côté agent, une fois la confirmation du contrôleur vérifiée.</summary>
    public TaskCompletionSource<SecureChannel> Canal { get; private set; } = new(TaskCreationOptions.RunContinuationsAsynchronously);

    /// <summary>Messages JSON reçus du contrôleur après le handshake.</summary>
    public Channel<ControlMessage> Controles { get; } = Channel.CreateUnbounded<ControlMessage>();

    /// <summary>Messages binaires déchiffrés, avec leur flux.</summary>
    public Channel<(FluxE2E Flux, byte[] Clair)> Donnees { get; } = Channel.CreateUnbounded<(FluxE2E, byte[])>();

    private HoteDeTest(string motDePasse)
    {
        _motDePasse = motDePasse;
        var sonde = new TcpListener(IPAddress.Loopback, 0);
        sonde.Start();
        var port = ((IPEndPoint)sonde.LocalEndpoint).Port;
        sonde.Stop();
        Url = $"http://127.0.0.1:{port}";
        _http.Prefixes.Add(Url + "/");
        _http.Start();
        _ = ServirAsync();
    }

    public static HoteDeTest Demarrer(string motDePasse) => new(motDePasse);

    private async Task ServirAsync()
    {
        while (!_arret.IsCancellationRequested)
        {
            HttpListenerContext contexte;
            try { contexte = await _http.GetContextAsync(); }
            catch (Exception) { return; }
            if (contexte.Request.IsWebSocketRequest)
            {
                _ws = (await contexte.AcceptWebSocketAsync(null)).WebSocket;
                _ = LireAsync(_ws);
                continue;
            }
            var corps = Encoding.UTF8.GetBytes("{\"token\":\"jeton-test\"}");
            contexte.Response.ContentType = "application/json";
            await contexte.Response.OutputStream.WriteAsync(corps);
            contexte.Response.Close();
        }
    }

    private async Task LireAsync(WebSocket ws)
    {
        var tampon = new byte[1 << 20];
        try
        {
            while (ws.State == WebSocketState.Open)
            {
                using var memoire = new MemoryStream();
                WebSocketReceiveResult resultat;
                do
                {
                    resultat = await ws.ReceiveAsync(tampon, _arret.Token);
                    if (resultat.MessageType == WebSocketMessageType.Close) return;
                    memoire.Write(tampon, 0, resultat.Count);
                } while (!resultat.EndOfMessage);
                if (resultat.MessageType == WebSocketMessageType.Text)
                    await SurTexteAsync(Encoding.UTF8.GetString(memoire.ToArray()));
                else
                    SurBinaire(memoire.ToArray());
            }
        }
        catch (Exception ex) when (ex is WebSocketException or OperationCanceledException or ObjectDisposedException)
        {
        }
    }

    private async Task SurTexteAsync(string json)
    {
        if (!ControlJson.TryParse(json, out var message)) return;
        switch (message)
        {
            case HelloControllerMessage:
                await EnvoyerAsync(new HelloOkMessage { MachineId = Machine, Name = "Poste de test", ViewerId = "v1", Online = true });
                break;
            case E2EOfferMessage offre when offre.TryUnpack(out var contenu):
                // Un acquittement par offre, comme l'agent : le contrôleur en propose une par candidat.
                var agent = E2EHandshake.StartAgent();
                _agents.Add(agent);
                await EnvoyerAsync(E2EAckMessage.From(agent.CreateAckMessage(contenu, _motDePasse, Machine)));
                break;
            case E2EConfirmMessage confirmation when confirmation.TryUnpack(out var tag):
                foreach (var candidat in _agents)
                {
                    try { candidat.Complete(tag); }
                    catch (E2EAuthenticationException) { continue; }
                    Canal.TrySetResult(candidat.OpenChannel());
                }
                break;
            default:
                Controles.Writer.TryWrite(message);
                break;
        }
    }

    private void SurBinaire(byte[] paquet)
    {
        if (!Canal.Task.IsCompletedSuccessfully) return;
        var perdues = 0;
        FluxE2E flux = default;
        try
        {
            var clair = Canal.Task.Result.Decrypt(paquet, ref perdues, ref flux);
            Donnees.Writer.TryWrite((flux, clair));
        }
        catch (System.Security.Cryptography.CryptographicException)
        {
            // Enveloppe d'un canal précédent.
        }
    }

    /// <summary>L'agent redémarre : le prochain handshake ouvre un nouveau canal.</summary>
    public void NouvelAgent()
    {
        _agents.Clear();
        Canal = new(TaskCreationOptions.RunContinuationsAsynchronously);
    }

    public async Task EnvoyerAsync(ControlMessage message)
    {
        await _envoi.WaitAsync();
        try { await _ws!.SendAsync(Encoding.UTF8.GetBytes(ControlJson.Serialize(message)), WebSocketMessageType.Text, true, default); }
        finally { _envoi.Release(); }
    }

    /// <summary>Envoie une enveloppe déjà chiffrée par le canal de l'agent.</summary>
    public async Task EnvoyerAsync(byte[] enveloppe)
    {
        await _envoi.WaitAsync();
        try { await _ws!.SendAsync(enveloppe, WebSocketMessageType.Binary, true, default); }
        finally { _envoi.Release(); }
    }

    /// <summary>Prochain message de données du flux voulu, les autres sautés.</summary>
    public async Task<DataMessage> AttendreAsync(FluxE2E flux, Func<DataMessage, bool> filtre)
    {
        using var delai = new CancellationTokenSource(TimeSpan.FromSeconds(10));
        while (true)
        {
            var (recu, clair) = await Donnees.Reader.ReadAsync(delai.Token);
            if (recu == flux && DataMessage.TryRead(clair, out var message) && filtre(message))
                return message;
        }
    }

    public async ValueTask DisposeAsync()
    {
        _arret.Cancel();
        _ws?.Abort();
        _http.Close();
        foreach (var agent in _agents) agent.Dispose();
        if (Canal.Task.IsCompletedSuccessfully) Canal.Task.Result.Dispose();
        await Task.CompletedTask;
    }
}
