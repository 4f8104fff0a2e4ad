using RalneRo.Host.Session.Identity;
using Microsoft.Extensions.Logging;

namespace RalneRo.Host.Session.Telemetrie;

/// <summary>
/// Boucle d'envoi de la télémétrie : s'inscrit auprès du serveur de compte, dépose la trame
/// à la cadence ordonnée, réinscrit si le serveur ne connaît plus le jeton. Les erreurs ne
/// sortent jamais de la boucle ; désactivée, elle passe en veille bon marché. Le jeton est
/// conservé protégé.
/// </summary>
internal sealed class EnvoiTelemetrie : IDisposable
{
    private static readonly TimeSpan AttenteInactive = TimeSpan.FromSeconds(30);
    private static readonly TimeSpan AttenteInscription = TimeSpan.FromMinutes(5);

    private readonly HostIdentity _identite;
    private readonly ILogger _journal;
    private readonly CollecteTelemetrie _collecte;
    private readonly CancellationTokenSource _arret = new();
    private readonly Task _boucle;
    private readonly SemaphoreSlim _reveil = new(0, 1);
    private IssueEnvoi? _derniereIssue;
    private string? _dernierRefusInscription;

    public EnvoiTelemetrie(
        HostIdentity identite, ILogger journal, Func<EtatPourTelemetrie> etatMoteur)
    {
        _identite = identite;
        _journal = journal;
        _collecte = new CollecteTelemetrie(identite.Magasin.Dossier, etatMoteur);
        _boucle = Task.Run(BoucleAsync);
    }

    /// <summary>Réveil immédiat, sans attendre la fin de l'attente courante.</summary>
    public void Reveiller()
    {
        try { _reveil.Release(); }
        catch (SemaphoreFullException)
        {
            // Un réveil est déjà en attente : lancer un signal de plus n'apporterait rien.
        }
    }

    private async Task BoucleAsync()
    {
        var arret = _arret.Token;
        try
        {
            _collecte.Amorcer();
            // Premier envoi rapide : le poste apparaît sans attendre un intervalle plein.
            await AttendreAsync(TimeSpan.FromSeconds(15), arret);
            while (!arret.IsCancellationRequested)
            {
                TimeSpan attente = AttenteInactive;
                try
                {
                    attente = await TourAsync(arret);
                }
                catch (Exception ex) when (ex is not OperationCanceledException)
                {
                    _journal.LogWarning(ex, "Télémétrie : envoi impossible.");
                }

                await AttendreAsync(attente, arret);
            }
        }
        catch (OperationCanceledException) when (arret.IsCancellationRequested)
        {
            // Arrêt propre (Dispose).
        }
    }

    private async Task AttendreAsync(TimeSpan duree, CancellationToken arret)
    {
        await _reveil.WaitAsync(duree, arret);
    }

    private async Task<TimeSpan> TourAsync(CancellationToken arret)
    {
        var etat = _identite.Etat;

        // Désactivée : aucune trace d'activité, nouvel examen après l'attente courte.
        if (!etat.Telemetrie)
        {
            _derniereIssue = null;
            _collecte.Amorcer();
            return AttenteInactive;
        }

        string? jeton = _identite.Magasin.Protection.Deproteger(etat.JetonTelemetrieDpapi);
        if (jeton is null)
        {
            jeton = await InscrireAsync(etat, arret);
            if (jeton is null)
                return AttenteInscription;
        }

        var instantane = _collecte.Collecter(etat.MachineName, etat.TelemetrieJournal);
        var (issue, intervalleS, detail) = await ClientTelemetrie.EnvoyerAsync(jeton, instantane, arret);
        string dossier = _identite.Magasin.Dossier;
        switch (issue)
        {
            case IssueEnvoi.Accepte:
                if (_derniereIssue != IssueEnvoi.Accepte)
                    _journal.LogInformation(
                        "Télémétrie : envoi accepté par le serveur de compte (toutes les {Secondes} s).",
                        intervalleS);
                new EtatTelemetrie(DateTime.UtcNow, null).Ecrire(dossier);
                break;
            case IssueEnvoi.JetonInconnu:
                _journal.LogWarning(
                    "Télémétrie : le serveur ne connaît plus ce poste — nouvelle inscription au prochain tour.");
                _identite.Modifier(e => e with { JetonTelemetrieDpapi = null });
                new EtatTelemetrie(null, null).Ecrire(dossier);
                return AttenteInactive;
            default:
                if (_derniereIssue != IssueEnvoi.Echec)
                    _journal.LogWarning(
                        "Télémétrie : envoi impossible ({Detail}) — nouvel essai à chaque intervalle.",
                        detail);
                new EtatTelemetrie(EtatTelemetrie.Lire(dossier)?.DernierEnvoiUtc,
                    "Serveur de compte injoignable.").Ecrire(dossier);
                break;
        }

        _derniereIssue = issue;
        return TimeSpan.FromSeconds(intervalleS);
    }

    /// <summary>Inscription par accord de clé avec la clé de la machine ; le jeton renvoyé
    /// est conservé protégé. <c>null</c> tant que le serveur refuse.</summary>
    private async Task<string?> InscrireAsync(HostState etat, CancellationToken arret)
    {
        var (reponse, detail) = await ClientTelemetrie.InscrireAsync(
            _identite.MachineId, etat.MachineName, _identite.MachineKeyPubBase64,
            cleServeur => _identite.CleMachine().DeriveRawSecretAgreement(cleServeur),
            arret);
        string dossier = _identite.Magasin.Dossier;
        if (reponse is null)
        {
            if (detail != _dernierRefusInscription)
            {
                _journal.LogWarning(
                    "Télémétrie : inscription impossible ({Motif}) — nouvel essai dans {Minutes} min.",
                    detail, AttenteInscription.TotalMinutes);
                _dernierRefusInscription = detail;
            }
            new EtatTelemetrie(null, "Inscription auprès du serveur RalneRo en attente.").Ecrire(dossier);
            return null;
        }

        _dernierRefusInscription = null;
        string protege = _identite.Magasin.Protection.Proteger(reponse.Jeton);
        _identite.Modifier(e => e with { JetonTelemetrieDpapi = protege });
        _journal.LogInformation("Télémétrie : poste inscrit auprès du serveur de compte.");
        return reponse.Jeton;
    }

    /// <summary>Retrait d'un poste inscrit : détachement auprès du serveur si un jeton existe,
    /// puis oubli local du jeton.</summary>
    public static async Task OublierAsync(HostIdentity identite, CancellationToken ct)
    {
        string? jeton = identite.Magasin.Protection.Deproteger(identite.Etat.JetonTelemetrieDpapi);
        if (jeton is not null)
            await ClientTelemetrie.DetacherAsync(jeton, ct);
        identite.Modifier(e => e with { JetonTelemetrieDpapi = null });
        new EtatTelemetrie(null, null).Ecrire(identite.Magasin.Dossier);
    }

    public void Dispose()
    {
        _arret.Cancel();
        try { _boucle.Wait(TimeSpan.FromSeconds(2)); }
        catch (AggregateException)
        {
            // Boucle déjà rompue sur annulation : rien à rappeler ici.
        }

        _arret.Dispose();
        _reveil.Dispose();
    }
}
