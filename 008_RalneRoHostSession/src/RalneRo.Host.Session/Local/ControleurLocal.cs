using System.Net;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Threading.Channels;

namespace RalneRo.Host.Session.Local;

/// <summary>
/// Un contrôleur connecté par adresse IP au <see cref="ServeurLocal"/> : son
/// WebSocket, son identifiant <c>lan-…</c> et sa file d'envoi. L'envoi ne bloque
/// jamais l'agent : quand la file déborde, les images vidéo sont jetées jusqu'à
/// la prochaine image clé, demandée aussitôt.
/// </summary>
internal sealed class ControleurLocal : IAsyncDisposable
{
    /// <summary>Images vidéo en attente au-delà desquelles les suivantes sont jetées.</summary>
    private const int ImagesEnAttenteMax = 3;

    /// <summary>Paquets non fiables (son, datagrammes) en attente au-delà desquels les suivants sont jetés.</summary>
    private const int NonFiablesEnAttenteMax = 64;

    private readonly Action<ControleurLocal> _demanderImageCle;
    private readonly CancellationTokenSource _fin = new();
    private readonly Channel<(byte[] Donnees, WebSocketMessageType Type, Nature Nature)> _file =
        Channel.CreateUnbounded<(byte[], WebSocketMessageType, Nature)>(new UnboundedChannelOptions { SingleReader = true });
    private readonly Task _pompe;
    private int _images;
    private int _nonFiables;
    private int _attenteCle;

    private enum Nature { Fiable, Video, NonFiable }

    public ControleurLocal(WebSocket socket, IPAddress adresse, Action<ControleurLocal> demanderImageCle)
    {
        Socket = socket ?? throw new ArgumentNullException(nameof(socket));
        Adresse = adresse ?? throw new ArgumentNullException(nameof(adresse));
        _demanderImageCle = demanderImageCle ?? throw new ArgumentNullException(nameof(demanderImageCle));
        ViewerId = "lan-" + Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(8));
        _pompe = Task.Run(PomperAsync);
    }

    /// <summary>Identifiant du viewer (ASCII imprimable, préfixe <c>lan-</c>).</summary>
    public string ViewerId { get; }

    public IPAddress Adresse { get; }

    public WebSocket Socket { get; }

    /// <summary>Annulé quand la connexion se ferme ou qu'un envoi échoue.</summary>
    public CancellationToken Fin => _fin.Token;

    /// <summary>Enveloppe de l'agent pour ce contrôleur. <paramref name="imageCle"/> : image vidéo
    /// (<c>null</c> pour une image JPEG) ; une enveloppe ni vidéo, ni son, ni datagramme est fiable.</summary>
    public void EnvoyerBinaire(byte[] enveloppe, bool? imageCle, bool audio, bool fiable, bool datagramme)
    {
        if (fiable)
        {
            Enfiler(enveloppe, WebSocketMessageType.Binary, Nature.Fiable);
            return;
        }
        if (audio || datagramme)
        {
            if (Volatile.Read(ref _nonFiables) < NonFiablesEnAttenteMax)
            {
                Interlocked.Increment(ref _nonFiables);
                Enfiler(enveloppe, WebSocketMessageType.Binary, Nature.NonFiable);
            }
            return;
        }

        // Image : après un débordement, seule une image clé repart.
        bool cle = imageCle != false;
        if (Volatile.Read(ref _attenteCle) == 1 && imageCle == false)
            return;
        if (Volatile.Read(ref _images) >= ImagesEnAttenteMax)
        {
            if (imageCle is not null && (Interlocked.Exchange(ref _attenteCle, 1) == 0 || imageCle == true))
                _demanderImageCle(this);
            return;
        }
        if (cle) Volatile.Write(ref _attenteCle, 0);
        Interlocked.Increment(ref _images);
        Enfiler(enveloppe, WebSocketMessageType.Binary, Nature.Video);
    }

    /// <summary>Message de contrôle (JSON UTF-8).</summary>
    public void EnvoyerTexte(byte[] utf8) => Enfiler(utf8, WebSocketMessageType.Text, Nature.Fiable);

    /// <summary>Ferme la connexion avec ce motif.</summary>
    public async Task FermerAsync(WebSocketCloseStatus statut, string motif)
    {
        try
        {
            using CancellationTokenSource delai = new(TimeSpan.FromSeconds(2));
            if (Socket.State is WebSocketState.Open or WebSocketState.CloseReceived)
                await Socket.CloseOutputAsync(statut, motif, delai.Token).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is WebSocketException or OperationCanceledException or IOException or ObjectDisposedException)
        {
            Socket.Abort();
        }
        finally
        {
            Annuler();
        }
    }

    public async ValueTask DisposeAsync()
    {
        Annuler();
        _file.Writer.TryComplete();
        try { await _pompe.ConfigureAwait(false); } catch (Exception) { }
        Socket.Dispose();
        _fin.Dispose();
    }

    private void Enfiler(byte[] donnees, WebSocketMessageType type, Nature nature)
    {
        if (!_fin.IsCancellationRequested)
            _file.Writer.TryWrite((donnees, type, nature));
    }

    private async Task PomperAsync()
    {
        try
        {
            await foreach (var (donnees, type, nature) in _file.Reader.ReadAllAsync(_fin.Token).ConfigureAwait(false))
            {
                if (nature == Nature.Video) Interlocked.Decrement(ref _images);
                else if (nature == Nature.NonFiable) Interlocked.Decrement(ref _nonFiables);
                await Socket.SendAsync(donnees, type, true, _fin.Token).ConfigureAwait(false);
            }
        }
        catch (Exception ex) when (ex is OperationCanceledException or WebSocketException or IOException or ObjectDisposedException)
        {
            Annuler();
        }
    }

    private void Annuler()
    {
        try { _fin.Cancel(); } catch (ObjectDisposedException) { }
    }
}
