using System.Threading.Channels;
using RalneRo.Host.Session.Manette;
using RalneRo.Protocol;
using RalneRo.Protocol.E2E;
using Microsoft.Extensions.Logging;

namespace RalneRo.Host.Session.Streaming;

/// <summary>
/// Manettes des contrôleurs sur l'hôte : une manette virtuelle par manette
/// branchée chez un contrôleur (contrôleur, index), alimentée par ses
/// <see cref="ManetteMessage"/> ; les vibrations demandées par le jeu
/// repartent vers ce contrôleur sur son flux manette.
/// </summary>
internal sealed class ManetteHote : IDisposable
{
    private readonly ViewerChannels _canaux;
    private readonly ILogger _logger;
    private readonly IBusManettes _bus;
    private readonly Func<string>? _inventaireXInput;
    private readonly object _verrou = new();
    private readonly Dictionary<(string Viewer, byte Index), IManetteVirtuelle> _manettes = new();
    private readonly HashSet<string> _refusJournalises = new(StringComparer.Ordinal);
    private volatile bool _autorisee;

    /// <summary>Vibrations à émettre : bornée, les plus anciennes sont écrasées.</summary>
    private readonly Channel<byte[]> _file = Channel.CreateBounded<byte[]>(
        new BoundedChannelOptions(64) { FullMode = BoundedChannelFullMode.DropOldest, SingleReader = true, SingleWriter = false });

    public ManetteHote(ViewerChannels canaux, ILogger logger, IBusManettes bus, bool autorisee, Func<string>? inventaireXInput)
    {
        _canaux = canaux ?? throw new ArgumentNullException(nameof(canaux));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        _bus = bus ?? throw new ArgumentNullException(nameof(bus));
        _autorisee = autorisee;
        _inventaireXInput = inventaireXInput;
    }

    /// <summary>Motif pour lequel le pilote de manettes virtuelles est inutilisable ; <c>null</c> = utilisable.</summary>
    public string? MotifPilote => _bus.MotifIndisponible;

    /// <summary>Manette autorisée par l'hôte et pilote utilisable.</summary>
    public bool Disponible => _autorisee && MotifPilote is null;

    /// <summary>Autorisation du réglage ; la retirer débranche toutes les manettes.</summary>
    public void Definir(bool autorisee)
    {
        _autorisee = autorisee;
        if (!autorisee) FermerTout();
    }

    /// <summary>Relit le pilote ; <c>null</c> s'il est désormais utilisable.</summary>
    public string? Reverifier()
    {
        _bus.Reverifier();
        lock (_verrou) _refusJournalises.Clear();
        return MotifPilote;
    }

    /// <summary>Vide la file des vibrations (nouvelle connexion).</summary>
    public void Vider()
    {
        while (_file.Reader.TryRead(out _)) { }
    }

    public async Task BoucleEnvoiAsync(Func<byte[], CancellationToken, Task> envoyer, CancellationToken ct)
    {
        try
        {
            await foreach (var trame in _file.Reader.ReadAllAsync(ct))
                await envoyer(trame, ct);
        }
        catch (OperationCanceledException) { }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "Boucle d'envoi des vibrations interrompue.");
        }
    }

    /// <summary>État d'une manette d'un contrôleur.</summary>
    public void Recevoir(string? viewerId, ManetteMessage etat, FluxE2E flux)
    {
        if (flux != FluxE2E.Manette || viewerId is null) return;
        if (!Disponible) return;
        var cle = (viewerId, etat.Index);
        IManetteVirtuelle? manette;
        lock (_verrou)
        {
            _manettes.TryGetValue(cle, out manette);
            if (!etat.Connectee)
            {
                if (manette is not null)
                {
                    _manettes.Remove(cle);
                    manette.Dispose();
                    _logger.LogInformation("Manette {Index} de {Viewer} débranchée.", etat.Index, viewerId);
                }
                return;
            }
            if (manette is null)
            {
                if (_inventaireXInput is { } inventaire)
                    _logger.LogInformation("Manettes XInput présentes avant branchement : {Inventaire}", inventaire());
                manette = _bus.Brancher(out var motif);
                if (manette is null)
                {
                    if (_refusJournalises.Add(viewerId))
                        _logger.LogWarning("Manette de {Viewer} non branchée : {Motif}", viewerId, motif);
                    return;
                }
                byte index = etat.Index;
                manette.Vibration += (fort, faible) => EmettreVibration(viewerId, index, fort, faible);
                manette.Diagnostic += (texte, panne) =>
                {
                    if (panne) _logger.LogWarning("Manette {Index} de {Viewer} : {Texte}", index, viewerId, texte);
                    else _logger.LogInformation("Manette {Index} de {Viewer} : {Texte}", index, viewerId, texte);
                };
                _manettes[cle] = manette;
                _logger.LogInformation("Manette {Index} de {Viewer} branchée.", etat.Index, viewerId);
            }
            if (!manette.Envoyer(etat))
                _logger.LogDebug("État de la manette {Index} de {Viewer} non appliqué.", etat.Index, viewerId);
        }
    }

    /// <summary>Remet au repos les manettes d'un contrôleur (relâchement général).</summary>
    public void Neutraliser(string? viewerId)
    {
        if (viewerId is null) return;
        lock (_verrou)
        {
            foreach (var ((viewer, index), manette) in _manettes)
            {
                if (viewer == viewerId)
                    manette.Envoyer(new ManetteMessage(index, true, 0, 0, 0, 0, 0, 0, 0));
            }
        }
    }

    /// <summary>Débranche les manettes d'un contrôleur parti.</summary>
    public void Fermer(string? viewerId)
    {
        if (viewerId is null) return;
        IManetteVirtuelle[] retirees;
        lock (_verrou)
        {
            var cles = _manettes.Keys.Where(c => c.Viewer == viewerId).ToArray();
            retirees = cles.Select(c => _manettes[c]).ToArray();
            foreach (var cle in cles) _manettes.Remove(cle);
            _refusJournalises.Remove(viewerId);
        }
        foreach (var manette in retirees) manette.Dispose();
    }

    public void FermerTout()
    {
        IManetteVirtuelle[] retirees;
        lock (_verrou)
        {
            retirees = [.. _manettes.Values];
            _manettes.Clear();
            _refusJournalises.Clear();
        }
        foreach (var manette in retirees) manette.Dispose();
        Vider();
    }

    private void EmettreVibration(string viewerId, byte index, byte fort, byte faible)
    {
        var trame = new VibrationManetteMessage(index, fort, faible).ToByteArray();
        _canaux.EnvoyerManette(viewerId, trame,
            paquet => _file.Writer.TryWrite(RoutingHeader.EncoderFiable(viewerId, paquet)));
    }

    public void Dispose() => FermerTout();
}
