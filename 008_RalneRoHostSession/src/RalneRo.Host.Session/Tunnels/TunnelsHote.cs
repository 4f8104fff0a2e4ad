using System.Threading.Channels;
using RalneRo.Controller.Client.Tunnels;
using RalneRo.Host.Session.Streaming;
using RalneRo.Protocol;
using RalneRo.Protocol.E2E;
using Microsoft.Extensions.Logging;

namespace RalneRo.Host.Session.Tunnels;

/// <summary>
/// Tous les tunnels de l'hôte : une <c>SessionTunnels</c> par contrôleur
/// connecté, et un pont entre leur vocabulaire (<c>DataMessage</c> en
/// clair) et l'envoi sur le tunnel e2e du contrôleur (<c>EnvoyerTunnel</c>).
/// </summary>
public sealed class TunnelsHote : IDisposable
{
    private readonly ViewerChannels _canaux;
    private readonly ILogger _logger;
    private readonly Dictionary<string, SessionTunnels> _sessions = new();
    /// <summary>
    /// Volatile lets Autorises be read without taking _verrou.
    /// </summary>
    private volatile bool _autorises;
    private readonly object _verrou = new();

    /// <summary>
    /// Envoi du tunnel bureau distant (FENLEREN_tunnels.md §4), au rythme brut et
    /// SANS bloquer : la capture est cadencée par l'image, donc un
    /// <c>await</c> sur l'écriture (pour la pression) la ralentit au point
    /// de figer l'écran du contrôleur. Non borné, drainé par une boucle
    /// dédiée — ce qui tient la frappe.
    /// </summary>
    private readonly Channel<byte[]> _fileFiable = Channel.CreateUnbounded<byte[]>(new UnboundedChannelOptions
    {
        SingleReader = true,
        SingleWriter = false
    });

    /// <summary>Envoi regardable (datagrammes) : bornée et écrase — une
    /// image datée de 30 ms ne doit jamais attendre dans la file.</summary>
    private readonly Channel<byte[]> _fileDatagrammes = Channel.CreateBounded<byte[]>(
        new BoundedChannelOptions(64)
        {
            FullMode = BoundedChannelFullMode.DropOldest,
            SingleReader = true,
            SingleWriter = false
        });

    public TunnelsHote(ViewerChannels canaux, ILogger logger, bool autorises)
    {
        _canaux = canaux;
        _logger = logger;
        _autorises = autorises;
    }

    public bool Autorises => _autorises;

    /// <summary>L'invariant de FENLEREN_tunnels.md §3 : l'hôte peut tout couper
    /// d'un bloc, y compris en cours de route.</summary>
    public void Definir(bool autorises)
    {
        // When the value is unchanged it returns early, so there is no log line and no pass over
        // the sessions.
        if (_autorises == autorises)
        {
            return;
        }

        _autorises = autorises;
        _logger.LogInformation("Tunnels : {Etat} par les Paramètres de l'hôte.", autorises ? "autorisés" : "interdits");
        // Sessions() takes a copy under the lock, so setting each session's flag runs without
        // holding _verrou.
        foreach (var session in Sessions())
        {
            session.Autorises = autorises;
        }
    }

    /// <summary>Un nouveau contrôleur vient de s'associer : sa session de
    /// tunnels démarre.</summary>
    public void Ouvrir(string viewerId)
    {
        if (viewerId is null)
        {
            return;
        }

        var session = new SessionTunnels(RoleTunnels.Hote, _logger)
        {
            Autorises = _autorises
        };
        // The callback captures viewerId. Everything this session sends leaves through Emettre,
        // tagged for this controller.
        session.Attacher((message, voie) => Emettre(viewerId, message, voie));

        SessionTunnels? precedente;
        lock (_verrou)
        {
            // If the same viewer reconnects, its old session is swapped out atomically. It is
            // disposed after the lock is released.
            _sessions.Remove(viewerId, out precedente);
            _sessions[viewerId] = session;
        }

        precedente?.Dispose();
    }

    /// <summary>Ferme la session d'un contrôleur qui se déconnecte.</summary>
    public void Fermer(string viewerId)
    {
        SessionTunnels? session;
        lock (_verrou)
        {
            _sessions.Remove(viewerId, out session);
        }

        session?.Dispose();
    }

    public void FermerTout()
    {
        SessionTunnels[] sessions;
        lock (_verrou)
        {
            // The copy and the clear happen under one lock, so a concurrent Ouvrir either lands
            // before the copy and is closed here, or lands after the clear and survives.
            sessions = _sessions.Values.ToArray();
            _sessions.Clear();
        }

        foreach (var session in sessions)
        {
            session.Dispose();
        }

        // Et les envois qui n'ont pas encore quitté l'hôte : le flux
        // d'entrée, lui, vit hors session, il ne doit pas se retrouver
        // poussé chez le prochain contrôleur.
        Vider();
    }

    /// <summary>Vide les deux files d'envoi : toute bufferisation de
    /// capture — d'une session précédente, ou d'avant la connexion du
    /// contrôleur — s'effondre d'un coup au lieu de sortir ensuite comme si
    /// elle était d'actualité.</summary>
    public void Vider()
    {
        // Draining never waits. A packet written during the loop may stay queued.
        while (_fileFiable.Reader.TryRead(out _))
        {
        }

        while (_fileDatagrammes.Reader.TryRead(out _))
        {
        }
    }

    /// <summary>Reçoit un message d'un contrôleur : déchiffré au niveau du
    /// tunnel e2e, il est dans <paramref name="message"/>.</summary>
    public void Recevoir(string? viewerId, DataMessage message, FluxE2E flux, int trous)
    {
        if (flux is not (FluxE2E.Tunnels or FluxE2E.TunnelsDatagrammes))
        {
            _logger.LogWarning("Tunnels : message 0x{Type:X2} hors des flux tunnels, ignoré.", (byte)message.Type);
            return;
        }

        SessionTunnels? session = null;
        if (viewerId is not null)
        {
            lock (_verrou)
            {
                _sessions.TryGetValue(viewerId, out session);
            }
        }

        // A viewer with no session, or a null viewer, has its message dropped without a log entry.
        if (session is null)
        {
            return;
        }

        // Gaps are reported only on the reliable flow. Losses on datagrams are expected.
        if (trous > 0 && flux == FluxE2E.Tunnels)
        {
            session.SignalerPerte(trous);
        }

        session.Recevoir(message, datagramme: flux == FluxE2E.TunnelsDatagrammes);
    }

    /// <summary>Boucle d'émission des tunnels de l'hôte vers le contrôleur :
    /// le fiable monte sans jamais attente, le régardable en datagramme
    /// daté. Deux boucles distinctes (FENLEREN_tunnels.md §4) pour ne pas mêler
    /// les profils.</summary>
    public Task BoucleEnvoiAsync(Func<byte[], CancellationToken, Task> envoyer, CancellationToken ct) =>
        Task.WhenAll(
            PomperAsync(_fileFiable, envoyer, ct),
            PomperAsync(_fileDatagrammes, envoyer, ct));

    private async Task PomperAsync(Channel<byte[]> file, Func<byte[], CancellationToken, Task> envoyer, CancellationToken ct)
    {
        try
        {
            // If envoyer throws, only this pump stops; the other one keeps running. Nothing
            // restarts it.
            await foreach (var paquet in file.Reader.ReadAllAsync(ct))
            {
                await envoyer(paquet, ct);
            }
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "Boucle d'envoi des tunnels interrompue.");
        }
    }

    /// <summary>Place un message tunnel sur une des deux files d'envoi —
    /// jamais d'attente (FENLEREN_tunnels.md §4). Sous le même verrou que les
    /// envois de flux distants : l'état de chiffrement du tunnel e2e n'est
    /// pas partageable entre fils.</summary>
    private void Emettre(string viewerId, DataMessage message, VoieTunnel voie)
    {
        // Serialisation happens before the lock, so the lock covers only EnvoyerTunnel.
        var utile = message.ToByteArray();
        var datagramme = voie == VoieTunnel.Datagramme;
        // Calls to EnvoyerTunnel are serialised on this lock, which is separate from _verrou, so
        // the queue order matches the order of the calls.
        lock (_verrouEmission)
        {
            _canaux.EnvoyerTunnel(viewerId, utile, datagramme, paquet =>
            {
                if (datagramme)
                {
                    // À jeter dès qu'il ne peut plus sortir à temps.
                    _fileDatagrammes.Writer.TryWrite(RoutingHeader.EncoderDatagramme(viewerId, paquet));
                }
                else
                {
                    // Non borné, il n'attend jamais.
                    _fileFiable.Writer.TryWrite(RoutingHeader.EncoderFiable(viewerId, paquet));
                }
            });
        }
    }

    private readonly object _verrouEmission = new();

    private SessionTunnels[] Sessions()
    {
        lock (_verrou)
        {
            return _sessions.Values.ToArray();
        }
    }

    /// <summary>
    /// The channels are never completed, so the pump loops end only through their token.
    /// </summary>
    public void Dispose() => FermerTout();
}
