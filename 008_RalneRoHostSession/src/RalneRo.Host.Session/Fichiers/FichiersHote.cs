using Microsoft.Extensions.Logging;
using RalneRo.Controller.Client.Fichiers;
using RalneRo.Protocol;
using RalneRo.Protocol.E2E;

namespace RalneRo.Host.Session.Fichiers;

/// <summary>
/// Aiguille les messages du flux fichiers vers un service <c>ServeurFichiers</c> par observateur. Le
/// service n'existe que tant que le droit est accordé : à son retrait, tous les transferts sont
/// abandonnés net, et un observateur qui insiste reçoit <c>Refus</c> — sans rien créer, sans rien lire.
///
/// <para>Ce qui est propre à l'agent utilisateur reste dans <see cref="SystemeFichiersUtilisateur"/>,
/// passé en fabrique.</para>
/// </summary>
internal sealed class FichiersHote : IDisposable {
    private readonly Action<string, DataMessage> _emettre;
    private readonly Func<ISystemeFichiers> _fabrique;
    private readonly ILogger _logger;
    private readonly object _verrou = new();
    private readonly Dictionary<string, ServeurFichiers> _serveurs = new();
    /// <summary>
    /// Volatile because Definir and Recevoir can run on different threads, and a revocation must be
    /// seen at the next message without taking the lock.
    /// </summary>
    private volatile bool _autorise;

    public FichiersHote(Action<string, DataMessage> emettre, Func<ISystemeFichiers> fabrique, ILogger logger, bool autorise) {
        _emettre = emettre;
        _fabrique = fabrique;
        _logger = logger;
        _autorise = autorise;
    }

    public bool Autorise => _autorise;

    /// <remarks>Retirer le droit ferme aussitôt tous les services ouverts, donc leurs transferts.</remarks>
    public void Definir(bool autorise) {
        _autorise = autorise;
        // The flag is cleared before closing, so messages arriving during FermerTout are refused
        // instead of recreating a server.
        if (!autorise) FermerTout();
    }

    public void Recevoir(string viewerId, DataMessage message, FluxE2E flux) {
        // File messages are accepted only on the clipboard stream with a known viewer; anything
        // else is logged and dropped.
        if (flux != FluxE2E.PressePapiers || viewerId is null) {
            _logger.LogWarning("Fichiers : message 0x{Type:X2} hors du flux presse-papiers ou sans identité, ignoré.", (byte)message.Type);
            return;
        }
        if (!_autorise) {
            // Refus net, nommé : l'opérateur distant voit « refusé par le poste » plutôt que « délai de
            // réponse dépassé ». Les trames de données d'un transfert déjà ouvert, elles, sont ignorées
            // en silence : les refuser en rafale saturerait le lien pour rien.
            if (message is RequeteFichiersMessage or AnnonceTransfertMessage) {
                _logger.LogInformation("Fichiers : demande de {Viewer} refusée (transfert de fichiers désactivé).", viewerId);
                ServeurFichiers.Refuser(message, m => EmettreSansEchec(viewerId, m));
            }
            return;
        }

        ServeurFichiers serveur;
        lock (_verrou) {
            // One ServeurFichiers per viewer, created on its first message while allowed, each
            // with its own ISystemeFichiers from the factory.
            if (!_serveurs.TryGetValue(viewerId, out serveur!)) {
                serveur = new ServeurFichiers(m => _emettre(viewerId, m), _fabrique(), _logger);
                _serveurs[viewerId] = serveur;
            }
        }
        // Called outside the lock, so one viewer's transfer never blocks another viewer.
        serveur.Recevoir(message);
    }

    /// <summary>
    /// A refusal that cannot be sent is only logged at Debug level, so no exception reaches the
    /// receive path.
    /// </summary>
    private void EmettreSansEchec(string viewerId, DataMessage message) {
        try {
            _emettre(viewerId, message);
        } catch (Exception ex) { _logger.LogDebug("Fichiers : refus non émis : {Motif}", ex.Message); }
    }

    public void Fermer(string viewerId) {
        ServeurFichiers? serveur;
        lock (_verrou) _serveurs.Remove(viewerId, out serveur);
        // Disposed outside the lock; an unknown viewer is a no-op.
        serveur?.Dispose();
    }

    /// <remarks>Instantané sous verrou, arrêt hors verrou.</remarks>
    public void FermerTout() {
        ServeurFichiers[] tous;
        lock (_verrou) {
            // The map is emptied before disposal, so Fermer can no longer find these servers while
            // they shut down.
            tous = _serveurs.Values.ToArray();
            _serveurs.Clear();
        }
        foreach (var serveur in tous) serveur.Dispose();
    }

    public void Dispose() => FermerTout();
}
