/*
 * Host side of the file channel. Recevoir hands management requests to a background task and
 * passes every other message to the transfer engine. TraiterAsync runs one request through
 * OperationsFichiers or the engine and sends the result with the shared send delegate. Any
 * exception it catches becomes an error reply sent through Repondre. The cancellation source is
 * passed to every download, so Dispose cancels it before disposing the engine. Refuser is static
 * and answers for a machine whose file service is disabled, without needing an instance.
 */
using Microsoft.Extensions.Logging;
using RalneRo.Protocol;

namespace RalneRo.Controller.Client.Fichiers;

/// <summary>
/// Côté hôte des fichiers multiplexés sur la voie fichiers (v33) : dispatch des requêtes
/// (<see cref="RequeteFichiersMessage"/>), délégué au <see cref="MoteurTransferts"/> pour
/// les transferts, et application des gestions de fichiers (<see cref="OperationsFichiers"/>).
/// Les requêtes sont traitées hors du thread de lecture du canal : les opérations de
/// fichiers peuvent être lentes.
/// </summary>
public sealed class ServeurFichiers : IDisposable
{
    private readonly Action<DataMessage> _envoyer;
    private readonly ISystemeFichiers _fs;
    private readonly ILogger _logger;
    /// <summary>
    /// Its token is handed to each download started by TraiterAsync, so cancelling it in Dispose
    /// stops downloads that are still running.
    /// </summary>
    private readonly CancellationTokenSource _arret = new();
    private readonly MoteurTransferts _moteur;

    public ServeurFichiers(Action<DataMessage> envoyer, ISystemeFichiers fs, ILogger logger)
    {
        _envoyer = envoyer;
        _fs = fs;
        _logger = logger;
        // The engine gets the same send delegate and file system, so transfer frames and request
        // replies leave through one channel.
        _moteur = new MoteurTransferts(envoyer, fs, logger) { AccepteEnvoisDuPair = true };
    }

    /// <summary>Aiguille un message de la voie fichiers.</summary>
    public void Recevoir(DataMessage message)
    {
        switch (message)
        {
            case RequeteFichiersMessage requete:
                // The read thread returns at once, so requests may finish out of order; each reply
                // carries requete.Requete. TraiterAsync catches every exception, so the discarded
                // task does not fault.
                _ = Task.Run(() => TraiterAsync(requete));
                break;
            default:
                // Any message that is not a request, whatever its type, goes to the engine
                // unchanged.
                _moteur.Recevoir(message);
                break;
        }
    }

    /// <summary>Refuse une requête ou une annonce de transfert quand le service fichiers
    /// est désactivé sur cette machine.</summary>
    public static void Refuser(DataMessage message, Action<DataMessage> envoyer)
    {
        switch (message)
        {
            case RequeteFichiersMessage requete:
                // A request gets a Refuse status and an announcement gets a cancellation; any
                // other message type is dropped without a reply.
                envoyer(ReponseFichiersMessage.Echec(
                    requete.Requete, StatutFichiers.Refuse,
                    "Le transfert de fichiers est désactivé sur la machine distante (Paramètres → Sécurité)."));
                break;
            case AnnonceTransfertMessage annonce:
                envoyer(EtatTransfertFichiersMessage.Annulation(annonce.Transfert,
                    "Le transfert de fichiers est désactivé sur la machine distante (Paramètres → Sécurité)."));
                break;
        }
    }

    private async Task TraiterAsync(RequeteFichiersMessage requete)
    {
        try
        {
            switch (requete.Operation)
            {
                case OperationFichiers.Lister:
                {
                    // Pagine : la trame peut dépasser la limite de messages du canal.
                    var liste = OperationsFichiers.Lister(_fs, requete.Chemins[0]);
                    // Entries rejected by EntreeValide are removed before paging, and the pages
                    // are sent one after another on this task.
                    foreach (var page in ReponseFichiersMessage.Pages(
                        requete.Requete, liste.Chemin,
                        liste.Entrees.Where(ReponseFichiersMessage.EntreeValide).ToList(),
                        liste.Tronquee))
                        _envoyer(page);
                    break;
                }
                case OperationFichiers.CreerDossier:
                {
                    // Only Chemins[0] is read. An empty list throws outside the IOException path,
                    // so the generic handler answers it with Erreur.
                    var cree = OperationsFichiers.CreerDossier(_fs, requete.Chemins[0]);
                    _logger.LogInformation("Fichiers : dossier créé par le contrôleur : « {Chemin} ».", cree);
                    _envoyer(ReponseFichiersMessage.Reussite(requete.Requete, cree));
                    break;
                }
                case OperationFichiers.Supprimer:
                {
                    _logger.LogInformation("Fichiers : suppression demandée par le contrôleur : {Chemins}.",
                        string.Join(" ; ", requete.Chemins.Take(20)));
                    // This call tries every path before it throws one aggregated IOException, so
                    // the success reply with an empty path goes out only when nothing failed.
                    OperationsFichiers.Supprimer(_fs, requete.Chemins);
                    _envoyer(ReponseFichiersMessage.Reussite(requete.Requete, ""));
                    break;
                }
                case OperationFichiers.Renommer:
                {
                    // Chemins[1] is a bare name, not a path. The reply returns the canonical path
                    // that OperationsFichiers.Renommer builds.
                    var nouveauChemin = OperationsFichiers.Renommer(_fs, requete.Chemins[0], requete.Chemins[1]);
                    _logger.LogInformation("Fichiers : « {Ancien} » renommé « {Nouveau} » par le contrôleur.",
                        requete.Chemins[0], nouveauChemin);
                    _envoyer(ReponseFichiersMessage.Reussite(requete.Requete, nouveauChemin));
                    break;
                }
                case OperationFichiers.Telecharger:
                {
                    // L'hôte envoie les chemins demandés au contrôleur ; le bilan est journalisé
                    // à la fin du transfert.
                    _logger.LogInformation("Fichiers : téléchargement demandé par le contrôleur : {Chemins}.",
                        string.Join(" ; ", requete.Chemins.Take(20)));
                    // Bit test: any non-zero result of the mask enables compression, whatever
                    // other option bits are set.
                    var compression = (requete.Options & RequeteFichiersMessage.OptionCompression) != 0;
                    // No reply is sent here, because the engine emits the transfer messages
                    // itself. Awaiting the call lets the log record the final state and message.
                    var bilan = await _moteur.EnvoyerAsync(
                        requete.Requete, requete.Chemins, "",
                        ConflitFichier.GarderLesDeux, compression,
                        null, _arret.Token).ConfigureAwait(false);
                    _logger.LogInformation("Fichiers : téléchargement {Id:x8} {Etat}{Motif}.",
                        requete.Requete, bilan.Etat, bilan.Message is null ? "" : " (" + bilan.Message + ")");
                    break;
                }
            }
        }
        catch (IOException ex)
        {
            // These carry the readable reasons built by OperationsFichiers, so they are logged at
            // information level without a stack trace.
            _logger.LogInformation("Fichiers : requête {Operation} refusée : {Motif}", requete.Operation, ex.Message);
            Repondre(ReponseFichiersMessage.Echec(requete.Requete, StatutFichiers.Erreur, ex.Message));
        }
        catch (Exception ex)
        {
            // Unexpected failures are logged with the exception, and only its message is sent to
            // the peer.
            _logger.LogWarning(ex, "Fichiers : requête {Operation} en échec.", requete.Operation);
            Repondre(ReponseFichiersMessage.Echec(requete.Requete, StatutFichiers.Erreur, ex.Message));
        }
    }

    // Réponse d'échec : une erreur d'émission est seulement journalisée.
    private void Repondre(DataMessage message)
    {
        // Errors from sending are swallowed so that a failure on a closed channel cannot escape
        // from a catch block in TraiterAsync.
        try
        {
            _envoyer(message);
        }
        catch (Exception ex)
        {
            _logger.LogDebug("Fichiers : réponse non émise : {Motif}", ex.Message);
        }
    }

    public void Dispose()
    {
        // Cancel first so running downloads observe the token before the engine is disposed; the
        // source itself is disposed last.
        _arret.Cancel();
        _moteur.Dispose();
        _arret.Dispose();
    }
}
