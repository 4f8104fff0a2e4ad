using System.Net.WebSockets;
using System.Text;
using System.Threading.Channels;

namespace RalneRo.Stubs.RelaisLocal;

/// <summary>
/// Une WebSocket acceptée par le relais (agent ou viewer) : une seule émission à la fois, par
/// une file pompée, et la lecture des messages reconstitués.
/// </summary>
internal sealed class Connexion
{
    /// <summary>Taille maximale d'un message, comme le serveur local de l'hôte.</summary>
    private const int MessageMax = 33554432;

    private readonly Channel<(WebSocketMessageType Type, byte[] Contenu)> _file =
        Channel.CreateUnbounded<(WebSocketMessageType, byte[])>(new UnboundedChannelOptions { SingleReader = true });

    private (WebSocketCloseStatus Code, string Motif)? _fermeture;

    public Connexion(WebSocket socket, string machineId, string cle, string? viewerId)
    {
        Socket = socket;
        MachineId = machineId;
        Cle = cle;
        ViewerId = viewerId;
    }

    public WebSocket Socket { get; }

    public string MachineId { get; }

    /// <summary>Machine et numéro de session : <c>123456789</c> ou <c>123456789/2</c>.</summary>
    public string Cle { get; }

    /// <summary>Identifiant posé par le relais ; null pour un agent.</summary>
    public string? ViewerId { get; }

    public void Envoyer(WebSocketMessageType type, byte[] contenu) => _file.Writer.TryWrite((type, contenu));

    public void EnvoyerTexte(string json) => Envoyer(WebSocketMessageType.Text, Encoding.UTF8.GetBytes(json));

    /// <summary>Ferme après les messages déjà en file, avec ce code.</summary>
    public void Fermer(int code, string motif)
    {
        _fermeture ??= ((WebSocketCloseStatus)code, motif);
        _file.Writer.TryComplete();
    }

    public async Task PomperAsync(CancellationToken ct)
    {
        try
        {
            await foreach (var (type, contenu) in _file.Reader.ReadAllAsync(ct))
                await Socket.SendAsync(contenu, type, true, ct);
            if (Socket.State is WebSocketState.Open or WebSocketState.CloseReceived)
            {
                var (code, motif) = _fermeture ?? (WebSocketCloseStatus.NormalClosure, "");
                await Socket.CloseOutputAsync(code, motif, ct);
            }
        }
        catch (Exception ex) when (ex is WebSocketException or IOException or ObjectDisposedException or OperationCanceledException)
        {
            // Pair disparu : la lecture s'arrête de son côté.
        }
    }

    /// <summary>Le message suivant, reconstitué ; null à la fermeture.</summary>
    public async Task<(WebSocketMessageType Type, byte[] Contenu)?> LireAsync(byte[] tampon, CancellationToken ct)
    {
        using var assembleur = new MemoryStream();
        ValueWebSocketReceiveResult recu;
        do
        {
            recu = await Socket.ReceiveAsync(tampon.AsMemory(), ct);
            if (recu.MessageType == WebSocketMessageType.Close)
                return null;
            assembleur.Write(tampon, 0, recu.Count);
            if (assembleur.Length > MessageMax)
            {
                Fermer((int)WebSocketCloseStatus.MessageTooBig, "Message trop grand");
                return null;
            }
        }
        while (!recu.EndOfMessage);
        return (recu.MessageType, assembleur.ToArray());
    }
}
