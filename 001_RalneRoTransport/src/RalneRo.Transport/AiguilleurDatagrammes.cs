using System.Buffers;
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Threading.Channels;
using RalneRo.Protocol.Transport;

namespace RalneRo.Transport;

/// <summary>
/// Aiguillage de la réception d'une prise partagée : les datagrammes du serveur (types 1 à 15)
/// vont au rappel, les datagrammes pair à pair à la connexion inscrite sous leur numéro.
/// Le déchiffrement se fait hors de la boucle de réception, par des ouvreurs parallèles
/// ayant chacun leur emplacement AES ; l'anti-rejeu reste confié à la connexion.
/// </summary>
internal sealed class AiguilleurDatagrammes : IAsyncDisposable
{
    /// <summary>Datagrammes en attente d'un ouvreur : au-delà, ils sont perdus comme sur le réseau.</summary>
    private const int MaxEnAttente = 4096;

    private readonly IPrise _prise;
    private readonly Action<byte[], EndPoint> _surDatagrammeServeur;
    private readonly int _ouvreurs;
    private readonly ConcurrentDictionary<uint, ConnexionTransport> _connexions = new();
    private readonly Channel<Datagramme> _file;
    private readonly CancellationTokenSource _arret = new();
    private readonly List<Task> _taches = [];
    private bool _demarre, _dispose;

    /// <summary>Datagramme pair à pair confié aux ouvreurs : tampon loué, longueur, origine et connexion.</summary>
    private readonly record struct Datagramme(ConnexionTransport Connexion, byte[] Tampon, int Longueur, EndPoint Origine);

    public AiguilleurDatagrammes(IPrise prise, Action<byte[], EndPoint> surDatagrammeServeur, int ouvreursParalleles)
    {
        _prise = prise ?? throw new ArgumentNullException(nameof(prise));
        _surDatagrammeServeur = surDatagrammeServeur ?? throw new ArgumentNullException(nameof(surDatagrammeServeur));
        _ouvreurs = Math.Clamp(ouvreursParalleles, 1, ChiffreurTransport.MaxOuvreursParalleles);
        _file = Channel.CreateBounded<Datagramme>(new BoundedChannelOptions(MaxEnAttente)
        {
            FullMode = BoundedChannelFullMode.DropWrite,
        }, d => ArrayPool<byte>.Shared.Return(d.Tampon));
    }

    /// <summary>Lance la boucle de réception et les ouvreurs.</summary>
    public void Demarrer()
    {
        lock (_taches)
        {
            if (_demarre || _dispose)
            {
                return;
            }

            _demarre = true;
            CancellationToken jeton = _arret.Token;
            _taches.Add(Task.Run(() => BoucleReceptionAsync(jeton)));
            for (int ouvreur = 0; ouvreur < _ouvreurs; ouvreur++)
            {
                int emplacement = ouvreur;
                _taches.Add(Task.Run(() => OuvreurAsync(emplacement)));
            }
        }
    }

    /// <summary>Les datagrammes portant le numéro de cette connexion lui sont désormais remis.</summary>
    public void Inscrire(ConnexionTransport connexion) => _connexions[connexion.Connexion] = connexion;

    /// <summary>Retire la connexion, si c'est bien elle qui est inscrite sous son numéro.</summary>
    public void Desinscrire(ConnexionTransport connexion) =>
        _connexions.TryRemove(new KeyValuePair<uint, ConnexionTransport>(connexion.Connexion, connexion));

    /// <summary>
    /// Confie un datagramme pair à pair (reçu directement ou extrait d'un relais) à l'ouvreur
    /// de sa connexion. Sans connexion inscrite sous son numéro, il est ignoré.
    /// </summary>
    public void Aiguiller(ReadOnlySpan<byte> datagramme, EndPoint origine)
    {
        if (!DatagrammeTransport.TryLireConnexion(datagramme, out uint numero)
            || !_connexions.TryGetValue(numero, out ConnexionTransport? connexion))
        {
            return;
        }

        byte[] tampon = ArrayPool<byte>.Shared.Rent(datagramme.Length);
        datagramme.CopyTo(tampon);
        if (!_file.Writer.TryWrite(new Datagramme(connexion, tampon, datagramme.Length, origine)))
        {
            ArrayPool<byte>.Shared.Return(tampon);
        }
    }

    private async Task BoucleReceptionAsync(CancellationToken ct)
    {
        // Tampon de la taille d'un datagramme UDP : un datagramme trop grand n'est pas tronqué.
        byte[] tampon = new byte[65536];
        while (!ct.IsCancellationRequested)
        {
            DatagrammeRecu recu;
            try
            {
                recu = await _prise.RecevoirAsync(tampon, ct).ConfigureAwait(false);
            }
            catch (Exception ex) when (ex is OperationCanceledException or ObjectDisposedException or ChannelClosedException)
            {
                break;
            }
            catch (SocketException)
            {
                // Erreur passagère de la prise (ICMP, interface) : on continue d'écouter.
                continue;
            }

            if (recu.Longueur <= 0)
            {
                continue;
            }

            ReadOnlySpan<byte> datagramme = tampon.AsSpan(0, recu.Longueur);
            if (DatagrammesServeur.EstTypeServeur(datagramme[0]))
            {
                try
                {
                    _surDatagrammeServeur(datagramme.ToArray(), recu.Origine);
                }
                catch (Exception)
                {
                    // Une exception du destinataire ne doit pas arrêter la réception.
                }
                continue;
            }

            Aiguiller(datagramme, recu.Origine);
        }
    }

    /// <summary>
    /// Un ouvreur : déchiffre avec son propre emplacement, sans verrou, puis remet le corps
    /// à la connexion qui l'accepte ou non (anti-rejeu) sous son verrou.
    /// </summary>
    private async Task OuvreurAsync(int emplacement)
    {
        byte[] corps = new byte[DatagrammeTransport.MaxDatagramBytes];
        await foreach (Datagramme d in _file.Reader.ReadAllAsync().ConfigureAwait(false))
        {
            try
            {
                ConnexionTransport cx = d.Connexion;
                if (cx.TryDechiffrer(emplacement, d.Tampon.AsSpan(0, d.Longueur), corps,
                        out TypeDatagramme type, out int longueur, out ulong numero))
                {
                    cx.RecevoirDechiffre(type, corps.AsSpan(0, longueur), numero, d.Longueur, d.Origine);
                }
                else
                {
                    cx.SignalerRejet();
                }
            }
            catch (ObjectDisposedException)
            {
                // Connexion fermée entre l'aiguillage et l'ouverture.
            }
            finally
            {
                ArrayPool<byte>.Shared.Return(d.Tampon);
            }
        }
    }

    public async ValueTask DisposeAsync()
    {
        Task[] taches;
        lock (_taches)
        {
            if (_dispose)
            {
                return;
            }

            _dispose = true;
            taches = _taches.ToArray();
        }

        _arret.Cancel();
        _file.Writer.TryComplete();
        try
        {
            await Task.WhenAll(taches).ConfigureAwait(false);
        }
        catch (Exception)
        {
            // Tâches arrêtées, ignorées.
        }

        _connexions.Clear();
        _arret.Dispose();
    }
}
