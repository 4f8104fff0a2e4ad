using Microsoft.Extensions.Logging;
using RalneRo.Protocol;

namespace RalneRo.Controller.Client.Fichiers;

/// <summary>Le contrôlé a refusé ou abandonné l'opération ; le message est lisible tel quel.</summary>
public sealed class FichiersDistantsException(string message) : IOException(message);

/// <summary>
/// Accès au système de fichiers local branché sur le protocole de fichiers. Chaque opération
/// sort en tâche de fond : le système de fichiers peut bloquer (lecteur réseau endormi…) et
/// l'interface comme le canal du transfert ne doivent pas attendre.
/// </summary>
public sealed class SourceLocale(ISystemeFichiers fs) : ISourceFichiers
{
    /// <summary>Système de fichiers local servi.</summary>
    public ISystemeFichiers Systeme { get; } = fs;

    public Task<ListeDossier> ListerAsync(string chemin, CancellationToken ct = default)
        => Task.Run(() => OperationsFichiers.Lister(Systeme, chemin), ct);

    public Task<string> CreerDossierAsync(string chemin, CancellationToken ct = default)
        => Task.Run(() => OperationsFichiers.CreerDossier(Systeme, chemin), ct);

    public Task SupprimerAsync(IReadOnlyList<string> chemins, CancellationToken ct = default)
        => Task.Run(() => OperationsFichiers.Supprimer(Systeme, chemins), ct);

    public Task<string> RenommerAsync(string chemin, string nom, CancellationToken ct = default)
        => Task.Run(() => OperationsFichiers.Renommer(Systeme, chemin, nom), ct);
}

/// <summary>
/// Les opérations de l'explorateur contrôlé, exécutées par le contrôlé sur son réseau à lui.
/// L'état appartient au seul thread UI : le module le branche sur la session contrôleur et
/// y appelle aussi ces méthodes, de sorte que requêtes, réponses et transferts se succèdent
/// sans jamais s'entrelacer.
/// </summary>
/// <param name="envoyer">Remet un ordre ou un morceau au contrôlé.</param>
/// <param name="fs">Système de fichiers local, racines synthétiques comprises.</param>
/// <param name="logger">Journal local (refus, échecs de transfert).</param>
public sealed class ClientFichiers(Action<DataMessage> envoyer, ISystemeFichiers fs, ILogger logger) : ISourceFichiers, IDisposable
{
    private sealed class Demande
    {
        public string Chemin { get; set; } = "";
        public List<EntreeFichier> Entrees { get; } = [];
        public bool Tronquee { get; set; }
        public TaskCompletionSource<Demande> Fin { get; } = new(TaskCreationOptions.RunContinuationsAsynchronously);
    }

    private readonly Action<DataMessage> _envoyer = envoyer;
    private readonly ILogger _logger = logger;
    private readonly MoteurTransferts _moteur = new(envoyer, fs, logger);
    private readonly object _verrou = new();
    private readonly Dictionary<uint, Demande> _demandes = [];

    /// <summary>Délai accordé à une réponse du contrôlé avant de rendre la main.</summary>
    public TimeSpan DelaiRequete { get; init; } = TimeSpan.FromSeconds(30);

    /// <summary>Liste d'un dossier distant.</summary>
    public async Task<ListeDossier> ListerAsync(string chemin, CancellationToken ct = default)
    {
        var reponse = await DemanderAsync(OperationFichiers.Lister, [chemin], 0, ct).ConfigureAwait(false);
        return new ListeDossier(reponse.Chemin, reponse.Entrees, reponse.Tronquee);
    }

    public async Task<string> CreerDossierAsync(string chemin, CancellationToken ct = default)
        => (await DemanderAsync(OperationFichiers.CreerDossier, [chemin], 0, ct).ConfigureAwait(false)).Chemin;

    public async Task SupprimerAsync(IReadOnlyList<string> chemins, CancellationToken ct = default)
        => await DemanderAsync(OperationFichiers.Supprimer, chemins, 0, ct).ConfigureAwait(false);

    public async Task<string> RenommerAsync(string chemin, string nom, CancellationToken ct = default)
        => (await DemanderAsync(OperationFichiers.Renommer, [chemin, nom], 0, ct).ConfigureAwait(false)).Chemin;

    /// <summary>
    /// Tire les fichiers et dossiers distants dans un dossier local et rend le bilan du transfert.
    /// </summary>
    /// <remarks>
    /// La réception est armée avant l'envoi de la demande, pour qu'aucun morceau arrivé
    /// tôt ne soit perdu.
    /// </remarks>
    public Task<BilanTransfert> TelechargerAsync(
        IReadOnlyList<string> distants, string dossierLocal,
        ConflitFichier conflit, bool compression,
        IProgress<AvancementTransfert>? progres, CancellationToken ct)
    {
        var requete = NouvelId();
        var demande = _moteur.RecevoirDansAsync(requete, dossierLocal, conflit, progres, ct);
        try
        {
            _envoyer(RequeteFichiersMessage.Create(requete, OperationFichiers.Telecharger, distants,
                compression ? RequeteFichiersMessage.OptionCompression : (byte)0));
        }
        catch (Exception e) when (e is InvalidOperationException or ArgumentException)
        {
            // La demande échouée ne doit pas peser à vide sur la session.
            _moteur.AbandonnerAttente(requete, e is ArgumentException ? "Sélection impossible à transférer." : "Connexion à la machine distante perdue.");
        }
        return demande;
    }

    public Task<BilanTransfert> EnvoyerAsync(
        IReadOnlyList<string> locaux, string dossierDistant,
        ConflitFichier conflit, bool compression,
        IProgress<AvancementTransfert>? progres, CancellationToken ct)
        => _moteur.EnvoyerAsync(NouvelId(), locaux, dossierDistant, conflit, compression, progres, ct);

    public void Recevoir(DataMessage message)
    {
        if (message is not ReponseFichiersMessage reponse)
        {
            _moteur.Recevoir(message);
            return;
        }
        Demande? demande;
        lock (_verrou) { _demandes.TryGetValue(reponse.Requete, out demande); }
        if (demande is null)
        {
            // Aucune demande en cours : une erreur peut concerner un transfert du moteur.
            if (reponse.Statut != StatutFichiers.Ok)
            {
                _moteur.AbandonnerAttente(reponse.Requete, reponse.Message);
            }
            return;
        }
        if (reponse.Statut != StatutFichiers.Ok)
        {
            demande.Fin.TrySetException(new FichiersDistantsException(
                string.IsNullOrWhiteSpace(reponse.Message) ? "La machine distante a refusé l'opération." : reponse.Message));
            return;
        }
        // Les chemins canoniques du contrôlé remplacent ceux demandés ; la troncature est un ou.
        demande.Chemin = reponse.Chemin;
        demande.Entrees.AddRange(reponse.Entrees);
        demande.Tronquee |= (reponse.Drapeaux & ReponseFichiersMessage.DrapeauTronque) != 0;
        if (reponse.Derniere)
        {
            demande.Fin.TrySetResult(demande);
        }
    }

    private async Task<Demande> DemanderAsync(OperationFichiers operation, IReadOnlyList<string> chemins, byte options, CancellationToken ct)
    {
        var requete = NouvelId();
        var demande = new Demande();
        lock (_verrou) { _demandes[requete] = demande; }
        try
        {
            try
            {
                _envoyer(RequeteFichiersMessage.Create(requete, operation, chemins, options));
            }
            catch (InvalidOperationException)
            {
                throw new FichiersDistantsException("Connexion à la machine distante perdue.");
            }
            catch (ArgumentException)
            {
                throw new FichiersDistantsException("Chemin trop long ou invalide.");
            }
            try
            {
                return await demande.Fin.Task.WaitAsync(DelaiRequete, ct).ConfigureAwait(false);
            }
            catch (TimeoutException)
            {
                throw new FichiersDistantsException("La machine distante ne répond pas.");
            }
        }
        finally
        {
            lock (_verrou) { _demandes.Remove(requete); }
        }
    }

    private static uint NouvelId()
        => (uint)System.Security.Cryptography.RandomNumberGenerator.GetInt32(1, int.MaxValue);

    /// <summary>Le canal vers le contrôlé a disparu : plus rien ne viendra, inutile de patienter.</summary>
    public void Interrompre(string motif)
    {
        Demande[] aInterrompre;
        lock (_verrou) { aInterrompre = [.. _demandes.Values]; }
        foreach (var demande in aInterrompre)
        {
            demande.Fin.TrySetException(new FichiersDistantsException(motif));
        }
        _moteur.Interrompre(motif);
        _logger.LogDebug("Fichiers : session interrompue ({Motif}).", motif);
    }

    public void Dispose() => _moteur.Dispose();
}
