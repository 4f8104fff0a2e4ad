using System.Text.Json;
using RalneRo.Host.Session.Diagnostic;
using RalneRo.Host.Session.Identity;
using RalneRo.Host.Session.MiseAJour;
using RalneRo.Host.Session.Streaming;
using RalneRo.Protocol;
using Microsoft.Extensions.Logging;

namespace RalneRo.Host.Session.Interface;

/// <summary>
/// <see cref="IHoteLocal"/> servi directement sur le <see cref="HostRuntime"/>.
/// Un tour périodique compare l'état et l'instantané courants aux derniers vus
/// et lève <see cref="Change"/> quand ils diffèrent.
/// </summary>
public sealed class HoteLocalDirect : IHoteLocal, IDisposable
{
    /// <summary>
    /// Default tick period for the public constructor. The first tick also comes one period after
    /// construction, not at once.
    /// </summary>
    public static readonly TimeSpan PeriodeParDefaut = TimeSpan.FromSeconds(1);

    private readonly HostRuntime _runtime;
    private readonly SuiviMiseAJour? _activite;
    private readonly Timer _tour;
    /// <summary>
    /// Kept in a field so that Dispose can unsubscribe the same delegate instance.
    /// </summary>
    private readonly Action<EtatStreaming> _surEtatMoteur;
    private readonly object _verrouTour = new();
    private HostState? _etatVu;
    private InstantaneHote? _instantaneVu;
    /// <summary>
    /// Written with Interlocked by callers and read on the timer thread, so reads go through
    /// Volatile.
    /// </summary>
    private int _sessionsSortantes;
    /// <summary>
    /// 0 while live, 1 once disposed. It is set only once, with Interlocked.Exchange.
    /// </summary>
    private int _libere;

    public HoteLocalDirect(HostRuntime runtime)
        : this(runtime, PeriodeParDefaut, session: RoleAgent.SessionSecondaire,
               signalerActivite: true)
    {
    }

    internal HoteLocalDirect(HostRuntime runtime, TimeSpan periode,
                             int? session, bool signalerActivite)
    {
        ArgumentNullException.ThrowIfNull(runtime);
        _runtime = runtime;

        // Le suivi des mises à jour n'est alimenté que si on le demande.
        if (signalerActivite)
        {
            _activite = new SuiviMiseAJour(runtime.Identite.Magasin.Dossier,
                                           session, null);
        }

        // Un changement d'état du moteur est relayé tel quel.
        _surEtatMoteur = _ => LeverChange();
        // Subscribed before the timer starts, so an engine change is never missed between the two.
        _runtime.EtatChange += _surEtatMoteur;

        // Timer ticks use a non-blocking attempt: if a tour is already running, the tick is
        // dropped instead of queued.
        _tour = new Timer(_ => Tour(attendre: false), null, periode, periode);
    }

    public string DossierEtat => _runtime.Identite.Magasin.Dossier;
    public HostState Etat => _runtime.Identite.Etat;
    public InstantaneHote Instantane => Construire();
    public bool Disponible => true;
    public event Action? Change;

    internal int SessionsSortantes => Volatile.Read(ref _sessionsSortantes);

    // ------------------------------------------------------ mots de passe --

    public Task<string> GenererMotDePasseTemporaireAsync(CancellationToken ct = default)
    {
        var valeur = _runtime.Identite.GenererMotDePasseTemporaire();
        Signaler();
        return Task.FromResult(valeur);
    }

    public Task RevoquerMotDePasseTemporaireAsync(CancellationToken ct = default)
    {
        _runtime.Identite.RevoquerMotDePasseTemporaire();
        Signaler();
        return Task.CompletedTask;
    }

    public Task<string?> LireMotDePasseFixeAsync(CancellationToken ct = default) =>
        Task.FromResult(_runtime.Identite.MotDePasseFixe);

    public Task DefinirMotDePasseFixeAsync(string? motDePasse, CancellationToken ct = default)
    {
        _runtime.Identite.DefinirMotDePasseFixe(motDePasse);
        Signaler();
        return Task.CompletedTask;
    }

    public Task SupprimerMotDePasseFixeAsync(CancellationToken ct = default)
    {
        _runtime.Identite.SupprimerMotDePasseFixe();
        Signaler();
        return Task.CompletedTask;
    }

    // ------------------------------------------------------ réglages --

    public Task AppliquerAsync(ModificationReglages modification, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(modification);
        Appliquer(_runtime, modification);
        Signaler();
        return Task.CompletedTask;
    }

    /// <summary>
    /// Applique la modification sur le runtime.
    /// </summary>
    ///
    /// <remarks>
    /// Une valeur nulle ne touche rien : seuls les réglages fournis changent.
    /// </remarks>
    internal static void Appliquer(HostRuntime runtime, ModificationReglages m)
    {
        var hote = runtime.Identite;

        // Nom affiché de l'hôte ; `machineId` n'est pas touché.
        if (m.MachineName is { } nom && nom.Trim() is { Length: > 0 } nomNet && nomNet != hote.Etat.MachineName)
        {
            hote.Modifier(e => e with { MachineName = nomNet });
        }

        // URL and tray setting are applied together. If only one is given, the other keeps its
        // current value; the URL falls back to a custom relay built from the stored URL.
        if (m.ServeurUrl is not null || m.ReduireBarreSysteme is not null)
        {
            runtime.AppliquerConfiguration(
                m.ServeurUrl ?? ServeurRelais.Personnalise(hote.Etat.ServeurUrl),
                m.ReduireBarreSysteme ?? hote.Etat.ReduireBarreSysteme);
        }

        if (m.MajAuto is { } mAuto) runtime.DefinirMajAuto(mAuto);
        if (m.EncodeurVideo is { } enc) runtime.DefinirEncodeurVideo(enc);
        if (m.OptimisationGpu is { } og) runtime.DefinirOptimisationGpu(og);
        if (m.PartageSon is { } son) runtime.DefinirPartageSon(son);
        if (m.PressePapiers is { } pp) runtime.DefinirPressePapiers(pp);
        if (m.Tunnels is { } tn) runtime.DefinirTunnels(tn);
        if (m.ModeSalon is { } salon) runtime.DefinirModeSalon(salon);
        if (m.SalonResolutionAssortie is { } assortie) runtime.DefinirResolutionAssortie(assortie);
        if (m.TransfertFichiers is { } fichiers) runtime.DefinirTransfertFichiers(fichiers);

        if (m.ConnexionDirecte is { } direct) runtime.DefinirConnexionDirecte(direct);
        if (m.DecouverteLocale is { } locale) runtime.DefinirDecouverteLocale(locale);
        if (m.AccesLocal is { } acces) runtime.DefinirAccesLocal(acces);
        if (m.ChiffrerVideoDirecte is { } chif) runtime.DefinirChiffrementVideoDirecte(chif);

        if (m.Manette is { } manette) runtime.DefinirManette(manette);
        if (m.Micro is { } micro) runtime.DefinirMicro(micro);
        // Distinct de `SortieMicro is null` : null est une valeur valable
        // (« rien de choisi »), un booléen à part dit s'il faut l'appliquer.
        if (m.ChangerSortieMicro) runtime.DefinirSortieMicro(m.SortieMicro);
        // TelemetrieJournal is applied only together with Telemetrie. On its own it is ignored.
        if (m.Telemetrie is { } tel)
        {
            runtime.DefinirTelemetrie(
                tel, m.TelemetrieJournal ?? hote.Etat.TelemetrieJournal);
        }
    }

    // ------------------------------------------------------ SteamGridDB --

    public Task DefinirCleSteamGridDbAsync(string? cle, CancellationToken ct = default)
    {
        _runtime.DefinirCleSteamGridDb(cle);
        Signaler();
        return Task.CompletedTask;
    }

    // ------------------------------------------------------ diagnostic --

    public async Task<string> ReverifierManetteAsync(CancellationToken ct = default)
    {
        // La vérification peut prendre du temps : elle tourne hors de l'appelant.
        var message = await Task.Run(_runtime.Moteur.ReverifierManette, ct)
                                .ConfigureAwait(false);
        // Les capacités de la manette ont pu changer sans que l'état du moteur
        // bouge : on relit l'instantané.
        Signaler();
        return message;
    }

    /// <summary>
    /// Exporte les données du contrôleur à migrer, s'il y en a un et si la
    /// migration s'applique ; sinon <c>null</c>.
    /// </summary>
    public Task<ExportControleur?> ExporterDonneesControleurAsync(
        CancellationToken ct = default)
    {
        var source = DossierControleurAMigrer;
        var export = source is not null && MigrationControleur.Applicable()
            ? new MigrationControleur().Exporter(source)
            : null;
        return Task.FromResult(export);
    }

    public Task ConfirmerMigrationControleurAsync(CancellationToken ct = default)
    {
        var source = DossierControleurAMigrer;
        // Un effacement incomplet de la source est seulement journalisé.
        if (source is not null
            && MigrationControleur.Applicable()
            && !MigrationControleur.EffacerSource(source))
        {
            JournalAgent.Courant.LogWarning(
                "Migration du contrôleur : une partie de {Dossier} n'a pas pu être effacée " +
                "(le marqueur interdit tout second export).", source);
        }
        return Task.CompletedTask;
    }

    /// <summary>
    /// Écrit un fichier d'état dans le dossier d'état de l'hôte.
    /// </summary>
    public Task EcrireFichierEtatAsync(FichierEtat fichier, string contenu,
                              CancellationToken ct = default)
    {
        FichiersEtatHote.Ecrire(DossierEtat, fichier, contenu);
        return Task.CompletedTask;
    }

    // ------------------------------------------------------ facturation --

    public Task DeclarerSessionsSortantesAsync(int nombre, CancellationToken ct = default)
    {
        // Zero is allowed. Only a different count triggers a tour, and that tour also reports
        // activity.
        ArgumentOutOfRangeException.ThrowIfNegative(nombre);
        if (Interlocked.Exchange(ref _sessionsSortantes, nombre) != nombre)
        {
            Tour(attendre: true);
        }
        return Task.CompletedTask;
    }

    // ------------------------------------------------------ migration --

    /// <summary>
    /// Dossier du contrôleur à migrer, ou <c>null</c> s'il n'y en a pas.
    /// </summary>
    public string? DossierControleurAMigrer { get; init; }

    // ------------------------------------------------------ surveillance --

    private InstantaneHote Construire()
    {
        var identite = _runtime.Identite;
        var moteur = _runtime.Moteur;
        var etatMoteur = moteur.EtatCourant;
        // Read once so every regulation field comes from the same object.
        var regulation = moteur.Regulation;

        var instantaneRegulation = new InstantaneRegulation(
            regulation.Fps, regulation.Qualite, regulation.Scale,
            regulation.QualiteAuto, regulation.FpsAuto,
            regulation.CibleDebitKoParSeconde);

        return new InstantaneHote(
            identite.MachineId,
            identite.MotDePasseTemporaire,
            identite.MotDePasseFixeDefini,
            identite.CleSteamGridDbDefinie,
            etatMoteur.Etat,
            etatMoteur.Message,
            etatMoteur.ProchaineReconnexion,
            moteur.Controlleurs,
            moteur.MotifManetteIndisponible,
            moteur.MotifMicroIndisponible,
            moteur.MotifSonIndisponible,
            moteur.CodecVideoActif,
            instantaneRegulation,
            VersionApplication.Courte);
    }

    /// <summary>
    /// L'égalité du record compare la liste des contrôleurs par référence :
    /// son contenu est donc comparé à part.
    /// </summary>
    internal static bool MemeInstantane(InstantaneHote? a, InstantaneHote b) =>
        a is not null
        && a with { Controleurs = b.Controleurs } == b
        && a.Controleurs.SequenceEqual(b.Controleurs);

    // Un changement de réglage n'est pas de l'activité : il relit, sans
    // signaler d'activité au suivi des mises à jour.
    private void Signaler() => Tour(attendre: true, activite: false);

    /// <summary>
    /// Explicit calls wait for the lock so that their change is compared. Timer ticks give up if it
    /// is held.
    /// </summary>
    private void Tour(bool attendre, bool activite = true)
    {
        // Once disposed, neither ticks nor explicit calls do anything.
        if (Volatile.Read(ref _libere) != 0)
        {
            return;
        }

        var verrouPris = false;
        var change = false;
        try
        {
            if (attendre)
            {
                Monitor.Enter(_verrouTour, ref verrouPris);
            }
            else
            {
                Monitor.TryEnter(_verrouTour, ref verrouPris);
            }

            if (!verrouPris)
            {
                return;
            }

            var instantane = Construire();
            if (activite)
            {
                _activite?.SignalerActivite(instantane.Controleurs.Count,
                                            SessionsSortantes, DateTime.UtcNow);
            }

            var etat = Etat;
            // Both the identity state and the snapshot are compared, because either can change
            // without the other.
            change = etat != _etatVu || !MemeInstantane(_instantaneVu, instantane);
            _etatVu = etat;
            _instantaneVu = instantane;
        }
        catch (Exception e) when (e is ObjectDisposedException or InvalidOperationException)
        {
        }
        finally
        {
            if (verrouPris)
            {
                Monitor.Exit(_verrouTour);
            }
        }

        // Raised after releasing the lock, so handlers never run while holding _verrouTour.
        if (change)
        {
            LeverChange();
        }
    }

    private void LeverChange()
    {
        // No Change is raised once disposal has begun.
        if (Volatile.Read(ref _libere) == 0)
        {
            Change?.Invoke();
        }
    }

    public void Dispose()
    {
        // Makes Dispose idempotent. Only the first call tears down.
        if (Interlocked.Exchange(ref _libere, 1) != 0)
        {
            return;
        }

        _tour.Dispose();
        _runtime.EtatChange -= _surEtatMoteur;
        // Attend la fin d'un tour éventuellement en cours.
        lock (_verrouTour)
        {
        }
    }
}
