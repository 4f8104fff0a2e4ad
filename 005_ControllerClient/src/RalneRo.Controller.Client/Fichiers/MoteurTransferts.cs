using System.Text;
using System.Threading.Channels;
using Microsoft.Extensions.Logging;
using RalneRo.Protocol;

namespace RalneRo.Controller.Client.Fichiers;

/// <summary>
/// Transferts de fichiers dans l'un et l'autre sens : suit les acquittements, le travail
/// restant, et détecte un pair qui se tait.
/// </summary>
public sealed class MoteurTransferts : IDisposable
{
    /// <summary>
    /// Les fichiers ne sont jamais écrits à leur destination avant d'être finis : un plantage
    /// ou un arrêt net laisse un fichier entier ou rien, jamais une image à moitié copiée.
    /// L'utilisateur le reconnaît à cette extension (fichier inutilisable tel quel).
    /// </summary>
    public const string SuffixePartiel = ".ralnero-partiel";

    /// <summary>
    /// Données au-delà desquelles l'émetteur attend l'acquittement du récepteur : une borne
    /// fixe, pour ne pas noyer sa mémoire ni le tube TCP dans une connexion lente.
    /// </summary>
    public long Fenetre { get; init; } = 8 * 1024 * 1024;

    /// <summary>Fréquence des acquittements renvoyés par le récepteur.</summary>
    public long PasAccuse { get; init; } = 1024 * 1024;

    /// <summary>Silence toléré avant de déclarer l'autre poste mort.</summary>
    public TimeSpan DelaiSilence { get; init; } = TimeSpan.FromSeconds(60);

    /// <summary>Nombre maximal de réceptions simultanées : au-delà, refus net côté émetteur.</summary>
    public int MaxReceptions { get; init; } = 4;

    /// <summary>Fréquence d'affichage de l'avancement.</summary>
    public TimeSpan IntervalleAvancement { get; init; } = TimeSpan.FromMilliseconds(100);

    private const int TailleMorceau = 256 * 1024;
    private const int MaxEntrees = 10000;
    private const int MaxChemin = 1024;
    private const long TailleDossier = -1;

    private readonly Action<DataMessage> _envoyer;
    private readonly ISystemeFichiers _fs;
    private readonly ILogger _logger;
    private readonly object _verrou = new();
    private readonly Dictionary<uint, Envoi> _envois = new();
    private readonly Dictionary<uint, Attente> _attentes = new();
    private readonly Dictionary<uint, Reception> _receptions = new();
    private bool _dispose;

    public MoteurTransferts(Action<DataMessage> envoyer, ISystemeFichiers fs, ILogger logger)
    {
        _envoyer = envoyer;
        _fs = fs;
        _logger = logger;
    }

    /// <summary>
    /// Vrai chez le pair qui accepte un envoi qu'il n'attendait pas : il passe alors par
    /// le même chemin de demande que les autres (avant d'écrire quoi que ce soit), avec le même
    /// seuil de réceptions simultanées. Faux : une annonce non sollicitée est refusée.
    /// </summary>
    public bool AccepteEnvoisDuPair { get; init; }

    // ------------------------------------------------------------------
    // Côté émetteur
    // ------------------------------------------------------------------

    /// <summary>
    /// Envoie les éléments sélectionnés sous l'id donné : annonce, attente de l'acceptation
    /// du récepteur, puis envoi des morceaux dans la fenêtre.
    /// </summary>
    public async Task<BilanTransfert> EnvoyerAsync(
        uint id,
        IReadOnlyList<string> sources,
        string destination,
        ConflitFichier conflit,
        bool compression,
        IProgress<AvancementTransfert>? progres,
        CancellationToken ct)
    {
        Collecte collecte;
        try
        {
            collecte = await Task.Run(() => Collecter(sources), ct).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            return BilanTransfert.Annulation("Transfert annulé.");
        }
        catch (Exception err) when (err is IOException or UnauthorizedAccessException
            or ArgumentException or InvalidOperationException)
        {
            return BilanTransfert.Echec($"Envoi : {err.Message}");
        }

        var envoi = new Envoi(id, collecte, progres, CancellationTokenSource.CreateLinkedTokenSource(ct), IntervalleAvancement);
        envoi.Avertissements.AddRange(collecte.Avertissements);
        lock (_verrou)
        {
            if (_dispose)
            {
                envoi.Jetons.Dispose();
                return BilanTransfert.Annulation("Session fermée.");
            }

            _envois[id] = envoi;
        }

        try
        {
            // Compté d'emblée : l'attente de l'acceptation ne doit pas tomber en délai
            // avant que le récepteur ait eu le temps de répondre.
            envoi.NoterActivite();
            Envoyer(new AnnonceTransfertMessage(id, conflit, compression ? (byte)1 : (byte)0, destination, collecte.Entrees));
            _logger.LogInformation(
                "Fichiers : envoi {Id:x8} annoncé, {N} élément(s) pour {Taille}, compression {compression}.",
                id, collecte.Entrees.Count, FormatTaille.Octets(collecte.Total),
                compression ? "active" : "inactive");
            envoi.Publier(forcer: true);

            // Le récepteur indique ce qu'il n'acceptera pas : s'il refuse tout ou ne répond
            // pas, on ne lit même pas les fichiers.
            var ignores = await AttendreAsync(envoi.Acceptation.Task, envoi).ConfigureAwait(false);
            envoi.Ignorer(ignores);
            if (ignores.Count > 0)
                _logger.LogInformation("Fichiers : {Id:x8} — refusé par l'autre poste pour {N} élément(s).",
                    id, ignores.Count);

            await PomperAsync(envoi, compression).ConfigureAwait(false);
            var bilanSource = await AttendreAsync(envoi.Fin.Task, envoi).ConfigureAwait(false);
            return bilanSource with
            {
                Avertissements = [.. envoi.Avertissements, .. bilanSource.Avertissements],
            };
        }
        catch (OperationCanceledException)
        {
            if (!ct.IsCancellationRequested && envoi.Fin.Task.IsCompletedSuccessfully)
                return envoi.Fin.Task.Result;
            var motif = ct.IsCancellationRequested ? "Transfert annulé." : "Transfert interrompu.";
            Envoyer(EtatTransfertFichiersMessage.Annulation(id, "Transfert annulé par l'autre poste."));
            _logger.LogInformation("Fichiers : envoi {Id:x8} interrompu ({Motif}).", id, motif);
            return BilanTransfert.Annulation(motif);
        }
        catch (TimeoutException err)
        {
            Envoyer(EtatTransfertFichiersMessage.Annulation(id, err.Message));
            _logger.LogWarning("Fichiers : envoi {Id:x8} interrompu : {Motif}", id, err.Message);
            return BilanTransfert.Echec(err.Message);
        }
        catch (Exception err) when (err is IOException or UnauthorizedAccessException or NotSupportedException)
        {
            Envoyer(EtatTransfertFichiersMessage.Annulation(id, err.Message));
            _logger.LogWarning("Fichiers : envoi {Id:x8} interrompu : {Motif}", id, err.Message);
            return BilanTransfert.Echec(err.Message);
        }
        finally
        {
            lock (_verrou)
                _envois.Remove(id);
            envoi.Jetons.Dispose();
        }
    }

    /// <summary>Attend une étape en vérifiant chaque seconde que le pair donne encore signe de vie.</summary>
    private async Task<T> AttendreAsync<T>(Task<T> etape, Envoi envoi)
    {
        while (true)
        {
            var bataille = await Task.WhenAny(etape, Task.Delay(TimeSpan.FromSeconds(1), envoi.Jetons.Token))
                .ConfigureAwait(false);
            if (ReferenceEquals(bataille, etape))
                return await etape.ConfigureAwait(false);

            envoi.Jetons.Token.ThrowIfCancellationRequested();
            if (Environment.TickCount64 - envoi.DerniereActivite > DelaiSilence.TotalMilliseconds)
                throw new TimeoutException("L'autre poste ne répond plus.");
        }
    }

    /// <summary>
    /// Lit les fichiers dans l'ordre, code chaque morceau, et respecte la fenêtre : on n'envoie
    /// jamais plus que ce qui a été acquitté par le récepteur, augmenté de <see cref="Fenetre"/>.
    /// </summary>
    private async Task PomperAsync(Envoi envoi, bool compression)
    {
        var tampon = new byte[TailleMorceau];
        var codeur = new CompressionMorceaux { Permise = compression };
        var ct = envoi.Jetons.Token;

        var entrees = envoi.Collecte.Entrees;
        int index = 0;
        while (index < entrees.Count)
        {
            var entree = entrees[index];
            if (entree.EstDossier || entree.Taille == 0 || envoi.EstIgnore(index))
            {
                index++;
                continue;
            }

            envoi.Courant = entree.Chemin;
            Stream flux;
            try
            {
                flux = _fs.OuvrirLecture(envoi.Collecte.Sources[index]);
            }
            catch (Exception err) when (err is IOException or UnauthorizedAccessException)
            {
                Envoyer(EtatTransfertFichiersMessage.Saute(envoi.Id, index, err.Message));
                envoi.Sauter(index, $"{entree.Chemin} : {err.Message}");
                index++;
                continue;
            }

            await using (flux.ConfigureAwait(false))
            {
                codeur.NouveauFichier(entree.Chemin);
                long position = 0;
                while (position < entree.Taille)
                {
                    await envoi.AttendreFenetreAsync(Fenetre, DelaiSilence).ConfigureAwait(false);

                    int voulu = (int)Math.Min(tampon.Length, entree.Taille - position);
                    int lu = await LireAsync(flux, tampon.AsMemory(0, voulu), ct).ConfigureAwait(false);
                    if (lu < voulu)
                        throw new IOException($"« {entree.Chemin} » a raccourci pendant l'envoi.");

                    var (codage, contenu) = codeur.Coder(tampon.AsMemory(0, lu));
                    Envoyer(new MorceauTransfertMessage(envoi.Id, (ushort)index, position, codage, lu, contenu.ToArray()));

                    position += lu;
                    envoi.NoterEnvoye(lu, contenu.Length);
                    envoi.Publier();
                }
            }

            envoi.FichierFini();
            index++;
        }

        envoi.Courant = null;
        envoi.Publier(forcer: true);
    }

    private static async Task<int> LireAsync(Stream flux, Memory<byte> tampon, CancellationToken ct)
    {
        int total = 0;
        while (total < tampon.Length)
        {
            int n = await flux.ReadAsync(tampon[total..], ct).ConfigureAwait(false);
            if (n == 0)
                break;
            total += n;
        }
        return total;
    }

    private sealed record Collecte(
        IReadOnlyList<FichierTransfere> Entrees,
        IReadOnlyList<string> Sources,
        IReadOnlyList<string> Avertissements)
    {
        public long Total { get; } = Entrees.Where(e => !e.EstDossier).Sum(e => e.Taille);
    }

    // Liens symboliques et jonctions : on ne suit pas leur contenu (une jonction
    // renvoie souvent vers C:\). On n'en transfère que le dossier vide, et on le signale.
    private const int Lien = 8;

    private Collecte Collecter(IReadOnlyList<string> sources)
    {
        var entrees = new List<FichierTransfere>();
        var chemins = new List<string>();
        var avertissements = new List<string>();
        var premiers = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        foreach (var source in sources)
        {
            var complet = _fs.Canonique(source);
            var nom = Path.GetFileName(complet.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar));
            if (string.IsNullOrEmpty(nom) || Path.GetPathRoot(complet) == complet)
                throw new InvalidOperationException($"« {source} » est un lecteur entier : ouvrez-le et sélectionnez son contenu.");

            var info = _fs.Info(complet)
                ?? throw new FileNotFoundException($"« {source} » n'existe plus.");

            if (!premiers.Add(nom))
            {
                avertissements.Add($"{nom} : deux éléments portent ce nom, un seul est transféré.");
                continue;
            }
            Ajouter(complet, nom, info, entrees, chemins, avertissements);
        }

        if (entrees.Count == 0)
            throw new InvalidOperationException("Rien à transférer.");
        if (entrees.Count > MaxEntrees)
            throw new InvalidOperationException($"Plus de {MaxEntrees:N0} éléments : transférez-les en plusieurs fois.");

        return new Collecte(entrees, chemins, avertissements);
    }

    private void Ajouter(
        string complet, string relatif, EntreeFichier info,
        List<FichierTransfere> entrees, List<string> chemins, List<string> avertissements)
    {
        if (entrees.Count > MaxEntrees)
            return;

        if (!FichierAnnonce.EstCheminSur(relatif) || Encoding.UTF8.GetByteCount(relatif) > MaxChemin)
        {
            avertissements.Add($"{relatif} : nom non transférable, ignoré.");
            return;
        }

        if (info.Genre == GenreEntreeFichier.Fichier)
        {
            entrees.Add(new FichierTransfere(relatif, info.Taille, info.ModifieMs));
            chemins.Add(complet);
            return;
        }

        entrees.Add(new FichierTransfere(relatif, TailleDossier, info.ModifieMs));
        chemins.Add(null!);

        if (((int)info.Drapeaux & Lien) != 0)
        {
            avertissements.Add($"{relatif} : lien ou jonction, son contenu n'est pas suivi.");
            return;
        }

        ListeDossier liste;
        try
        {
            liste = _fs.Lister(complet, MaxEntrees + 1);
        }
        catch (Exception err) when (err is IOException or UnauthorizedAccessException)
        {
            avertissements.Add($"{relatif} : contenu illisible ({err.Message}).");
            return;
        }

        foreach (var entree in liste.Entrees.OrderBy(e => e.Nom, StringComparer.OrdinalIgnoreCase))
            Ajouter(Path.Combine(complet, entree.Nom), $"{relatif}/{entree.Nom}", entree,
                entrees, chemins, avertissements);
    }

    // ------------------------------------------------------------------
    // Côté récepteur
    // ------------------------------------------------------------------

    /// <summary>
    /// Attend l'annonce du pair (mode de l'onglet Console) pour le transfert d'id donné.
    /// Le résultat tombe quand l'envoi est terminé ou annulé.
    /// </summary>
    public Task<BilanTransfert> RecevoirDansAsync(
        uint id,
        string dossier,
        ConflitFichier conflit,
        IProgress<AvancementTransfert>? progres,
        CancellationToken ct)
    {
        var attente = new Attente(dossier, conflit, progres, ct);
        lock (_verrou)
        {
            if (_dispose)
                return Task.FromResult(BilanTransfert.Annulation("Session fermée."));
            _attentes[id] = attente;
        }

        attente.Enregistrement = ct.Register(() =>
        {
            bool retire;
            lock (_verrou)
                retire = _attentes.Remove(id);
            if (retire)
            {
                Envoyer(EtatTransfertFichiersMessage.Annulation(id, "Transfert annulé par l'autre poste."));
                attente.Bilan.TrySetResult(BilanTransfert.Annulation("Transfert annulé."));
            }
        });

        return attente.Bilan.Task;
    }

    /// <summary>L'annonce ne viendra pas (pair parti.) : personne n'attend plus.</summary>
    public void AbandonnerAttente(uint id, string motif)
    {
        Attente? attente;
        lock (_verrou)
            _attentes.Remove(id, out attente);

        if (attente is not null)
        {
            attente.Enregistrement.Dispose();
            attente.Bilan.TrySetResult(BilanTransfert.Echec(motif));
        }
    }

    // ------------------------------------------------------------------
    // Dispatch des messages entrants
    // ------------------------------------------------------------------

    /// <summary>
    /// Aiguille un message de fichiers vers son transfert (id) et rend la main tout de suite :
    /// les traitements lents (écriture disque) se font hors du fil d'écoute.
    /// </summary>
    public void Recevoir(DataMessage message)
    {
        switch (message)
        {
            case AnnonceTransfertMessage annonce:
                RecevoirAnnonce(annonce);
                break;
            case MorceauTransfertMessage morceau:
            {
                Reception? reception;
                lock (_verrou)
                    _receptions.TryGetValue(morceau.Transfert, out reception);
                if (reception is not null)
                    reception.File.Writer.TryWrite(morceau);
                break;
            }
            case EtatTransfertFichiersMessage etat:
                RecevoirEtat(etat);
                break;
        }
    }

    /// <summary>
    /// Accepte le transfert : attente en cours (console) ou implicite (serveur). Il doit être
    /// enregistré avant de rendre la main au dispatcheur du canal, sans quoi un message suivant
    /// passe avant la boucle de réception et se perd.
    /// </summary>
    private void RecevoirAnnonce(AnnonceTransfertMessage annonce)
    {
        Attente? attente = null;
        string? refus = null;
        Reception? reception = null;

        lock (_verrou)
        {
            _attentes.Remove(annonce.Transfert, out attente);
            if (_dispose)
                refus = "Session fermée.";
            else if (_receptions.ContainsKey(annonce.Transfert))
                refus = "Transfert déjà en cours.";
            else if (attente is null && !AccepteEnvoisDuPair)
                refus = "Transfert non sollicité, refusé.";
            else if (_receptions.Count >= MaxReceptions)
                refus = "Trop de transferts simultanés : réessayez quand les autres seront finis.";
            else
            {
                var dossier = attente?.Dossier ?? annonce.Destination;
                var conflit = attente?.Conflit ?? annonce.Conflit;
                reception = new Reception(annonce, dossier, conflit,
                    attente?.Progres, CancellationTokenSource.CreateLinkedTokenSource(attente?.Jeton ?? CancellationToken.None),
                    attente?.Bilan);
                // Réservé tout de suite, avant le traitement lourd : le seuil tient compte
                // des annonces en cours de préparation, pas seulement des boucles actives.
                _receptions[annonce.Transfert] = reception;
            }
        }

        // L'annulation passe désormais par les jetons de la réception.
        attente?.Enregistrement.Dispose();

        if (refus is not null)
        {
            Envoyer(EtatTransfertFichiersMessage.Annulation(annonce.Transfert, refus));
            attente?.Bilan.TrySetResult(BilanTransfert.Echec(refus));
            return;
        }
        // Préparation (dossiers, vérification de place.) hors du fil d'écoute :
        // la création des fichiers peut prendre du temps.
        _ = Task.Run(() => RecevoirAsync(reception!));
    }

    private void RecevoirEtat(EtatTransfertFichiersMessage etat)
    {
        Envoi? envoi;
        Reception? reception;
        lock (_verrou)
        {
            _envois.TryGetValue(etat.Transfert, out envoi);
            _receptions.TryGetValue(etat.Transfert, out reception);
        }

        if (reception is not null && etat.Etat is EtatTransfertFichiers.Annule or EtatTransfertFichiers.ElementIgnore)
            reception.File.Writer.TryWrite(etat);

        if (etat.Etat == EtatTransfertFichiers.Annule && envoi is null && reception is null)
            AbandonnerAttente(etat.Transfert, string.IsNullOrWhiteSpace(etat.Message)
                ? "Transfert refusé par l'autre poste."
                : etat.Message);

        if (envoi is null)
            return;

        // Tout message du récepteur est un signe de vie.
        envoi.NoterActivite();

        switch (etat.Etat)
        {
            case EtatTransfertFichiers.Accepte:
                // Éléments ignorés côté récepteur, en une fois, avant le premier morceau.
                envoi.Acceptation.TrySetResult(etat.Ignores);
                break;
            case EtatTransfertFichiers.Recu:
                envoi.NoterAccuse(etat.Valeur);
                break;
            case EtatTransfertFichiers.Termine:
                envoi.Fin.TrySetResult(new BilanTransfert(EtatFinTransfert.Termine, null, []));
                break;
            case EtatTransfertFichiers.Annule:
                var motif = string.IsNullOrWhiteSpace(etat.Message) ? "Transfert interrompu par l'autre poste." : etat.Message;
                envoi.Fin.TrySetResult(new BilanTransfert(EtatFinTransfert.Erreur, motif, []));
                envoi.Acceptation.TrySetCanceled();
                envoi.Jetons.Cancel();
                break;
        }
    }

    // ------------------------------------------------------------------
    // Boucle de réception
    // ------------------------------------------------------------------

    private async Task RecevoirAsync(Reception reception)
    {
        var id = reception.Annonce.Transfert;
        BilanTransfert bilan;

        try
        {
            try
            {
                Preparer(reception);
                Envoyer(new EtatTransfertFichiersMessage(id, EtatTransfertFichiers.Accepte, 0, "", reception.IgnoresLocaux));
                _logger.LogInformation("Fichiers : réception {Id:x8} de {N} élément(s) ({Taille}) dans « {Dossier} ».",
                    id, reception.Annonce.Entrees.Count, FormatTaille.Octets(reception.Total), reception.Dossier);

                reception.Publier(forcer: true);
                reception.AvancerVersProchainFichier();

                bilan = await BoucleReceptionAsync(reception).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                Envoyer(EtatTransfertFichiersMessage.Annulation(id, "Transfert annulé par l'autre poste."));
                bilan = BilanTransfert.Annulation("Transfert annulé.");
            }
            catch (Exception err) when (err is IOException or UnauthorizedAccessException
                or InvalidDataException or ArgumentException or NotSupportedException or TimeoutException)
            {
                _logger.LogWarning("Fichiers : réception {Id:x8} interrompue : {Motif}", id, err.Message);
                Envoyer(EtatTransfertFichiersMessage.Annulation(id, err.Message));
                bilan = BilanTransfert.Echec(err.Message);
            }
        }
        finally
        {
            // Un fichier resté partiel n'a pas de place à destination : on l'efface.
            reception.FermerPartiel(_fs, effacer: true);
            lock (_verrou)
                _receptions.Remove(id);
            reception.Jetons.Dispose();
        }

        bilan = bilan with { Avertissements = [.. reception.Avertissements, .. bilan.Avertissements] };
        if (bilan.Etat == EtatFinTransfert.Termine)
            _logger.LogInformation("Fichiers : réception {Id:x8} terminée ({N} avertissement(s)).",
                id, bilan.Avertissements.Count);
        reception.Bilan?.TrySetResult(bilan);
    }

    /// <summary>
    /// Un morceau doit venir dans l'ordre exact (fichier, position) : pas de couture, pas de
    /// fichier permuté en silence. Le décodage est fait au moment de l'écriture, le morceau
    /// n'est pas conservé.
    /// </summary>
    private async Task<BilanTransfert> BoucleReceptionAsync(Reception reception)
    {
        var id = reception.Annonce.Transfert;
        var tampon = new byte[TailleMorceau];
        var ct = reception.Jetons.Token;

        while (!reception.Complete)
        {
            DataMessage message;
            using (var delai = CancellationTokenSource.CreateLinkedTokenSource(ct))
            {
                delai.CancelAfter(DelaiSilence);
                try
                {
                    message = await reception.File.Reader.ReadAsync(delai.Token).ConfigureAwait(false);
                }
                catch (OperationCanceledException) when (!ct.IsCancellationRequested)
                {
                    throw new TimeoutException("L'autre poste n'envoie plus rien.");
                }
            }

            switch (message)
            {
                case MorceauTransfertMessage morceau:
                {
                    var index = morceau.Index;
                    if (index != reception.Index || morceau.Position != reception.Position)
                        throw new InvalidDataException($"Morceau hors séquence (élément {index} à {morceau.Position}, attendu {reception.Index} à {reception.Position}).");

                    var entree = reception.Annonce.Entrees[index];
                    if (morceau.Position + morceau.TailleBrute > entree.Taille)
                        throw new InvalidDataException("Morceau au-delà de la taille annoncée.");

                    var n = CompressionMorceaux.Decoder(morceau, tampon);
                    reception.Ecrire(_fs, tampon.AsSpan(0, n));

                    if (reception.Position == entree.Taille)
                    {
                        reception.FinirFichier(_fs);
                        DaterSansEchec(reception.Cibles[index], entree.ModifieMs);
                        reception.AvancerVersProchainFichier();
                    }

                    if (reception.Recus - reception.DernierAccuse >= PasAccuse)
                    {
                        reception.DernierAccuse = reception.Recus;
                        Envoyer(EtatTransfertFichiersMessage.Simple(id, EtatTransfertFichiers.Recu, reception.Recus));
                    }
                    reception.Publier();
                    break;
                }
                case EtatTransfertFichiersMessage { Etat: EtatTransfertFichiers.Annule } erreur:
                    return new BilanTransfert(EtatFinTransfert.Erreur,
                        string.IsNullOrWhiteSpace(erreur.Message) ? "Transfert interrompu par l'autre poste." : erreur.Message, []);
                case EtatTransfertFichiersMessage { Etat: EtatTransfertFichiers.ElementIgnore } saute:
                    if (saute.Valeur != reception.Index || reception.Position != 0)
                        throw new InvalidDataException($"Élément sauté hors séquence ({saute.Valeur}, attendu {reception.Index}).");
                    reception.Sauter($"{reception.Annonce.Entrees[reception.Index].Chemin} : {saute.Message} (illisible sur l'autre poste)");
                    reception.AvancerVersProchainFichier();
                    break;
            }
        }

        Envoyer(EtatTransfertFichiersMessage.Simple(id, EtatTransfertFichiers.Termine, reception.Recus));
        reception.Publier(forcer: true);
        return new BilanTransfert(EtatFinTransfert.Termine, null, []);
    }

    /// <summary>
    /// Crée l'arbre des dossiers, choisit la destination de chaque élément de niveau 1 (conflit,
    /// nom libre.) et vérifie la place. Les éléments ignorés sont notés pour l'écriture.
    /// </summary>
    private void Preparer(Reception reception)
    {
        if (string.IsNullOrWhiteSpace(reception.Dossier))
            throw new ArgumentException("Aucun dossier de destination.");

        var racine = _fs.Canonique(reception.Dossier);
        var racineInfo = _fs.Info(racine);
        if (racineInfo is null || !racineInfo.EstConteneur)
            throw new DirectoryNotFoundException($"Le dossier de destination « {reception.Dossier} » n'existe pas.");
        reception.Racine = racine;

        if (_fs.EspaceLibre(racine) is { } libre && libre < reception.Annonce.TailleTotale)
            throw new IOException($"Espace insuffisant à destination : {FormatTaille.Octets(libre)} libres pour {FormatTaille.Octets(reception.Annonce.TailleTotale)}.");

        // Un seul choix par élément de niveau 1 : tout son sous-arbre suit le même nom.
        var resolus = new Dictionary<string, string?>(StringComparer.OrdinalIgnoreCase);
        var ignores = new List<ushort>();
        var entrees = reception.Annonce.Entrees;
        var premiers = new HashSet<string>(
            entrees.Where(e => e.EstDossier && !e.Chemin.Contains('/')).Select(e => e.Chemin),
            StringComparer.OrdinalIgnoreCase);

        for (int index = 0; index < entrees.Count; index++)
        {
            var entree = entrees[index];
            var slash = entree.Chemin.IndexOf('/');
            var premier = slash < 0 ? entree.Chemin : entree.Chemin[..slash];

            if (!resolus.TryGetValue(premier, out var choix))
            {
                choix = ResoudrePremierNiveau(reception, racine, premier, premiers.Contains(premier));
                resolus[premier] = choix;
            }
            if (choix is null)
            {
                ignores.Add((ushort)index);
                continue;
            }

            var relatif = slash < 0 ? choix : choix + entree.Chemin[slash..];
            var cible = Cible(racine, relatif);
            reception.Cibles[index] = cible;

            if (entree.EstDossier)
            {
                _fs.CreerDossier(cible);
                continue;
            }

            var existe = _fs.Info(cible);
            if (existe is not null && reception.Conflit == ConflitFichier.Ignorer)
            {
                ignores.Add((ushort)index);
                reception.Avertissements.Add($"{entree.Chemin} : déjà présent, conservé.");
                continue;
            }
            if (existe is not null && existe.EstConteneur)
                throw new IOException($"« {relatif} » existe déjà à destination sous forme de dossier.");

            // Un fichier vide n'a pas de morceau pour le créer.
            if (entree.Taille == 0)
            {
                _fs.CreerEcriture(cible).Dispose();
                DaterSansEchec(cible, entree.ModifieMs);
            }
        }

        reception.IgnoresLocaux = ignores;
        reception.Ignorer(ignores);
    }

    /// <summary>
    /// Le nom choisi pour un élément de niveau 1, ou <c>null</c> s'il est ignoré.
    /// Un dossier de même nature est fusionné ; sinon on renomme : fondre un dossier
    /// dans un fichier de même nom mélangerait deux éléments qui n'ont rien à voir.
    /// </summary>
    private string? ResoudrePremierNiveau(Reception reception, string dossier, string nom, bool estDossier)
    {
        var existe = _fs.Info(Cible(dossier, nom));
        if (existe is null)
            return nom;

        var memeNature = existe.EstConteneur == estDossier;
        if (reception.Conflit == ConflitFichier.Ignorer && !(estDossier && memeNature))
        {
            reception.Avertissements.Add($"{nom} : déjà présent, conservé.");
            return null;
        }
        if (reception.Conflit != ConflitFichier.GarderLesDeux && memeNature)
            return nom;

        var libre = NomLibre(dossier, nom);
        if (reception.Conflit != ConflitFichier.GarderLesDeux)
            reception.Avertissements.Add($"{nom} : un élément d'une autre nature porte ce nom, reçu sous « {libre} ».");
        return libre;
    }

    /// <summary>Le nom libre voulu : « Nom (2).ext », puis (3) .</summary>
    private string NomLibre(string dossier, string nom)
    {
        var extension = Path.GetExtension(nom);
        var racine = extension.Length > 0 && extension.Length < nom.Length
            ? nom[..^extension.Length]
            : nom;
        if (extension.Length == nom.Length)
            extension = "";

        for (int i = 2; i < 10000; i++)
        {
            var essai = $"{racine} ({i}){extension}";
            if (_fs.Info(Cible(dossier, essai)) is null)
                return essai;
        }
        throw new IOException($"Aucun nom libre pour « {nom} ».");
    }

    private void DaterSansEchec(string chemin, long modifieMs)
    {
        if (modifieMs <= 0)
            return;
        try
        {
            _fs.DefinirModification(chemin, DateTimeOffset.FromUnixTimeMilliseconds(modifieMs).UtcDateTime);
        }
        catch (Exception err) when (err is IOException or UnauthorizedAccessException or ArgumentOutOfRangeException)
        {
            // Date irrécupérable : le fichier, lui, est bien reçu.
        }
    }

    /// <summary>
    /// Vérifie qu'un chemin reçu reste bien sous la racine de destination : la destination
    /// est choisie par l'utilisateur, le nom ne doit pas en sortir par un « .. » ou un
    /// chemin absolu. La comparaison ignore la casse sous Windows seulement, et ne lit rien sur le disque.
    /// </summary>
    private static string Cible(string racine, string relatif)
    {
        var complet = Path.GetFullPath(Path.Combine(racine, relatif.Replace('/', Path.DirectorySeparatorChar)));
        var racineComplete = Path.GetFullPath(racine).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
        if (!complet.StartsWith(racineComplete, OperatingSystem.IsWindows()
                ? StringComparison.OrdinalIgnoreCase
                : StringComparison.Ordinal))
            throw new InvalidDataException($"Chemin hors du dossier de destination : « {relatif} ».");
        return complet;
    }

    private void Envoyer(DataMessage message)
    {
        // Le canal peut tomber entre deux traitements : ce n'est pas à eux de faire retomber.
        try { _envoyer(message); }
        catch (Exception err)
        {
            _logger.LogDebug("Fichiers : message 0x{Type:X2} non émis : {Motif}", (byte)message.Type, err.Message);
        }
    }

    /// <summary>Abandon de toutes les utilisations du moteur (canal fermé.).</summary>
    public void Interrompre(string motif)
    {
        Envoi[] envois;
        Reception[] receptions;
        Attente[] attentes;
        lock (_verrou)
        {
            envois = _envois.Values.ToArray();
            receptions = _receptions.Values.ToArray();
            attentes = _attentes.Values.ToArray();
            _attentes.Clear();
        }

        foreach (var envoi in envois)
        {
            envoi.Fin.TrySetResult(BilanTransfert.Echec(motif));
            envoi.Acceptation.TrySetCanceled();
            AnnulerSansEchec(envoi.Jetons);
        }
        foreach (var reception in receptions)
        {
            reception.File.Writer.TryWrite(EtatTransfertFichiersMessage.Annulation(reception.Annonce.Transfert, motif));
        }
        foreach (var attente in attentes)
        {
            attente.Enregistrement.Dispose();
            attente.Bilan.TrySetResult(BilanTransfert.Echec(motif));
        }
    }

    private static void AnnulerSansEchec(CancellationTokenSource cts)
    {
        try { cts.Cancel(); }
        catch (ObjectDisposedException) { }
    }

    public void Dispose()
    {
        lock (_verrou)
            _dispose = true;
        Interrompre("Session fermée.");
    }

    /// <summary>Mise à jour de l'avancement, limitée en fréquence.</summary>
    private abstract class Suivi
    {
        private readonly IProgress<AvancementTransfert>? _progres;
        private readonly TimeSpan _intervalle;
        private long _derniere;

        protected Suivi(IProgress<AvancementTransfert>? progres, TimeSpan intervalle)
        {
            _progres = progres;
            _intervalle = intervalle;
        }

        public void Publier(bool forcer = false)
        {
            if (_progres is null)
                return;

            long maintenant = Environment.TickCount64;
            if (!forcer && maintenant - Interlocked.Read(ref _derniere) < _intervalle.TotalMilliseconds)
                return;

            Interlocked.Exchange(ref _derniere, maintenant);
            _progres.Report(Instantane());
        }

        public abstract AvancementTransfert Instantane();
    }

    /// <summary>
    /// L'acquittement est reçu sur la boucle de lecture du canal : la boucle d'envoi attend
    /// un sémaphore, et doit pouvoir repartir sans jamais bloquer le reste du dispatcheur.
    /// </summary>
    private sealed class Envoi : Suivi
    {
        private readonly SemaphoreSlim _accuse = new(0, int.MaxValue);
        private readonly HashSet<int> _ignores = [];
        private long _envoye;
        private long _emis;
        private long _acquitte;
        private long _total;
        private int _fichiers;
        private int _fichiersFaits;
        private long _derniereActivite;

        public Envoi(uint id, Collecte collecte, IProgress<AvancementTransfert>? progres,
            CancellationTokenSource jetons, TimeSpan intervalle) : base(progres, intervalle)
        {
            Id = id;
            Collecte = collecte;
            Jetons = jetons;
            _total = collecte.Total;
            _fichiers = collecte.Entrees.Count(e => !e.EstDossier);
        }

        public uint Id { get; }
        public Collecte Collecte { get; }
        public string? Courant { get; set; }
        public List<string> Avertissements { get; } = [];
        public CancellationTokenSource Jetons { get; }
        public TaskCompletionSource<IReadOnlyList<ushort>> Acceptation { get; } = new(TaskCreationOptions.RunContinuationsAsynchronously);
        public TaskCompletionSource<BilanTransfert> Fin { get; } = new(TaskCreationOptions.RunContinuationsAsynchronously);

        /// <summary>Dernier signe de vie du transfert (message du récepteur ou morceau envoyé).</summary>
        public long DerniereActivite => Interlocked.Read(ref _derniereActivite);

        public void NoterActivite() => Interlocked.Exchange(ref _derniereActivite, Environment.TickCount64);

        public bool EstIgnore(int index) => _ignores.Contains(index);

        public void Ignorer(IReadOnlyList<ushort> ignores)
        {
            foreach (var index in ignores)
            {
                if (index >= Collecte.Entrees.Count || !_ignores.Add(index) || Collecte.Entrees[index].EstDossier)
                    continue;
                _total -= Collecte.Entrees[index].Taille;
                _fichiers--;
            }
        }

        public void Sauter(int index, string avertissement)
        {
            Avertissements.Add(avertissement);
            Interlocked.Add(ref _total, -Collecte.Entrees[index].Taille);
            Interlocked.Decrement(ref _fichiers);
        }

        public void FichierFini() => Interlocked.Increment(ref _fichiersFaits);

        public void NoterEnvoye(int brut, int emis)
        {
            Interlocked.Add(ref _envoye, brut);
            Interlocked.Add(ref _emis, emis);
            NoterActivite();
        }

        public void NoterAccuse(long octets)
        {
            if (octets <= Interlocked.Read(ref _acquitte))
                return;
            Interlocked.Exchange(ref _acquitte, octets);
            _accuse.Release();
        }

        /// <summary>
        /// Attend qu'il y ait une fenêtre libre. Le sémaphore est libéré par le dispatcheur ;
        /// l'annulation doit aussi débloquer cette attente.
        /// </summary>
        public async Task AttendreFenetreAsync(long fenetre, TimeSpan delai)
        {
            while (Interlocked.Read(ref _envoye) - Interlocked.Read(ref _acquitte) >= fenetre)
            {
                if (!await _accuse.WaitAsync(delai, Jetons.Token).ConfigureAwait(false))
                    throw new TimeoutException("L'autre poste n'acquitte plus la réception.");
            }
            Jetons.Token.ThrowIfCancellationRequested();
        }

        public override AvancementTransfert Instantane()
        {
            // Les fichiers vides non ignorés n'ont aucun morceau à envoyer : comptés d'emblée.
            var vides = Collecte.Entrees.Where((e, i) => !e.EstDossier && e.Taille == 0 && !_ignores.Contains(i)).Count();
            return new AvancementTransfert(
                Interlocked.Read(ref _total),
                Interlocked.Read(ref _envoye),
                _fichiers,
                Math.Min(_fichiers, _fichiersFaits + vides),
                Courant,
                Interlocked.Read(ref _emis));
        }
    }

    private sealed class Attente
    {
        public Attente(string dossier, ConflitFichier conflit,
            IProgress<AvancementTransfert>? progres, CancellationToken jeton)
        {
            Dossier = dossier;
            Conflit = conflit;
            Progres = progres;
            Jeton = jeton;
        }

        public string Dossier { get; }
        public ConflitFichier Conflit { get; }
        public IProgress<AvancementTransfert>? Progres { get; }
        public CancellationToken Jeton { get; }
        public TaskCompletionSource<BilanTransfert> Bilan { get; } = new(TaskCreationOptions.RunContinuationsAsynchronously);
        public CancellationTokenRegistration Enregistrement { get; set; }
    }

    private sealed class Reception : Suivi
    {
        private Stream? _flux;
        private string? _partiel;
        private long _total;
        private int _fichiers;
        private int _fichiersFaits;
        private readonly HashSet<int> _ignores = [];

        public Reception(AnnonceTransfertMessage annonce, string dossier,
            ConflitFichier conflit, IProgress<AvancementTransfert>? progres,
            CancellationTokenSource jetons, TaskCompletionSource<BilanTransfert>? bilan)
            : base(progres, TimeSpan.FromMilliseconds(100))
        {
            Annonce = annonce;
            Dossier = dossier;
            Conflit = conflit;
            Jetons = jetons;
            Bilan = bilan;
            Cibles = new string[annonce.Entrees.Count];
            _total = annonce.TailleTotale;
            _fichiers = annonce.Entrees.Count(e => !e.EstDossier);
        }

        public AnnonceTransfertMessage Annonce { get; }
        public string Dossier { get; }
        public ConflitFichier Conflit { get; }
        public CancellationTokenSource Jetons { get; }
        public TaskCompletionSource<BilanTransfert>? Bilan { get; }
        // Préparation des destinations.
        public string Racine { get; set; } = "";
        public string[] Cibles { get; }
        public long Position { get; private set; }
        public long Recus { get; private set; }
        public long DernierAccuse { get; set; }
        public IReadOnlyList<ushort> IgnoresLocaux { get; set; } = [];
        public Channel<DataMessage> File { get; } = Channel.CreateUnbounded<DataMessage>(
            new UnboundedChannelOptions { SingleReader = true });
        public List<string> Avertissements { get; } = [];
        public int Index { get; private set; } = -1;
        public long Total => _total;
        public bool Complete => Index >= Annonce.Entrees.Count;

        public void Ignorer(IReadOnlyList<ushort> ignores)
        {
            foreach (var index in ignores)
            {
                if (!_ignores.Add(index) || Annonce.Entrees[index].EstDossier)
                    continue;
                _total -= Annonce.Entrees[index].Taille;
                _fichiers--;
            }
        }

        /// <summary>Sauté ne touche pas le flux : pas de fichier partiel à effacer.</summary>
        public void Sauter(string avertissement)
        {
            Avertissements.Add(avertissement);
            _total -= Annonce.Entrees[Index].Taille;
            _fichiers--;
        }

        public void AvancerVersProchainFichier()
        {
            Position = 0;
            do
            {
                Index++;
                // Les fichiers vides non ignorés n'ont pas de morceau à recevoir :
                // on les compte comme faits au passage.
                if (Index < Annonce.Entrees.Count && !Annonce.Entrees[Index].EstDossier
                    && Annonce.Entrees[Index].Taille == 0 && !_ignores.Contains(Index))
                    _fichiersFaits++;
            }
            while (Index < Annonce.Entrees.Count
                   && (Annonce.Entrees[Index].EstDossier || Annonce.Entrees[Index].Taille == 0
                       || _ignores.Contains(Index)));
        }

        public void Ecrire(ISystemeFichiers fs, ReadOnlySpan<byte> donnees)
        {
            if (_flux is null)
            {
                _partiel = Cibles[Index] + SuffixePartiel;
                _flux = fs.CreerEcriture(_partiel);
            }
            _flux.Write(donnees);
            Position += donnees.Length;
            Recus += donnees.Length;
        }

        /// <summary>
        /// Le fichier complet prend sa place d'un coup : jamais de fichier partiel sous le nom final.
        /// </summary>
        public void FinirFichier(ISystemeFichiers fs)
        {
            _flux?.Dispose();
            _flux = null;
            fs.Deplacer(_partiel!, Cibles[Index], true);
            _partiel = null;
            _fichiersFaits++;
        }

        /// <summary>Annulation ou abandon de flux en plein fichier : on efface ce qui traîne.</summary>
        public void FermerPartiel(ISystemeFichiers fs, bool effacer)
        {
            try { _flux?.Dispose(); }
            catch (IOException) { }
            _flux = null;
            if (effacer && _partiel is not null)
            {
                try { fs.Supprimer(_partiel); }
                catch (Exception err) when (err is IOException or UnauthorizedAccessException) { }
            }
            _partiel = null;
        }

        public override AvancementTransfert Instantane()
            => new(
                _total,
                Recus,
                _fichiers,
                Math.Min(_fichiers, _fichiersFaits),
                Index >= 0 && Index < Annonce.Entrees.Count ? Annonce.Entrees[Index].Chemin : null,
                0);
    }
}
