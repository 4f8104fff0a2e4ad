using System;
using System.IO;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using RalneRo.Protocol;
using RalneRo.Protocol.Control;

namespace RalneRo.Host.Session.Local;

/// <summary>
/// Côté agent d'une liaison relais, qui sert aussi les contrôleurs du réseau local.
/// C'est un vrai <see cref="WebSocket"/>&nbsp;: l'hôte l'utilise tel quel. Les trames
/// qui visent un contrôleur local lui sont remises directement par le
/// <see cref="ServeurLocal"/>&nbsp;; toutes les autres passent par le relais.
/// </summary>
internal sealed class LiaisonAgent : WebSocket, IAgentLocal
{
    // L'amont mort, l'agent repart frapper à la porte du relais. On attend peu la
    // première fois, puis davantage&nbsp;; tant que l'amont n'est pas rejoint, les
    // contrôleurs locaux restent servis.
    private static readonly TimeSpan PremierEssai = TimeSpan.FromSeconds(2);
    private static readonly TimeSpan DernierEssai = TimeSpan.FromSeconds(30);

    private readonly ServeurLocal _local;
    private readonly ILogger _logger;
    private readonly Action? _amontPerdu;

    // Quand on démarre sans amont, l'agent le demandera plus tard ici, sans rien
    // défaire de ce qui tourne déjà.
    private readonly Func<CancellationToken, Task<WebSocket>>? _connecterAmont;
    private WebSocket? _amont;
    private readonly Channel<(WebSocketMessageType Type, byte[] Contenu)> _entrant =
        Channel.CreateUnbounded<(WebSocketMessageType, byte[])>(new UnboundedChannelOptions { SingleReader = true });

    // Un message est rendu en une série de lectures&nbsp;; ce tampon tient le message
    // en cours tant que la lecture ne l'a pas tout vu.
    private byte[]? _courant;
    private WebSocketMessageType _typeCourant;
    private int _decalage;

    // SendAsync peut recevoir le message en plusieurs fragments&nbsp;: on reconstitue et,
    // sur le dernier fragment, on aiguille.
    private readonly MemoryStream _envoiEnCours = new();

    private readonly CancellationTokenSource _arret = new();
    private readonly SemaphoreSlim _verrouAmont = new(1, 1);
    private readonly Lock _verrou = new();
    private WebSocketState _etat = WebSocketState.Open;
    private volatile bool _amontOuvert;
    // Jamais posé à faux une fois à vrai&nbsp;: c'est ce qui distingue un agent qui a
    // joint son relais d'un agent qui a démarré hors-ligne et ne l'a pas encore joint.
    private bool _amontJoint;
    private WebSocketCloseStatus? _codeFermeture;
    private string? _motifFermeture;
    private bool _finAnnoncee;
    private readonly Timer _veille;

    // L'état déjà envoyé par l'hôte, rejoué au relais quand il revient.
    private byte[]? _hello;
    private byte[]? _bureau;
    private byte[]? _ecrans;
    private byte[]? _rdpReduit;

    public LiaisonAgent(WebSocket? amont, ServeurLocal local, ILogger logger,
        Func<CancellationToken, Task<WebSocket>>? connecterAmont = null, Action? amontPerdu = null)
    {
        _amont = amont;
        _local = local;
        _logger = logger;
        _amontPerdu = amontPerdu;
        _connecterAmont = amont == null ? connecterAmont : null;
        _amontOuvert = amont != null;
        _amontJoint = amont != null;

        // La fin des contrôleurs n'arrive pas toujours par un événement&nbsp;: on la
        // surveille.
        _veille = new Timer(_ => VerifierFin(), null, TimeSpan.FromSeconds(1), TimeSpan.FromSeconds(1));

        if (amont != null)
            _ = Task.Run(() => PomperAmontAsync(amont));
        else if (_connecterAmont != null)
            _ = Task.Run(RejoindreAmontAsync);
        _local.AttacherAgent(this);
    }

    public bool AmontOuvert => _amontOuvert;

    // Lu depuis le minuteur&nbsp;: posé par la boucle de rattachement, jamais à faux.
    public bool AmontJoint => Volatile.Read(ref _amontJoint);

    // ------------------------------------------------------------------
    // Les messages qui arrivent d'un contrôleur local.
    // ------------------------------------------------------------------
    void IAgentLocal.RecevoirDuControleur(WebSocketMessageType type, byte[] contenu)
        => _entrant.Writer.TryWrite((type, contenu));

    void IAgentLocal.ControleursChanges() => VerifierFin();

    // ------------------------------------------------------------------
    // L'amont&nbsp;: on retente à intervalles croissants, puis on rejoue l'état déjà
    // envoyé par l'hôte avant de reprendre le pompage.
    // ------------------------------------------------------------------
    private async Task RejoindreAmontAsync()
    {
        var attente = PremierEssai;
        var essais = 0;
        while (!_arret.IsCancellationRequested)
        {
            try { await Task.Delay(attente, _arret.Token).ConfigureAwait(false); }
            catch (OperationCanceledException) { break; }

            attente = TimeSpan.FromSeconds(Math.Min(attente.TotalSeconds * 2, DernierEssai.TotalSeconds));
            essais++;

            WebSocket amont;
            try
            {
                amont = await _connecterAmont!(_arret.Token).ConfigureAwait(false);
            }
            catch (Exception ex) when (!_arret.IsCancellationRequested)
            {
                // Le premier échec, puis un sur dix&nbsp;: une longue période hors-ligne
                // donne sinon un mur de journal sans valeur.
                if (essais == 1 || essais % 10 == 0)
                    _logger.LogInformation("Relais toujours injoignable ({Erreur}) : " +
                        "nouvel essai dans {Delai} s.", ex.Message, (int)attente.TotalSeconds);
                continue;
            }
            catch (OperationCanceledException) { break; }

            await _verrouAmont.WaitAsync().ConfigureAwait(false);
            try
            {
                if (_arret.IsCancellationRequested) { amont.Dispose(); break; }

                // hello, bureau, écrans, RDP&nbsp;: tout ce que l'hôte avait déjà envoyé
                // au relais est rejoué.
                foreach (var trame in new[] { _hello, _bureau, _ecrans, _rdpReduit })
                {
                    if (trame == null) continue;
                    await amont.SendAsync(trame, WebSocketMessageType.Text, true,
                        _arret.Token).ConfigureAwait(false);
                }

                lock (_verrou)
                {
                    _amont = amont;
                    _amontOuvert = true;
                    _amontJoint = true;
                }
            }
            catch (Exception ex) when (
                ex is WebSocketException or IOException or OperationCanceledException or ObjectDisposedException)
            {
                // Encore tombé pendant la rejointe&nbsp;: on recommence la boucle de
                // rattachement.
                amont.Dispose();
                continue;
            }
            finally
            {
                _verrouAmont.Release();
            }

            _logger.LogInformation("Relais de nouveau joignable : liaison rétablie " +
                "sans couper les {N} contrôleur(s) local(aux).", _local.NombreControleurs);
            _ = Task.Run(() => PomperAmontAsync(amont));
            return;
        }
    }

    private async Task PomperAmontAsync(WebSocket amont)
    {
        var tampon = new byte[64 * 1024];
        using var assembleur = new MemoryStream();
        try
        {
            while (!_arret.IsCancellationRequested)
            {
                assembleur.SetLength(0);
                WebSocketReceiveResult r;
                do
                {
                    r = await amont.ReceiveAsync(tampon, _arret.Token).ConfigureAwait(false);
                    if (r.MessageType == WebSocketMessageType.Close)
                    {
                        AmontFerme(amont.CloseStatus, amont.CloseStatusDescription);
                        return;
                    }
                    assembleur.Write(tampon, 0, r.Count);
                } while (!r.EndOfMessage);

                _entrant.Writer.TryWrite((r.MessageType, assembleur.ToArray()));
            }
        }
        catch (OperationCanceledException) { }
        catch (Exception ex) when (ex is WebSocketException or IOException or ObjectDisposedException)
        {
            AmontFerme(null, ex.Message);
        }
    }

    /// <summary>
    /// Le relais a disparu&nbsp;: face à un contrôleur local, ce n'est PAS une fin
    /// de session&nbsp;; on signale la perte et la liaison continue à servir les
    /// contrôleurs locaux. La session ne se ferme qu'en l'absence de tout contrôleur.
    /// </summary>
    private void AmontFerme(WebSocketCloseStatus? code, string? motif)
    {
        lock (_verrou)
        {
            if (!_amontOuvert) return;
            _amontOuvert = false;
            _codeFermeture = code;
            _motifFermeture = motif;
        }
        if (_local.NombreControleurs > 0)
        {
            _logger.LogWarning("Relais perdu ({Code} {Motif}) : la session sur le " +
                "réseau local continue ({N} contrôleur(s)).",
                (int?)code, motif, _local.NombreControleurs);
            _amontPerdu?.Invoke();
        }
        VerifierFin();
    }

    private void VerifierFin()
    {
        lock (_verrou)
        {
            if (_finAnnoncee || _amontOuvert || _local.NombreControleurs > 0) return;

            // Un agent qui a démarré hors-ligne et n'a pas encore joint son relais reste
            // ouvert tant que le serveur local est actif&nbsp;: il se rattachera seul.
            if (!_amontJoint && _local.Actif && _connecterAmont != null) return;

            _finAnnoncee = true;
        }
        _entrant.Writer.TryComplete();
    }

    // ------------------------------------------------------------------
    // WebSocket — l'envoi
    // ------------------------------------------------------------------
    /// <summary>
    /// Ce que l'hôte envoie&nbsp;: reconstitué, aiguillé vers les contrôleurs locaux,
    /// puis, s'il y a lieu, transmis au relais.
    /// </summary>
    public override async Task SendAsync(ArraySegment<byte> buffer, WebSocketMessageType messageType,
        bool endOfMessage, CancellationToken cancellationToken)
    {
        _envoiEnCours.Write(buffer.Array!, buffer.Offset, buffer.Count);
        if (!endOfMessage) return;

        var message = _envoiEnCours.ToArray();
        _envoiEnCours.SetLength(0);

        var versAmont = messageType switch
        {
            WebSocketMessageType.Binary => AiguillerBinaire(message),
            WebSocketMessageType.Text => AiguillerTexte(message),
            _ => true
        };
        if (!versAmont) return;

        await _verrouAmont.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            if (_amont is { State: WebSocketState.Open } amont)
                await amont.SendAsync(message, messageType, true, cancellationToken).ConfigureAwait(false);
        }
        catch (Exception ex) when (
            ex is WebSocketException or IOException or ObjectDisposedException) { }
        finally
        {
            _verrouAmont.Release();
        }
    }

    /// <returns>
    /// false si la trame vise un contrôleur local et lui a été remise&nbsp;; true si
    /// elle continue vers le relais.
    /// </returns>
    private bool AiguillerBinaire(byte[] trame)
    {
        if (!VisePrefixeLocal(trame))
            return true;
        if (RoutingHeader.TrySplit(trame, out var vise, out var charge,
                out var imageCle, out var audio, out var fiable, out var datagramme))
            _local.EnvoyerBinaire(vise, charge, imageCle, audio, fiable, datagramme);
        return false;
    }

    /// <summary>
    /// Une trame dont l'en-tête de routage vise un identifiant « lan- » est destinée
    /// à un contrôleur du réseau local&nbsp;: elle ne part jamais au relais.
    /// </summary>
    private static bool VisePrefixeLocal(ReadOnlySpan<byte> trame)
        => trame.Length > 6 &&
           (trame[0] == RoutingHeader.Marqueur || trame[0] == RoutingHeader.MarqueurV2) &&
           trame[1] >= 4 &&
           trame.Slice(2, 4).SequenceEqual("lan-"u8);

    private bool AiguillerTexte(byte[] trame)
    {
        if (!ControlJson.TryParse(Encoding.UTF8.GetString(trame), out var message))
            return true;

        switch (message)
        {
            case HelloAgentMessage:
                _hello = trame;
                return true;

            case E2EAckMessage { ViewerId: { } v } when ServeurLocal.EstLocal(v):
                _local.EnvoyerTexte(v, trame);
                return false;

            case CandidatsMessage { ViewerId: { } c } when ServeurLocal.EstLocal(c):
                _local.EnvoyerTexte(c, trame);
                return false;

            // Une demande d'un contrôleur local ne rejoint pas le relais.
            case RelaisUdpDemandeMessage { ViewerId: var d } when ServeurLocal.EstLocal(d):
                return false;

            case RouteSessionMessage { ViewerId: var r } when ServeurLocal.EstLocal(r):
                return false;

            case DesktopChangedMessage:
                _bureau = trame;
                _local.Diffuser(trame);
                return true;

            case MonitorsEventMessage:
                _ecrans = trame;
                _local.Diffuser(trame);
                return true;

            // ÉTAT, comme les deux messages au-dessus&nbsp;: un contrôleur posé APRÈS le
            // basculement doit le recevoir aussi.
            case RdpReduitMessage:
                _rdpReduit = trame;
                _local.Diffuser(trame);
                return true;

            case E2EAckMessage { ViewerId: null }:
            case VideoSettingsAckMessage:
                _local.Diffuser(trame);
                return true;

            default:
                return true;
        }
    }

    // ------------------------------------------------------------------
    // WebSocket — la lecture
    // ------------------------------------------------------------------
    public async override Task<WebSocketReceiveResult> ReceiveAsync(ArraySegment<byte> buffer,
        CancellationToken cancellationToken)
    {
        if (_courant == null)
        {
            if (!await _entrant.Reader.WaitToReadAsync(cancellationToken).ConfigureAwait(false)
                || !_entrant.Reader.TryRead(out var trame))
            {
                // Plus rien à lire&nbsp;: on le signale comme un relais qui ferme, pour
                // que la lecture ne se poursuive pas.
                lock (_verrou)
                {
                    if (_etat == WebSocketState.Open) _etat = WebSocketState.CloseReceived;
                    _codeFermeture ??= WebSocketCloseStatus.NormalClosure;
                }
                return new WebSocketReceiveResult(0, WebSocketMessageType.Close, true, _codeFermeture, _motifFermeture);
            }
            _courant = trame.Contenu;
            _typeCourant = trame.Type;
            _decalage = 0;
        }

        var n = Math.Min(buffer.Count, _courant.Length - _decalage);
        Array.Copy(_courant, _decalage, buffer.Array!, buffer.Offset, n);
        _decalage += n;
        var fin = _decalage >= _courant.Length;
        var type = _typeCourant;
        if (fin) _courant = null;
        return new WebSocketReceiveResult(n, type, fin);
    }

    public override WebSocketCloseStatus? CloseStatus => _codeFermeture;
    public override string? CloseStatusDescription => _motifFermeture;
    public override WebSocketState State => _etat;
    public override string? SubProtocol => null;

    public override async Task CloseAsync(WebSocketCloseStatus closeStatus, string? statusDescription,
        CancellationToken cancellationToken)
        => await FermerAsync(closeStatus, statusDescription, cancellationToken).ConfigureAwait(false);

    public override async Task CloseOutputAsync(WebSocketCloseStatus closeStatus, string? statusDescription,
        CancellationToken cancellationToken)
        => await FermerAsync(closeStatus, statusDescription, cancellationToken).ConfigureAwait(false);

    private async Task FermerAsync(WebSocketCloseStatus code, string? motif, CancellationToken ct)
    {
        using (_verrou.EnterScope())
        {
            _codeFermeture = code;
            _motifFermeture = motif;
            _etat = WebSocketState.CloseSent;
        }
        WebSocket? amont;
        await _verrouAmont.WaitAsync(ct).ConfigureAwait(false);
        try { amont = _amont; } finally { _verrouAmont.Release(); }

        if (amont is { State: WebSocketState.Open or WebSocketState.CloseReceived })
        {
            try { await amont.CloseAsync(code, motif, ct).ConfigureAwait(false); }
            catch (Exception ex) when (
                ex is WebSocketException or ObjectDisposedException or OperationCanceledException) { }
        }
        Terminer(WebSocketState.Closed);
    }

    public override void Abort() { Terminer(WebSocketState.Aborted); _amont?.Abort(); }

    public override void Dispose()
    {
        Terminer(WebSocketState.Closed);
        _veille.Dispose();
        _amont?.Dispose();
        _arret.Dispose();
        _envoiEnCours.Dispose();
    }

    private void Terminer(WebSocketState etat)
    {
        using (_verrou.EnterScope())
        {
            if (_etat is WebSocketState.Closed or WebSocketState.Aborted) return;
            _etat = etat;
            _finAnnoncee = true;
        }
        try { _arret.Cancel(); } catch (ObjectDisposedException) { }
        _entrant.Writer.TryComplete();
        _local.DetacherAgent(this);
    }
}
