namespace RalneRo.Controller.Client.PressePapiers;

using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text;
using RalneRo.Protocol;
using Microsoft.Extensions.Logging;

/// <summary>
/// Presse-papiers partagé le temps d'une session : texte, images et fichiers. Les fichiers dépendent
/// de la licence ; chaque envoi se termine par un accusé de l'autre poste.
/// </summary>
public sealed partial class SessionPressePapiers : IDisposable
{
    /// <summary>Copie en cours d'envoi, limitée par une fenêtre d'octets non acquittés.</summary>
    private sealed class Envoi
    {
        private readonly CancellationTokenSource _cts = new();
        private readonly SemaphoreSlim _accuse = new(0);
        private long _envoye, _acquitte;
        private long _derniereActivite;

        public Envoi(uint id, IReadOnlyList<FichierAnnonce> entrees, IReadOnlyList<string> sources, long total)
        {
            Id = id;
            // Continuations run asynchronously, so a waiter never resumes inline on the thread
            // that completes the send, such as the one handling the peer's state message.
            Fin = new(TaskCreationOptions.RunContinuationsAsynchronously);
            // Activity starts at construction, so the silence watch measures from the moment the
            // send was created.
            _derniereActivite = Environment.TickCount64;
            Entrees = entrees;
            Sources = sources;
            Total = total;
        }

        public uint Id { get; }

        /// <summary>Vrai quand l'envoi répond à une demande de collage du pair.</summary>
        public bool ParCollage { get; init; }

        /// <summary>Liste des chemins d'origine de l'envoi.</summary>
        public IReadOnlyList<string>? Chemins { get; init; }

        /// <summary>Achevée une fois l'envoi abouti ou interrompu.</summary>
        public TaskCompletionSource<bool> Fin { get; }

        /// <summary>Instant (tick) du dernier mouvement constaté sur cet envoi.</summary>
        public long DerniereActivite => Interlocked.Read(ref _derniereActivite);

        /// <summary>Un acquittement ou un morceau vient d'être constaté.</summary>
        public void NoterActivite() => Interlocked.Exchange(ref _derniereActivite, Environment.TickCount64);

        public IReadOnlyList<FichierAnnonce> Entrees { get; }

        public IReadOnlyList<string> Sources { get; }

        public long Total { get; }

        public CancellationToken Jeton => _cts.Token;

        public void NoterEnvoye(int octets) => Interlocked.Add(ref _envoye, octets);

        public long Envoye => Interlocked.Read(ref _envoye);

        public void NoterAccuse(long octets)
        {
            NoterActivite();
            // Acknowledgements carry a cumulative byte count. Only a larger count moves the window
            // and wakes the sender. A stale or repeated one only refreshes activity.
            if (octets > Interlocked.Read(ref _acquitte))
            {
                Interlocked.Exchange(ref _acquitte, octets);
                _ = _accuse.Release();
            }
        }

        /// <summary>Attend un acquittement tant que la fenêtre des octets en vol est pleine.</summary>
        public async Task AttendreFenetreAsync(long fenetre)
        {
            // The loop rechecks the window after each wake-up, because releases can pile up on the
            // semaphore. Example: with a window of 8 MiB, 8 MiB sent and 0 acknowledged, sending
            // waits.
            while (Interlocked.Read(ref _envoye) - Interlocked.Read(ref _acquitte) >= fenetre)
            {
                // Sixty seconds without a new acknowledgement throws an IOException.
                // PompeEnvoiAsync catches it, reports the error to the peer and closes the send.
                if (!await _accuse.WaitAsync(TimeSpan.FromSeconds(60), _cts.Token))
                {
                    throw new IOException("L'autre poste n'acquitte plus la réception.");
                }
            }
            // Cancellation is also checked when the window was never full, so a cancelled send
            // stops before its next read.
            _cts.Token.ThrowIfCancellationRequested();
        }

        public void Annuler()
        {
            try { _cts.Cancel(); } catch (ObjectDisposedException) { }
        }
    }

    /// <summary>Réception en cours : le dossier cible, les octets attendus et le fichier en écriture.</summary>
    private sealed class Reception(PressePapiersFichiersMessage annonce, string racine, long total)
    {
        private FileStream? _flux;
        /// <summary>
        /// The index is -1 until the first AvancerVersProchainFichier, so Complet is false right
        /// after construction.
        /// </summary>
        private int _index = -1;
        private long _position;

        public PressePapiersFichiersMessage Annonce { get; } = annonce;

        public string Racine { get; } = racine;

        public long Total { get; } = total;

        public long Recus { get; private set; }

        public long DernierAccuse { get; set; }

        public bool Complet => _index >= Annonce.Entrees.Count;

        /// <summary>Passe au fichier suivant et avance jusqu'au prochain élément qui porte des octets.</summary>
        public void AvancerVersProchainFichier()
        {
            _flux?.Dispose();
            _flux = null;
            _position = 0;
            // Folders and empty files carry no chunks and are skipped. Example: entries [folder,
            // empty file, 10-byte file] take the index from -1 to 2.
            do
            {
                _index++;
            } while (_index < Annonce.Entrees.Count && (Annonce.Entrees[_index].EstDossier || Annonce.Entrees[_index].Taille == 0));
        }

        public void Ecrire(MorceauFichierMessage morceau, string cible)
        {
            // Chunks must arrive strictly in order. A gap, duplicate or reordered chunk, or any
            // chunk after completion, is refused before anything is written.
            if (Complet || morceau.Index != _index || morceau.Position != _position)
            {
                throw new InvalidDataException($"Morceau hors séquence (fichier {morceau.Index} à {morceau.Position}, attendu {_index} à {_position}).");
            }
            long tailleAnnoncee = Annonce.Entrees[_index].Taille;
            // Data past the announced size is refused before writing, so a file never grows beyond
            // what the announcement promised.
            if (_position + morceau.Donnees.Length > tailleAnnoncee)
            {
                throw new InvalidDataException("Morceau au-delà de la taille annoncée.");
            }
            // The file is opened on its first chunk. FileMode.Create truncates the empty file made
            // at announcement.
            _flux ??= new FileStream(cible, FileMode.Create, FileAccess.Write, FileShare.Read);
            _flux.Write(morceau.Donnees);
            _position += morceau.Donnees.Length;
            Recus += morceau.Donnees.Length;
            // The last chunk of the last data file advances past the end, which makes Complet
            // true.
            if (_position == tailleAnnoncee)
            {
                AvancerVersProchainFichier();
            }
        }

        public void Fermer()
        {
            _flux?.Dispose();
            _flux = null;
        }
    }

    /// <summary>
    /// This is static and shared by every session. It holds the full paths of receptions in
    /// progress so that PurgerReception, even one called from another session, never deletes a
    /// folder still being written.
    /// </summary>
    private static readonly ConcurrentDictionary<string, byte> RacinesActives = new(StringComparer.OrdinalIgnoreCase);

    private readonly Action<DataMessage> _envoyer;
    private readonly IDepotPressePapiers _depot;
    private readonly string _dossierReception;
    private readonly ILogger _logger;
    private readonly object _verrou = new();
    private Envoi? _envoi;
    private Reception? _reception;
    /// <summary>
    /// Fichiers copiés ici qui attendent la demande du pair avant de partir.
    /// </summary>
    private IReadOnlyList<string>? _fichiersEnAttente;

    /// <summary>Texte proposé au collage différé.</summary>
    private string? _texteEnAttente;

    /// <summary>Mode différé du texte : le pair tire le texte à son collage.</summary>
    private bool _texteDiffere;

    /// <summary>Attente du texte réclamé par une offre reçue.</summary>
    private TaskCompletionSource<string?>? _texteAttendu;

    /// <summary>Mode différé des fichiers : les fichiers ne partent que sur demande du pair.</summary>
    private bool _collageDiffere;
    private uint _offreEmise;
    private uint _offreRecue;

    /// <summary>Attente du collage différé, résolue quand la réception aboutit ou tombe à l'eau.</summary>
    private TaskCompletionSource<IReadOnlyList<string>?>? _renduAttendu;

    // Dernier texte reçu du pair, pour ne pas lui renvoyer la copie qu'il vient de poser.
    private string? _dernierTexteRecu;

    /// <summary>
    /// Empreinte de la dernière image reçue, pour ne pas renvoyer au pair l'image qu'il vient de poser.
    /// </summary>
    private byte[]? _derniereImageRecue;

    /// <summary>Le pair gère-t-il les images ? Sinon, aucune image n'est envoyée.</summary>
    private bool _imagesPair;

    private bool _dispose;

    // Instant du dernier mouvement de la réception, pour mesurer le silence du pair pendant un collage.
    private long _derniereActiviteReception = Environment.TickCount64;

    /// <summary>Taille maximale d'un envoi de fichiers.</summary>
    public long TailleMaxTransfert { get; init; } = 2L * 1024 * 1024 * 1024;

    /// <summary>Octets envoyés tant qu'aucun acquittement n'est revenu.</summary>
    public long Fenetre { get; init; } = 8L * 1024 * 1024;

    /// <summary>Vrai quand la licence accorde aussi le presse-papiers des fichiers.</summary>
    public bool FichiersPermis { get; init; } = true;

    /// <summary>Silence côté pair qui fait considérer un envoi ou un collage comme perdu.</summary>
    public TimeSpan DelaiSilenceCollage { get; init; } = TimeSpan.FromSeconds(20);

    /// <summary>Attente maximale d'une réception pendant le rendu différé de Windows.</summary>
    public TimeSpan DelaiRenduMax { get; init; } = TimeSpan.FromSeconds(25);

    /// <summary>Un acquittement tous les 1 Mo reçus.</summary>
    public long PasAccuse { get; init; } = 1024L * 1024;

    /// <summary>Intervalle mini entre deux affichages de progression.</summary>
    public TimeSpan IntervalleProgression { get; init; } = TimeSpan.FromMilliseconds(150);

    /// <summary>Indique si le pair gère les images.</summary>
    public void DefinirImages(bool gere)
    {
        lock (_verrou) { _imagesPair = gere; }
    }

    /// <param name="envoyer">Émission d'un message vers le pair.</param>
    /// <param name="depot">Dépôt local de ce qui est reçu du poste distant.</param>
    /// <param name="dossierReception">Dossier temporaire de réception des fichiers.</param>
    public SessionPressePapiers(Action<DataMessage> envoyer, IDepotPressePapiers depot, string dossierReception, ILogger logger)
    {
        _envoyer = envoyer;
        _depot = depot;
        _dossierReception = dossierReception;
        _logger = logger;
    }

    /// <summary>
    /// Vrai quand les fichiers copiés ici attendent la demande du pair au lieu de partir aussitôt.
    /// </summary>
    public bool FichiersAuCollage { get; init; }

    /// <summary>
    /// Message pour l'utilisateur et sa gravité : 0 information, 1 avertissement, 2 erreur.
    /// </summary>
    public event Action<string, int>? Notification;

    /// <summary>
    /// Avancement d'une copie, pour la barre de la vue.
    /// </summary>
    public event Action<ProgressionCopie>? Progression;

    /// <summary>
    /// Abandonne côté local la copie identifiée : l'envoi en cours ou la réception partielle portant
    /// ce numéro. Le dossier de réception est purgé, l'autre poste prévenu, la progression passe à
    /// Annule. Sans effet si la copie est déjà close ou d'un numéro périmé.
    /// </summary>
    public void AnnulerTransfert(uint transfert)
    {
        Envoi? envoi;
        bool reception;
        lock (_verrou)
        {
            // Both lookups are done under the lock and the actions outside it, because they send
            // messages and raise events.
            envoi = _envoi?.Id == transfert ? _envoi : null;
            reception = _reception?.Annonce.Transfert == transfert;
        }
        if (envoi is not null)
        {
            // The peer is told before Clore sets Fin to false.
            Envoyer(new EtatTransfertMessage(envoi.Id, EtatTransfert.Annule, 0));
            Clore(envoi);
            Publier(envoi, EtatCopie.Annule, "Copie annulée.");
            return;
        }
        if (reception)
        {
            AbandonnerReception(signaler: true, etat: EtatCopie.Annule, message: "Copie annulée.");
        }
    }

    /// <summary>Avancement d'un envoi, mesuré aux octets envoyés.</summary>
    private void Publier(Envoi envoi, EtatCopie etat, string? message = null, bool forcer = true)
    {
        // A finished copy shows its full total, whatever was counted so far.
        Publier(new ProgressionCopie(envoi.Id, SensCopie.Envoi, Libelle(envoi.Entrees), envoi.Total,
            etat == EtatCopie.Termine ? envoi.Total : envoi.Envoye, etat, message), forcer);
    }

    /// <summary>Avancement d'une réception, mesuré aux octets reçus.</summary>
    private void Publier(Reception reception, EtatCopie etat, string? message = null, bool forcer = true)
    {
        Publier(new ProgressionCopie(reception.Annonce.Transfert, SensCopie.Reception, Libelle(reception.Annonce.Entrees),
            reception.Total, etat == EtatCopie.Termine ? reception.Total : reception.Recus, etat, message), forcer);
    }

    /// <summary>
    /// Sans <paramref name="forcer"/>, les affichages trop proches du précédent sont abandonnés.
    /// </summary>
    private void Publier(ProgressionCopie progression, bool forcer)
    {
        // Unforced updates are dropped when they come within IntervalleProgression of the last
        // one, or when another thread won the CompareExchange. Example with 150 ms: after an
        // update at t=1000, one at 1100 is dropped and one at 1160 is shown.
        long maintenant = Environment.TickCount64;
        if (!forcer)
        {
            long precedent = Interlocked.Read(ref _derniereProgressionTicks);
            if (maintenant - precedent < (long)IntervalleProgression.TotalMilliseconds
                || Interlocked.CompareExchange(ref _derniereProgressionTicks, maintenant, precedent) != precedent)
            {
                return;
            }
        }
        else
        {
            // A forced update is always shown and restarts the interval.
            Interlocked.Exchange(ref _derniereProgressionTicks, maintenant);
        }
        try
        {
            // A failing handler is only logged, so it never breaks the send pump that publishes
            // progress.
            Progression?.Invoke(progression);
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "Affichage de la progression impossible.");
        }
    }

    // Instant de la dernière progression publiée.
    private long _derniereProgressionTicks;

    /// <summary>
    /// Partage le contenu copié. Les fichiers ne partent que si la licence les permet ; une image ne
    /// part que si le pair les gère.
    /// </summary>
    public void Partager(ContenuPressePapiers contenu)
    {
        switch (contenu)
        {
            case TexteCopie texte:
                // Only one kind of copy is pending at a time, so a new copy withdraws the pending
                // one of another kind.
                OublierFichiersEnAttente();
                PartagerTexte(texte.Valeur);
                break;
            case FichiersCopies fichiers:
                OublierTexteEnAttente();
                PartagerFichiers(fichiers.Chemins);
                break;
            case ImageCopiee image:
                OublierFichiersEnAttente();
                OublierTexteEnAttente();
                PartagerImage(image.Png);
                break;
        }
    }

    /// <summary>Envoie l'image au pair, sauf si elle vient de lui ou si le pair ne gère pas les images.</summary>
    private void PartagerImage(byte[] png)
    {
        // Of the invalid images, only oversized ones trigger a notice. Others are dropped
        // silently.
        if (!PressePapiersImageMessage.EstPngValide(png))
        {
            if (png.Length > ProtocolLimits.MaxPressePapiersImageBytes)
            {
                Notifier("Image copiée trop volumineuse pour le presse-papiers partagé ("
                    + Taille(png.Length) + ").", 1);
            }
            return;
        }
        // Hashed outside the lock so a large image does not hold _verrou.
        byte[] empreinte = SHA256.HashData(png);
        lock (_verrou)
        {
            if (_dispose || !_imagesPair)
            {
                return;
            }
            if (_derniereImageRecue is not null && empreinte.AsSpan().SequenceEqual(_derniereImageRecue))
            {
                // Le pair vient de poser cette image : on ne la lui renvoie pas.
                return;
            }
            // Cleared so that the same image copied again later is sent.
            _derniereImageRecue = null;
        }
        _logger.LogInformation("Presse-papiers : image copiée envoyée au pair ({Taille}).", Taille(png.Length));
        Envoyer(PressePapiersImageMessage.Png(png));
    }

    private void PartagerTexte(string texte)
    {
        // Empty text (0 bytes) or text over the UTF-8 byte limit is not shared.
        int octets = Encoding.UTF8.GetByteCount(texte);
        if (octets < 1 || octets > ProtocolLimits.MaxPressePapiersTexteBytes)
        {
            return;
        }
        lock (_verrou)
        {
            if (_dispose)
            {
                return;
            }
            if (texte == _dernierTexteRecu)
            {
                // Le pair vient de poser ce texte : on ne le lui renvoie pas.
                return;
            }
            // Cleared so that the same text copied again later is sent.
            _dernierTexteRecu = null;
            if (_texteDiffere)
            {
                _texteEnAttente = texte;
            }
        }
        // Read again under the lock: in deferred mode only an offer is announced.
        if (TexteEnAttente)
        {
            AnnoncerOffre();
            return;
        }
        Envoyer(PressePapiersTexteMessage.Create(texte));
    }

    /// <summary>
    /// Bascule entre l'envoi immédiat du texte copié et sa mise en attente du collage. Les copies
    /// prises en mode différé sont servies sur demande du pair ; quitter ce mode envoie la copie en
    /// attente comme une copie ordinaire.
    /// </summary>
    public void DefinirTexteDiffere(bool gere)
    {
        string? aEnvoyer = null;
        lock (_verrou)
        {
            if (_texteDiffere == gere)
            {
                return;
            }
            _texteDiffere = gere;
            if (gere || _texteEnAttente is null)
            {
                return;
            }
            aEnvoyer = _texteEnAttente;
            _texteEnAttente = null;
            // The text is sent directly, so the offer number no longer applies.
            _offreEmise = 0;
        }
        Envoyer(PressePapiersTexteMessage.Create(aEnvoyer));
    }

    /// <summary>Vrai si un texte copié attend le collage du pair.</summary>
    public bool TexteEnAttente
    {
        get { lock (_verrou) { return _texteEnAttente is not null; } }
    }

    /// <summary>
    /// Retire un texte en attente devenu caduc ; une offre vide retire l'offre déjà annoncée.
    /// </summary>
    private void OublierTexteEnAttente()
    {
        uint offre;
        lock (_verrou)
        {
            if (_texteEnAttente is null)
            {
                return;
            }
            _texteEnAttente = null;
            offre = _offreEmise;
            _offreEmise = 0;
        }
        if (offre != 0)
        {
            Envoyer(new EtatTransfertMessage(offre, EtatTransfert.Disponible, 0));
        }
    }

    private void PartagerFichiers(IReadOnlyList<string> chemins)
    {
        if (!FichiersPermis)
        {
            Notifier("Le transfert de fichiers n'est pas compris dans votre licence RalneRo.", 1);
            return;
        }
        bool differe;
        lock (_verrou)
        {
            if (_dispose)
            {
                return;
            }
            // Either the fixed setting FichiersAuCollage or the mode switched at run time defers
            // the files.
            differe = FichiersAuCollage || _collageDiffere;
            if (differe)
            {
                // The list is copied into a new instance on every copy. The ReferenceEquals checks
                // in EnvoyerFichiersEnAttenteAsync rely on this identity to tell whether a later
                // copy has replaced the pending list.
                _fichiersEnAttente = [.. chemins];
            }
        }
        if (differe)
        {
            // Seule l'offre part : les fichiers restent des chemins tant que le pair ne les réclame pas.
            AnnoncerOffre();
            return;
        }
        DemarrerEnvoi(chemins);
    }

    /// <summary>
    /// Bascule la mise en attente des fichiers copiés ici jusqu'à la demande du pair. Activer l'attente
    /// annonce l'offre ; la désactiver envoie aussitôt les fichiers en attente, sauf en collage
    /// automatique.
    /// </summary>
    public void DefinirCollageDiffere(bool gere)
    {
        IReadOnlyList<string>? aEnvoyer = null;
        lock (_verrou)
        {
            if (_collageDiffere == gere)
            {
                return;
            }
            _collageDiffere = gere;
            if (!gere)
            {
                _offreEmise = 0;
                // With FichiersAuCollage the files stay deferred, so they remain pending.
                if (FichiersAuCollage || _fichiersEnAttente is not { Count: > 0 })
                {
                    return;
                }
                aEnvoyer = _fichiersEnAttente;
                _fichiersEnAttente = null;
            }
        }
        if (aEnvoyer is not null)
        {
            DemarrerEnvoi(aEnvoyer);
            return;
        }
        // Reached only when deferral is turned on. It returns without a message if nothing is
        // pending.
        AnnoncerOffre();
    }

    /// <summary>
    /// Annonce au pair qu'une copie attend son collage. Un texte en attente passe avant les fichiers.
    /// </summary>
    private void AnnoncerOffre()
    {
        uint offre;
        long elements;
        lock (_verrou)
        {
            if (_dispose)
            {
                return;
            }
            // Text takes precedence over files. The count is -1 for a text offer and the number of
            // entries for a file offer. On receipt, 0 or less means the offer is withdrawn.
            if (_texteDiffere && _texteEnAttente is not null)
            {
                elements = -1;
            }
            else if (_collageDiffere && _fichiersEnAttente is { Count: > 0 } fichiers)
            {
                elements = fichiers.Count;
            }
            else
            {
                return;
            }
            // Numéro aléatoire et jamais nul plutôt qu'un compteur.
            offre = (uint)RandomNumberGenerator.GetInt32(1, int.MaxValue);
            _offreEmise = offre;
        }
        Envoyer(new EtatTransfertMessage(offre, EtatTransfert.Disponible, elements));
    }

    private void OublierFichiersEnAttente()
    {
        uint offre;
        lock (_verrou)
        {
            if (_fichiersEnAttente is null)
            {
                return;
            }
            _fichiersEnAttente = null;
            offre = _offreEmise;
            _offreEmise = 0;
        }
        if (offre != 0)
        {
            // Une offre vide retire l'offre exposée chez l'autre poste.
            Envoyer(new EtatTransfertMessage(offre, EtatTransfert.Disponible, 0));
        }
    }

    /// <summary>Vrai si des fichiers copiés ici attendent le collage du pair.</summary>
    public bool FichiersEnAttente
    {
        get
        {
            lock (_verrou)
            {
                return _fichiersEnAttente is { Count: > 0 };
            }
        }
    }

    /// <summary>
    /// Envoie les fichiers copiés ici qui attendent la demande du pair. Un envoi déjà lancé par un
    /// collage pour la même liste est réutilisé.
    /// </summary>
    /// <returns>Vrai quand l'autre poste a confirmé la réception.</returns>
    public Task<bool> EnvoyerFichiersEnAttenteAsync()
    {
        IReadOnlyList<string>? chemins;
        lock (_verrou)
        {
            if (_envoi is { ParCollage: true } transfert && ReferenceEquals(transfert.Chemins, _fichiersEnAttente))
            {
                // Un collage a déjà réclamé cette liste : on attend le même envoi plutôt que d'en
                // lancer un second.
                return transfert.Fin.Task;
            }
            chemins = _fichiersEnAttente;
        }
        if (chemins is not { Count: > 0 })
        {
            return Task.FromResult(false);
        }
        // Returns null when nothing could be collected, when limits are exceeded, or when the
        // session is disposed.
        var envoi = DemarrerEnvoi(chemins, parCollage: true);
        if (envoi is null)
        {
            // Rien à envoyer : la liste en attente est abandonnée.
            lock (_verrou)
            {
                // The list is dropped only if no newer copy replaced it meanwhile.
                if (ReferenceEquals(_fichiersEnAttente, chemins))
                {
                    _fichiersEnAttente = null;
                    _offreEmise = 0;
                }
            }
            return Task.FromResult(false);
        }
        // The silence watch applies only to sends triggered by a paste.
        _ = SurveillerSilenceAsync(envoi);
        // La liste n'est oubliée qu'une fois la réception confirmée par l'autre poste.
        return envoi.Fin.Task.ContinueWith(
            t =>
            {
                if (t.Result)
                {
                    lock (_verrou)
                    {
                        // The list is forgotten only if it is still the pending one.
                        if (ReferenceEquals(_fichiersEnAttente, chemins))
                        {
                            _fichiersEnAttente = null;
                            _offreEmise = 0;
                        }
                    }
                }
                return t.Result;
            },
            CancellationToken.None,
            TaskContinuationOptions.ExecuteSynchronously,
            TaskScheduler.Default);
    }

    /// <summary>Retire un envoi qui ne répond plus côté pair.</summary>
    private async Task SurveillerSilenceAsync(Envoi envoi)
    {
        while (!envoi.Fin.Task.IsCompleted)
        {
            _ = await Task.WhenAny(envoi.Fin.Task, Task.Delay(TimeSpan.FromMilliseconds(250))).ConfigureAwait(false);
            // Polled every 250 ms. With the default of 20 s, a send with no chunk or
            // acknowledgement for 20 s is cancelled. Clore sets Fin, which ends the loop.
            if (!envoi.Fin.Task.IsCompleted && Environment.TickCount64 - envoi.DerniereActivite > DelaiSilenceCollage.TotalMilliseconds)
            {
                Envoyer(new EtatTransfertMessage(envoi.Id, EtatTransfert.Annule, 1));
                Notifier("L'autre poste ne répond pas : son presse-papiers partagé est peut-être désactivé.", 2);
                Clore(envoi);
                Publier(envoi, EtatCopie.Erreur, "L'autre poste ne répond pas.");
            }
        }
    }

    private Envoi? DemarrerEnvoi(IReadOnlyList<string> chemins, bool parCollage = false)
    {
        var entrees = new List<FichierAnnonce>();
        var sources = new List<string?>();
        foreach (string chemin in chemins)
        {
            // Trailing separators are trimmed so that a path like "dir\" yields the name "dir"
            // rather than an empty one.
            Collecter(chemin, Path.GetFileName(chemin.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar)), entrees, sources);
        }
        if (entrees.Count == 0)
        {
            return null;
        }
        // Folders carry a size of -1 and are left out of the total.
        long total = entrees.Where(static e => !e.EstDossier).Sum(static e => e.Taille);
        if (entrees.Count > ProtocolLimits.MaxFichiersParTransfert || total > TailleMaxTransfert)
        {
            Notifier($"Copie de fichiers non partagée : {entrees.Count} éléments, {Taille(total)} " +
                $"(limite {ProtocolLimits.MaxFichiersParTransfert} éléments, {Taille(TailleMaxTransfert)}).", 1);
            return null;
        }
        // Never 0, like the offer numbers.
        uint id = (uint)RandomNumberGenerator.GetInt32(1, int.MaxValue);
        // Sources runs parallel to entrees, with null for folders. PompeEnvoiAsync reads
        // Sources[index] only for entries that are files.
        var envoi = new Envoi(id, entrees, sources!, total) { ParCollage = parCollage, Chemins = chemins };
        Envoi? precedent;
        lock (_verrou)
        {
            if (_dispose)
            {
                return null;
            }
            // The swap happens under the lock. The previous send is cancelled outside it, so no
            // message is sent while holding _verrou.
            precedent = _envoi;
            _envoi = envoi;
        }
        if (precedent is not null)
        {
            // Un nouvel envoi remplace celui en cours : le précédent est abandonné net.
            precedent.Annuler();
            precedent.Fin.TrySetResult(false);
            Envoyer(new EtatTransfertMessage(precedent.Id, EtatTransfert.Annule, 0));
            Publier(precedent, EtatCopie.Annule, "Remplacée par une nouvelle copie.");
        }
        // Activity is refreshed so that the silence watch starts counting from this announcement.
        envoi.NoterActivite();
        // The announcement goes out before the pump starts, so the peer sets up its reception
        // before the first chunk arrives.
        Envoyer(PressePapiersFichiersMessage.Create(id, entrees));
        Notifier($"Envoi de {Libelle(entrees)} ({Taille(total)}) vers l'autre poste…", 0);
        Publier(envoi, EtatCopie.EnCours);
        _ = Task.Run(() => PompeEnvoiAsync(envoi));
        return envoi;
    }

    private static void Collecter(string source, string relatif, List<FichierAnnonce> entrees, List<string?> sources)
    {
        if (!FichierAnnonce.EstCheminSur(relatif))
        {
            return;
        }
        try
        {
            if (Directory.Exists(source))
            {
                entrees.Add(new FichierAnnonce(relatif, -1));
                sources.Add(null);
                // Sorted for a stable order. Each folder entry comes before its children. The peer
                // uses this index order when it checks chunks.
                foreach (string enfant in Directory.EnumerateFileSystemEntries(source).Order(StringComparer.OrdinalIgnoreCase))
                {
                    // Relative paths always use '/'. The receiving side converts them in Cible.
                    Collecter(enfant, relatif + "/" + Path.GetFileName(enfant), entrees, sources);
                    // The list can exceed the limit by one entry. That is what makes DemarrerEnvoi
                    // refuse the copy.
                    if (entrees.Count > ProtocolLimits.MaxFichiersParTransfert)
                    {
                        // Assez pour refuser l'envoi : pas besoin de parcourir davantage.
                        return;
                    }
                }
            }
            else if (File.Exists(source))
            {
                // The size is fixed at collection time. A file that grows later is sent only up to
                // this size, and one that shrinks makes the send fail.
                entrees.Add(new FichierAnnonce(relatif, new FileInfo(source).Length));
                sources.Add(source);
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Élément disparu ou protégé : ignoré, le reste part quand même.
        }
    }

    private async Task PompeEnvoiAsync(Envoi envoi)
    {
        try
        {
            var tampon = new byte[ProtocolLimits.MaxMorceauFichierBytes];
            for (int index = 0; index < envoi.Entrees.Count; index++)
            {
                FichierAnnonce entree = envoi.Entrees[index];
                if (entree.EstDossier || entree.Taille == 0)
                {
                    continue;
                }
                // FileShare.ReadWrite lets other programs keep the file open. A buffer size of 1
                // disables FileStream's own buffering.
                await using var flux = new FileStream(envoi.Sources[index]!, FileMode.Open, FileAccess.Read, FileShare.ReadWrite, 1, useAsync: true);
                long position = 0;
                while (position < entree.Taille)
                {
                    // Nothing is read while the unacknowledged bytes fill the window.
                    await envoi.AttendreFenetreAsync(Fenetre);
                    // Each read is capped at the announced bytes left for this file.
                    int lu = await flux.ReadAsync(tampon.AsMemory(0, (int)Math.Min(tampon.Length, entree.Taille - position)), envoi.Jeton);
                    if (lu == 0)
                    {
                        throw new IOException($"« {entree.Chemin} » a raccourci pendant l'envoi.");
                    }
                    // Copié de suite : le tampon sert à la lecture suivante.
                    Envoyer(new MorceauFichierMessage(envoi.Id, (ushort)index, position, tampon[..lu]));
                    position += lu;
                    envoi.NoterEnvoye(lu);
                    envoi.NoterActivite();
                    Publier(envoi, EtatCopie.EnCours, forcer: false);
                }
            }
            // L'envoi n'est clos que sur l'accusé « Enregistré » de l'autre poste.
        }
        catch (OperationCanceledException)
        {
            // Envoi annulé : rien d'autre à faire.
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Envoi de fichiers {Id:x8} interrompu.", envoi.Id);
            // The peer is told the send failed, then the send is closed and the local progress
            // shows the error.
            Envoyer(new EtatTransfertMessage(envoi.Id, EtatTransfert.Annule, 1));
            Notifier("Envoi des fichiers interrompu : " + ex.Message, 2);
            Clore(envoi);
            Publier(envoi, EtatCopie.Erreur, ex.Message);
        }
    }

    private void Clore(Envoi envoi)
    {
        lock (_verrou)
        {
            // Only the current send is detached, so closing an old send never clears its newer
            // replacement.
            if (ReferenceEquals(_envoi, envoi))
            {
                _envoi = null;
            }
        }
        envoi.Annuler();
        // This has no effect when Fin is already set, for instance to true by a completed send.
        envoi.Fin.TrySetResult(false);
    }

    /// <summary>Message de presse-papiers reçu : texte, image, annonce de fichiers, morceau ou état.</summary>
    public void Recevoir(DataMessage message)
    {
        switch (message)
        {
            case PressePapiersTexteMessage texte:
                TaskCompletionSource<string?>? enAttente;
                lock (_verrou)
                {
                    // Recorded so that PartagerTexte does not send this same text back to the
                    // peer.
                    _dernierTexteRecu = texte.Texte;
                    // Collage différé en cours : ce texte répond à sa demande.
                    enAttente = _texteAttendu;
                    _texteAttendu = null;
                }
                // If no paste is waiting, or the wait already timed out and TrySetResult fails,
                // the text goes to the clipboard as an ordinary copy.
                if (enAttente is not null && enAttente.TrySetResult(texte.Texte))
                {
                    break;
                }
                _depot.DeposerTexte(texte.Texte);
                break;
            case PressePapiersFichiersMessage annonce:
                RecevoirAnnonce(annonce);
                break;
            case MorceauFichierMessage morceau:
                RecevoirMorceau(morceau);
                break;
            case EtatTransfertMessage etat:
                RecevoirEtat(etat);
                break;
            case PressePapiersImageMessage image:
                // Image déposée seulement si la couche hôte sait le faire ; son empreinte évite de la
                // renvoyer au pair.
                if (_depot is IDepotImages depotImages && depotImages.ImagesDisponibles)
                {
                    lock (_verrou)
                    {
                        // The hash is recorded only for images actually placed in the clipboard.
                        _derniereImageRecue = SHA256.HashData(image.Donnees);
                        // Le dernier texte reçu n'est plus le contenu du presse-papiers.
                        _dernierTexteRecu = null;
                    }
                    _logger.LogInformation("Presse-papiers : image reçue du pair ({Taille}).", Taille(image.Donnees.Length));
                    depotImages.DeposerImage(image.Donnees);
                }
                break;
        }
    }

    private void RecevoirAnnonce(PressePapiersFichiersMessage annonce)
    {
        // Une réception inachevée est remplacée par la nouvelle annonce, sans faire échouer le
        // collage en attente.
        AbandonnerReception(signaler: true, echouerRendu: false);
        // The silence timer restarts with each announcement.
        Volatile.Write(ref _derniereActiviteReception, Environment.TickCount64);
        if (!FichiersPermis)
        {
            Envoyer(new EtatTransfertMessage(annonce.Transfert, EtatTransfert.Annule, 2));
            Notifier("Fichiers refusés : le transfert de fichiers n'est pas compris dans votre licence RalneRo.", 1);
            return;
        }
        long total = annonce.TailleTotale;
        if (total > TailleMaxTransfert)
        {
            Envoyer(new EtatTransfertMessage(annonce.Transfert, EtatTransfert.Annule, 2));
            Notifier($"Fichiers refusés : {Taille(total)} dépasse la limite de {Taille(TailleMaxTransfert)}.", 1);
            return;
        }
        // Purged before the new root is created, so older received files are cleared but active
        // roots and roots with open files are kept.
        PurgerReception(_dossierReception);
        // Example root name: transfer 0x1A2B gives "<timestamp>-00001a2b".
        string racine = Path.Combine(_dossierReception, $"{DateTime.Now:yyyyMMdd-HHmmss}-{annonce.Transfert:x8}");
        var reception = new Reception(annonce, racine, total);
        // The root is registered before the folder exists, so a concurrent purge cannot remove it
        // while it is being filled.
        RacinesActives[Path.GetFullPath(racine)] = 0;
        try
        {
            Directory.CreateDirectory(racine);
            foreach (FichierAnnonce entree in annonce.Entrees)
            {
                string cible = Cible(racine, entree.Chemin);
                if (entree.EstDossier)
                {
                    Directory.CreateDirectory(cible);
                }
                else
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(cible)!);
                    // Fichier créé vide dès l'annonce.
                    File.Create(cible).Dispose();
                }
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            Envoyer(new EtatTransfertMessage(annonce.Transfert, EtatTransfert.Annule, 3));
            Notifier("Réception des fichiers impossible : " + ex.Message, 2);
            Effacer(racine);
            return;
        }
        lock (_verrou)
        {
            _reception = reception;
        }
        Notifier($"Réception de {Libelle(annonce.Entrees)} ({Taille(total)})…", 0);
        Publier(reception, EtatCopie.EnCours);
        // An announcement holding only folders and empty files completes here at once, with no
        // chunk.
        reception.AvancerVersProchainFichier();
        TerminerSiComplet(reception);
    }

    private void TerminerSiComplet(Reception reception)
    {
        if (!reception.Complet)
        {
            return;
        }
        TaskCompletionSource<IReadOnlyList<string>?>? enAttente;
        lock (_verrou)
        {
            // Only the reception that is still current completes. A reception abandoned or
            // replaced meanwhile produces no result.
            if (!ReferenceEquals(_reception, reception))
            {
                return;
            }
            _reception = null;
            enAttente = _renduAttendu;
            _renduAttendu = null;
        }
        reception.Fermer();
        _ = RacinesActives.TryRemove(Path.GetFullPath(reception.Racine), out _);
        // Only top-level entries, whose paths contain no '/', go to the clipboard, and their
        // subtrees come with them. Example: "a" is kept and "a/b.txt" is left out.
        var entrees = reception.Annonce.Entrees.Where(static e => !e.Chemin.Contains('/'))
            .Select(e => Cible(reception.Racine, e.Chemin)).ToList();
        // Collage différé : les chemins sont rendus à celui qui attend.
        if (enAttente is not null)
        {
            enAttente.TrySetResult(entrees);
            Notifier($"{Libelle(reception.Annonce.Entrees)} reçus : collage en cours.", 0);
            Publier(reception, EtatCopie.Termine, "Collés.");
            Envoyer(new EtatTransfertMessage(reception.Annonce.Transfert, EtatTransfert.Termine, reception.Recus));
            return;
        }
        // Sinon les fichiers reçus sont déposés dans le presse-papiers local ; en cas d'échec ils
        // restent dans le dossier de réception.
        try
        {
            _depot.DeposerFichiers(entrees);
            Notifier($"{Libelle(reception.Annonce.Entrees)} prêts à coller (Ctrl+V).", 0);
            Publier(reception, EtatCopie.Termine, "Prêts à coller (Ctrl+V).");
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Dépôt des fichiers reçus dans le presse-papiers impossible.");
            Notifier($"Fichiers reçus dans « {reception.Racine} » (presse-papiers indisponible).", 1);
            Publier(reception, EtatCopie.Termine, $"Reçus dans « {reception.Racine} ».");
        }
        Envoyer(new EtatTransfertMessage(reception.Annonce.Transfert, EtatTransfert.Termine, reception.Recus));
    }

    private void RecevoirEtat(EtatTransfertMessage etat)
    {
        switch (etat.Etat)
        {
            case EtatTransfert.Disponible:
                RecevoirOffre(etat.Transfert, etat.Valeur);
                return;
            case EtatTransfert.Demande:
                RecevoirDemande(etat.Transfert);
                return;
            default:
                TaskCompletionSource<IReadOnlyList<string>?>? enAttente = null;
                TaskCompletionSource<string?>? texteEnAttente = null;
                lock (_verrou)
                {
                    // Only a cancellation of the offer received last, and not 0, releases the
                    // paste waits.
                    if (etat.Etat == EtatTransfert.Annule && etat.Transfert == _offreRecue && _offreRecue != 0)
                    {
                        enAttente = _renduAttendu;
                        _renduAttendu = null;
                        texteEnAttente = _texteAttendu;
                        _texteAttendu = null;
                    }
                }
                // Le pair a renoncé à son offre : l'attente de collage rend la main sans rien écrire.
                enAttente?.TrySetResult(null);
                texteEnAttente?.TrySetResult(null);
                Envoi? envoi;
                Reception? reception;
                lock (_verrou)
                {
                    envoi = _envoi?.Id == etat.Transfert ? _envoi : null;
                    reception = _reception?.Annonce.Transfert == etat.Transfert ? _reception : null;
                }
                if (envoi is not null)
                {
                    switch (etat.Etat)
                    {
                        case EtatTransfert.Recu:
                            envoi.NoterAccuse(etat.Valeur);
                            break;
                        case EtatTransfert.Termine:
                            Notifier(envoi.ParCollage
                                ? "Fichiers copiés sur l'autre poste (" + Taille(envoi.Total) + ") : collage en cours."
                                : "Fichiers copiés sur l'autre poste (" + Taille(envoi.Total) + ") : prêts à coller.", 0);
                            // Fin is set to true before Clore runs, so Clore's own
                            // TrySetResult(false) does nothing and callers of
                            // EnvoyerFichiersEnAttenteAsync see a confirmed send.
                            envoi.Fin.TrySetResult(true);
                            Clore(envoi);
                            Publier(envoi, EtatCopie.Termine, "Prêts à coller sur l'autre poste.");
                            break;
                        case EtatTransfert.Annule:
                            Notifier("L'autre poste a interrompu la copie de fichiers.", 1);
                            Clore(envoi);
                            Publier(envoi, EtatCopie.Annule, "L'autre poste a interrompu la copie.");
                            break;
                    }
                }
                // A reception is dropped only on cancellation. The peer, which sent the
                // cancellation, is not told again.
                if (reception is not null && etat.Etat == EtatTransfert.Annule)
                {
                    AbandonnerReception(signaler: false, etat: EtatCopie.Annule, message: "L'autre poste a interrompu la copie.");
                }
                break;
        }
    }

    /// <summary>
    /// Abandonne la réception en cours : dossier purgé, morceaux suivants ignorés et, si
    /// <paramref name="echouerRendu"/>, collage en attente rendu sans fichiers.
    /// <paramref name="signaler"/> prévient l'autre poste que son envoi est perdu.
    /// </summary>
    private void AbandonnerReception(bool signaler, EtatCopie? etat = null, string? message = null, bool echouerRendu = true)
    {
        Reception? reception;
        TaskCompletionSource<IReadOnlyList<string>?>? enAttente = null;
        lock (_verrou)
        {
            reception = _reception;
            _reception = null;
            // Le collage en attente échoue avec la réception perdue.
            if (reception is not null && echouerRendu)
            {
                enAttente = _renduAttendu;
                _renduAttendu = null;
            }
        }
        enAttente?.TrySetResult(null);
        if (reception is null)
        {
            return;
        }
        reception.Fermer();
        _ = RacinesActives.TryRemove(Path.GetFullPath(reception.Racine), out _);
        Effacer(reception.Racine);
        if (signaler)
        {
            Envoyer(new EtatTransfertMessage(reception.Annonce.Transfert, EtatTransfert.Annule, 0));
        }
        Publier(reception, etat ?? EtatCopie.Annule, message ?? "Copie interrompue.");
    }

    /// <summary>Chemin relatif reçu rattaché au dossier de réception, refusé hors du dossier.</summary>
    private static string Cible(string racine, string relatif)
    {
        // GetFullPath resolves ".." segments before the prefix check. The trailing separator keeps
        // a sibling such as "recv2" from passing as inside "recv".
        string cible = Path.GetFullPath(Path.Combine(racine, relatif.Replace('/', Path.DirectorySeparatorChar)));
        if (!cible.StartsWith(Path.GetFullPath(racine).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidDataException($"Chemin hors du dossier de réception : « {relatif} ».");
        }
        return cible;
    }

    /// <summary>
    /// Offre du pair : la copie est exposée au collage local et n'est demandée qu'au collage. La plus
    /// récente gagne ; une offre vide retire l'offre exposée.
    /// </summary>
    private void RecevoirOffre(uint offre, long elements)
    {
        // Text offers are accepted even when the licence excludes files.
        if (_depot is not IDepotDiffere differe || !differe.DiffereDisponible
            || (!FichiersPermis && elements != -1))
        {
            return;
        }
        if (elements == -1)
        {
            RecevoirOffreTexte(offre, differe);
            return;
        }
        if (elements <= 0)
        {
            // Offre vide : le pair retire sa copie.
            bool retirer;
            lock (_verrou)
            {
                // Only the current offer can be withdrawn, so a late withdrawal of an older offer
                // does nothing.
                retirer = offre == _offreRecue && _offreRecue != 0;
                if (retirer)
                {
                    _offreRecue = 0;
                }
            }
            if (retirer)
            {
                differe.RetirerFichiers(this);
            }
            return;
        }
        lock (_verrou)
        {
            if (_dispose)
            {
                return;
            }
            _offreRecue = offre;
        }
        // Les fichiers déjà reçus purgés d'abord.
        PurgerReception(_dossierReception);
        // The callback runs only when the user pastes here. Only then are the files requested from
        // the peer.
        if (!differe.ProposerFichiers(this, () => FournirAuCollage(offre)))
        {
            _logger.LogWarning("Collage différé : presse-papiers local non écrit, offre {Offre:x8} ignorée.", offre);
        }
    }

    private void RecevoirOffreTexte(uint offre, IDepotDiffere differe)
    {
        lock (_verrou)
        {
            if (_dispose)
            {
                return;
            }
            _offreRecue = offre;
        }
        PurgerReception(_dossierReception);
        if (!differe.ProposerTexte(this, () => FournirTexteAuCollage(offre)))
        {
            _logger.LogWarning("Collage différé : presse-papiers local non écrit, offre de texte {Offre:x8} ignorée.", offre);
        }
    }

    /// <summary>
    /// Texte réclamé au collage : bloque l'appelant le temps de l'aller-retour avec le pair, au plus
    /// le plus court de DelaiRenduMax et DelaiSilenceCollage.
    /// </summary>
    private string? FournirTexteAuCollage(uint offre)
    {
        var enAttente = new TaskCompletionSource<string?>(TaskCreationOptions.RunContinuationsAsynchronously);
        TaskCompletionSource<string?>? precedente;
        lock (_verrou)
        {
            if (_dispose || offre != _offreRecue)
            {
                return null;
            }
            precedente = _texteAttendu;
            _texteAttendu = enAttente;
        }
        precedente?.TrySetResult(null);
        _logger.LogInformation("Collage différé : texte de l'offre {Offre:x8} réclamé au pair.", offre);
        Envoyer(new EtatTransfertMessage(offre, EtatTransfert.Demande, 0));
        // Example with the defaults: 25 s against 20 s gives a wait of 20 s.
        TimeSpan attente = DelaiRenduMax < DelaiSilenceCollage ? DelaiRenduMax : DelaiSilenceCollage;
        // Le texte arrive vite : l'attente est bornée par le plus court des deux délais.
        if (!enAttente.Task.Wait(attente))
        {
            lock (_verrou)
            {
                if (ReferenceEquals(_texteAttendu, enAttente))
                {
                    _texteAttendu = null;
                }
            }
            // If the text arrives between the timeout and this call, TrySetResult returns false
            // and Result still holds that text, so the paste gets it.
            enAttente.TrySetResult(null);
            Notifier("Collage abandonné : l'autre poste n'a pas envoyé le texte copié.", 2);
        }
        string? texte = enAttente.Task.Result;
        lock (_verrou)
        {
            // The offer is consumed only when content arrived, so a failed paste can ask again.
            if (texte is not null && _offreRecue == offre)
            {
                // L'offre est consommée.
                _offreRecue = 0;
            }
        }
        return texte;
    }

    /// <summary>
    /// Chemins du collage différé : l'appelant les réclame ici et attend la fin de la réception. Le
    /// rendu est borné par DelaiRenduMax, et abandonné si le pair reste silencieux plus de
    /// DelaiSilenceCollage.
    /// </summary>
    private IReadOnlyList<string>? FournirAuCollage(uint offre)
    {
        var enAttente = new TaskCompletionSource<IReadOnlyList<string>?>(TaskCreationOptions.RunContinuationsAsynchronously);
        TaskCompletionSource<IReadOnlyList<string>?>? precedente;
        lock (_verrou)
        {
            if (_dispose || offre != _offreRecue)
            {
                return null;
            }
            precedente = _renduAttendu;
            _renduAttendu = enAttente;
        }
        precedente?.TrySetResult(null);
        // Silence is measured from the request, not from an older reception.
        Volatile.Write(ref _derniereActiviteReception, Environment.TickCount64);
        _logger.LogInformation("Collage différé : fichiers de l'offre {Offre:x8} réclamés au pair.", offre);
        Notifier("Collage : réception des fichiers de l'autre poste…", 0);
        Envoyer(new EtatTransfertMessage(offre, EtatTransfert.Demande, 0));
        long depart = Environment.TickCount64;
        while (!enAttente.Task.IsCompleted)
        {
            // The 200 ms polling checks both deadlines while the paste thread stays blocked.
            _ = enAttente.Task.Wait(TimeSpan.FromMilliseconds(200));
            if (!enAttente.Task.IsCompleted && Environment.TickCount64 - depart > DelaiRenduMax.TotalMilliseconds)
            {
                lock (_verrou)
                {
                    if (ReferenceEquals(_renduAttendu, enAttente))
                    {
                        _renduAttendu = null;
                    }
                }
                // After DelaiRenduMax the waiting paste gets null, but the reception goes on.
                // Because _renduAttendu was cleared, TerminerSiComplet later places the files in
                // the local clipboard through the depot instead.
                enAttente.TrySetResult(null);
                // Pas d'annulation : la réception continue et dépose les fichiers à sa fin.
                _logger.LogInformation("Collage différé : transfert plus long que l'attente de Windows, fichiers déposés à la fin de la réception.");
                Notifier("Transfert long : les fichiers seront prêts à coller à la fin de la réception (collez de nouveau).", 1);
                // Once the wait has been resolved, the loop condition ends it.
                continue;
            }
            // This compares against the reception's last activity, which is updated at each
            // announcement and at this request.
            if (!enAttente.Task.IsCompleted && Environment.TickCount64 - Volatile.Read(ref _derniereActiviteReception) > DelaiSilenceCollage.TotalMilliseconds)
            {
                lock (_verrou)
                {
                    if (ReferenceEquals(_renduAttendu, enAttente))
                    {
                        _renduAttendu = null;
                    }
                }
                enAttente.TrySetResult(null);
                Notifier("Collage abandonné : l'autre poste n'a pas envoyé les fichiers.", 2);
            }
        }
        IReadOnlyList<string>? chemins = enAttente.Task.Result;
        lock (_verrou)
        {
            // Same rule as for text: only a successful paste consumes the offer.
            if (chemins is not null && _offreRecue == offre)
            {
                // L'offre est consommée.
                _offreRecue = 0;
            }
        }
        return chemins;
    }

    /// <summary>
    /// Collage de l'autre poste sur une offre en attente : la copie est servie, ou l'offre est
    /// refusée.
    /// </summary>
    private void RecevoirDemande(uint offre)
    {
        bool servir;
        string? texteAttente;
        lock (_verrou)
        {
            // Only the offer emitted last, and not 0, is served. Anything else gets a refusal.
            servir = !_dispose && offre != 0 && offre == _offreEmise;
            texteAttente = servir ? _texteEnAttente : null;
            servir = servir && (texteAttente is not null || _fichiersEnAttente is { Count: > 0 });
        }
        if (!servir)
        {
            Envoyer(new EtatTransfertMessage(offre, EtatTransfert.Annule, 5));
            return;
        }
        // A pending text is served before files, matching AnnoncerOffre.
        if (texteAttente is not null)
        {
            Envoyer(PressePapiersTexteMessage.Create(texteAttente));
            return;
        }
        _ = EnvoyerFichiersEnAttenteAsync();
    }

    /// <summary>
    /// Purge les dossiers de réception précédents, sauf ceux d'une réception en cours et ceux dont
    /// un fichier est encore ouvert.
    /// </summary>
    public static void PurgerReception(string dossierReception)
    {
        try
        {
            if (!Directory.Exists(dossierReception))
            {
                return;
            }
            foreach (string dossier in Directory.EnumerateDirectories(dossierReception))
            {
                // Active receptions and folders with an open file are skipped. Everything else
                // under the reception folder is deleted.
                if (RacinesActives.ContainsKey(Path.GetFullPath(dossier)) || UnFichierOuvert(dossier))
                {
                    continue;
                }
                Effacer(dossier);
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
        }
    }

    /// <summary>Vrai si <paramref name="chemin"/> est à l'intérieur du dossier de réception.</summary>
    public static bool DansReception(string dossierReception, string chemin)
    {
        try
        {
            string racine = Path.GetFullPath(dossierReception).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            return Path.GetFullPath(chemin).StartsWith(racine, StringComparison.OrdinalIgnoreCase);
        }
        catch (Exception ex) when (ex is ArgumentException or NotSupportedException or PathTooLongException)
        {
            return false;
        }
    }

    private static bool UnFichierOuvert(string dossier)
    {
        foreach (string fichier in Directory.EnumerateFiles(dossier, "*", SearchOption.AllDirectories))
        {
            try
            {
                // An exclusive open fails with an IOException when another process holds the file,
                // and the folder is then kept. An access refusal is not counted as open.
                using var test = new FileStream(fichier, FileMode.Open, FileAccess.Read, FileShare.None);
            }
            catch (IOException)
            {
                return true;
            }
            catch (UnauthorizedAccessException)
            {
            }
        }
        return false;
    }

    private static void Effacer(string dossier)
    {
        try
        {
            Directory.Delete(dossier, recursive: true);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Laissé pour une purge suivante, jamais bloquant.
        }
    }

    private void Envoyer(DataMessage message)
    {
        try
        {
            _envoyer(message);
        }
        catch (Exception ex)
        {
            // Only the message type and the reason are logged. The failure never reaches the
            // caller.
            _logger.LogWarning("Message de presse-papiers 0x{Type:X2} non émis : {Motif}", (byte)message.Type, ex.Message);
        }
    }

    private void Notifier(string texte, int gravite) => Notification?.Invoke(texte, gravite);

    private static string Libelle(IReadOnlyList<FichierAnnonce> entrees)
    {
        // All files are counted, but only top-level folders. Example: "a", "a/b", "a/c.txt" give
        // "1 fichier(s) dans 1 dossier(s)". An empty list gives "0 fichiers".
        int fichiers = entrees.Count(static e => !e.EstDossier);
        int dossiers = entrees.Count(static e => e.EstDossier && !e.Chemin.Contains('/'));
        return (fichiers, dossiers) switch
        {
            (_, 0) => fichiers == 1 ? "1 fichier" : $"{fichiers} fichiers",
            (0, > 0) => dossiers == 1 ? "1 dossier" : $"{dossiers} dossiers",
            _ => $"{fichiers} fichier(s) dans {dossiers} dossier(s)"
        };
    }

    /// <summary>
    /// Example: 1023 gives "1023 o" and 1536 gives "1.5 Ko", formatted in the current culture.
    /// </summary>
    internal static string Taille(long octets) => octets switch
    {
        < 1024 => $"{octets} o",
        < 1_048_576 => $"{octets / 1024.0:0.#} Ko",
        < 1_073_741_824 => $"{octets / 1_048_576.0:0.#} Mo",
        _ => $"{octets / 1_073_741_824.0:0.##} Go",
    };

    /// <summary>Arrêt de la session : plus d'événements traités, envoi abandonné, réception purgée.</summary>
    public void Dispose()
    {
        Envoi? envoi;
        TaskCompletionSource<IReadOnlyList<string>?>? enAttente;
        TaskCompletionSource<string?>? texteEnAttente;
        bool offreDifferee;
        lock (_verrou)
        {
            // Set first, so that every other method returns early from now on.
            _dispose = true;
            envoi = _envoi;
            _envoi = null;
            enAttente = _renduAttendu;
            _renduAttendu = null;
            texteEnAttente = _texteAttendu;
            _texteAttendu = null;
            offreDifferee = _offreRecue != 0;
            _offreRecue = 0;
        }
        envoi?.Annuler();
        envoi?.Fin.TrySetResult(false);
        enAttente?.TrySetResult(null);
        texteEnAttente?.TrySetResult(null);
        // The reception is purged without telling the peer.
        AbandonnerReception(signaler: false);
        // An offer exposed in the local clipboard is withdrawn so that a later paste does not call
        // into a disposed session.
        if (offreDifferee)
        {
            // L'offre exposée localement est retirée.
            (_depot as IDepotDiffere)?.RetirerFichiers(this);
        }
    }
}
