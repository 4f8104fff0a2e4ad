using System.IO;
using System.Net.Http.Json;
using System.Reflection;
using System.Text.Json;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using RalneRo.Protocol.Comptes;
using RalneRo.Protocol.MiseAJour;

namespace RalneRo.Host.Service.MiseAJour;

/// <summary>
/// Service de mise à jour de l'agent. Interroge le relais
/// (<c>/api/maj/derniere</c>), vérifie le manifeste, puis télécharge et lance
/// l'installeur de l'architecture du poste quand aucune session n'est ouverte.
/// L'état est publié dans <c>maj.json</c> du dossier d'état partagé.
/// </summary>
public sealed class ServiceMiseAJour : BackgroundService
{
    /// <summary>Attente entre deux tours.</summary>
    public static readonly TimeSpan PeriodeTour = TimeSpan.FromSeconds(30);

    /// <summary>Délai minimal entre deux lectures du manifeste sans demande.</summary>
    public static readonly TimeSpan PeriodeVerification = TimeSpan.FromHours(6);

    /// <summary>Nouvel essai après une lecture injoignable.</summary>
    public static readonly TimeSpan ReessaiErreur = TimeSpan.FromMinutes(30);

    /// <summary>Attente avant la toute première vérification.</summary>
    public static readonly TimeSpan DelaiInitial = TimeSpan.FromMinutes(1);

    /// <summary>Scrutation des fichiers de demande pendant l'attente.</summary>
    public static readonly TimeSpan PeriodeScrutation = TimeSpan.FromSeconds(2);

    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web)
    { WriteIndented = true };

    private readonly HttpClient _http = new() { Timeout = TimeSpan.FromMinutes(30) };
    private readonly ILogger<ServiceMiseAJour> _logger;
    private readonly string _dossier = DossierEtat();
    private readonly string _versionCourante =
        DecisionMiseAJour.VersionSansCommit(
            typeof(ServiceMiseAJour).Assembly
                .GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion
            ?? "0.0.0-inconnue");
    private readonly InstallateurMsi _installateur;

    private DateTime _prochaineVerification = DateTime.MinValue;
    private ManifesteMiseAJour? _manifeste;
    private DateTime? _verifieLe;
    private string? _versionEnEchec;
    private string? _message;
    /// <summary>
    /// La demande vue au dernier tour : l'attente ne rend la main que pour une
    /// demande qui n'a pas encore été vue.
    /// </summary>
    private bool _demandeVue;

    public ServiceMiseAJour(ILogger<ServiceMiseAJour> logger)
    {
        _logger = logger;
        _installateur = new InstallateurMsi(_http, _dossier);
    }

    /// <summary>Dossier d'état partagé : <c>%ProgramData%\MGSDesk</c>, surchargeable par variable d'environnement.</summary>
    internal static string DossierEtat()
    {
        var dossier = Environment.GetEnvironmentVariable("RALNERO_STATE_DIR");
        return string.IsNullOrEmpty(dossier)
            ? System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "RalneRo")
            : dossier;
    }

    protected override async Task ExecuteAsync(CancellationToken st)
    {
        _installateur.Purger();
        // Build de développement : pas de version comparable, l'agent ne se met
        // pas à jour automatiquement.
        if (VersionsMiseAJour.Lire(_versionCourante) is null)
        {
            _logger.LogInformation(
                "Mise à jour automatique inactive : build de développement ({Version}).", _versionCourante);
            Publier("inactive", null,
                "Build de développement : pas de mise à jour automatique.");
            return;
        }

        ActualiserEtatPublie();
        try
        {
            // Laisser au démarrage le temps d'être joignable et de
            // publier l'état de la session (occupation).
            await AttendreAsync(DelaiInitial, st);
            while (!st.IsCancellationRequested)
            {
                try
                {
                    await TourAsync(st);
                }
                catch (Exception ex) when (ex is not OperationCanceledException)
                {
                    _logger.LogWarning("Tour de mise à jour en échec : {Message}", ex.Message);
                }
                await AttendreAsync(PeriodeTour, st);
            }
        }
        catch (OperationCanceledException) { }
    }

    /// <summary>
    /// Attend <paramref name="duree"/>, mais rend la main dès qu'un fichier de
    /// demande apparaît. Sans cela, « Vérifier la mise à jour » dépendrait du hasard :
    /// le tour déjà programmé pouvait se produire dans une seconde ou dans six heures.
    /// </summary>
    private async Task AttendreAsync(TimeSpan duree, CancellationToken st)
    {
        var fin = DateTime.UtcNow + duree;
        while (DateTime.UtcNow < fin)
        {
            await Task.Delay(PeriodeScrutation, st);
            var verifier = File.Exists(Path.Combine(_dossier, "maj-verifier"));
            var demande = File.Exists(Path.Combine(_dossier, "maj-demande"));
            if (verifier || (demande && !_demandeVue))
            {
                return;
            }
        }
    }

    private async Task TourAsync(CancellationToken st)
    {
        var majAuto = LireMajAuto();
        var serveur = ServeurMiseAJour();
        var cheminDemande = Path.Combine(_dossier, "maj-demande");
        var demande = File.Exists(cheminDemande);
        _demandeVue = demande;

        var cheminVerifier = Path.Combine(_dossier, "maj-verifier");
        var verifier = File.Exists(cheminVerifier);
        // Elle ne vaut que pour CETTE lecture : sans elle, le même marqueur
        // traverserait tous les tours pour les six heures restantes.
        if (verifier)
        {
            TryDelete(cheminVerifier);
        }
        if (verifier || DateTime.UtcNow >= _prochaineVerification
            || (demande && _manifeste is null))
        {
            await VerifierAsync(serveur, st);
        }

        var activites = LireActivites();
        var occupe = DecisionMiseAJour.Occupe(activites, DateTime.UtcNow);
        var action = DecisionMiseAJour.Decider(
            _versionCourante, _manifeste, majAuto, demande, occupe, _versionEnEchec);

        if (action != ActionMiseAJour.Installer)
        {
            var message = action switch
            {
                ActionMiseAJour.Attendre => "Installation dès qu'aucune session n'est ouverte.",
                ActionMiseAJour.Proposer => "Mise à jour automatique désactivée.",
                ActionMiseAJour.Bloquer => _message,
                _ => _message,
            };
            Publier(DecisionMiseAJour.Phase(action),
                action == ActionMiseAJour.Rien ? null : _manifeste!.Version, message);
            return;
        }

        TryDelete(cheminDemande);
        await InstallerAsync(serveur, _manifeste!, st);
    }

    /// <summary>Serveur qui porte les installeurs : serveur de comptes + /api/maj.</summary>
    internal static Uri ServeurMiseAJour() =>
        new(ServeurComptes.Courant + "/");

    /// <summary>
    /// <c>true</c> sauf si <c>state.json</c> porte <c>majAuto</c> à <c>false</c> ;
    /// un fichier absent ou illisible vaut <c>true</c>.
    /// </summary>
    private bool LireMajAuto()
    {
        try
        {
            using var json = JsonDocument.Parse(File.ReadAllBytes(
                Path.Combine(_dossier, "state.json")));
            return !(json.RootElement.TryGetProperty("majAuto", out var valeur)
                && valeur.ValueKind == JsonValueKind.False);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            return true;
        }
    }

    private IEnumerable<(DateTime ecrit, ActiviteAgent? activite)> LireActivites()
    {
        if (!Directory.Exists(_dossier))
        {
            yield break;
        }
        foreach (var chemin in Directory.EnumerateFiles(_dossier, "activite*.json"))
        {
            ActiviteAgent? activite;
            DateTime ecrit;
            try
            {
                ecrit = File.GetLastWriteTimeUtc(chemin);
                activite = JsonSerializer.Deserialize<ActiviteAgent>(File.ReadAllBytes(chemin), Json);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
            {
                activite = null;
                ecrit = DateTime.UtcNow; // illisible : compté comme actif (fail-safe)
            }
            yield return (ecrit, activite);
        }
    }

    private async Task VerifierAsync(Uri serveur, CancellationToken st)
    {
        try
        {
            using var delai = CancellationTokenSource.CreateLinkedTokenSource(st);
            delai.CancelAfter(TimeSpan.FromSeconds(30));
            using var reponse = await _http.GetAsync(new Uri(serveur, "/api/maj/derniere"), delai.Token);
            _prochaineVerification = DateTime.UtcNow + PeriodeVerification;

            if (reponse.StatusCode == System.Net.HttpStatusCode.NotFound)
            {
                // Rien encore publié : agent à jour jusqu'à nouvel ordre.
                _manifeste = null;
                _message = null;
                _verifieLe = DateTime.UtcNow;
                return;
            }
            reponse.EnsureSuccessStatusCode();

            var enveloppe = await reponse.Content.ReadFromJsonAsync<EnveloppeMiseAJour>(delai.Token);
            var manifeste = enveloppe is null ? null : VerificationMiseAJour.Verifier(enveloppe);
            if (manifeste is null)
            {
                // Faux manifeste : REJET TOTAL.
                _logger.LogWarning(
                    "Manifeste de mise à jour REFUSÉ (signature ou contenu invalide) depuis {Serveur}.", serveur);
                _message = "Manifeste de mise à jour refusé : signature invalide.";
                _manifeste = null;
                return;
            }
            if (_manifeste?.Version != manifeste.Version
                && VersionsMiseAJour.EstPlusRecente(manifeste.Version, _versionCourante))
            {
                _logger.LogInformation(
                    "Version {Version} disponible (installée : {Courante}).",
                    manifeste.Version, _versionCourante);
            }
            _manifeste = manifeste;
            _verifieLe = DateTime.UtcNow;
            if (_versionEnEchec is null)
            {
                _message = null;
            }
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or JsonException
                                   && !st.IsCancellationRequested)
        {
            _prochaineVerification = DateTime.UtcNow + ReessaiErreur;
            _message = $"Relais injoignable pour la mise à jour : {ex.Message}";
        }
    }

    /// <summary>
    /// Télécharge l'installeur de l'architecture du poste, ferme les interfaces,
    /// lance msiexec et attend sa fin ; un code de sortie autre que 0 ou 3010
    /// est un échec.
    /// </summary>
    private async Task InstallerAsync(Uri serveur, ManifesteMiseAJour manifeste, CancellationToken st)
    {
        var architecture = InstallateurMsi.Architecture();
        var fichier = architecture is null ? null : manifeste.FichierPour(architecture);
        // Manifeste valide mais sans installeur pour CE poste.
        if (fichier is null)
        {
            Echouer(manifeste.Version, "Aucun installeur pour cette architecture dans la version publiée.");
            return;
        }
        Publier("telechargement", manifeste.Version,
            $"Téléchargement de {fichier.Nom}…");
        string chemin;
        try
        {
            chemin = await _installateur.TelechargerAsync(serveur, manifeste.Version, fichier, st);
        }
        catch (Exception ex) when (ex is InvalidOperationException or HttpRequestException or IOException
                                       or UnauthorizedAccessException or TaskCanceledException
                                   && !st.IsCancellationRequested)
        {
            Echouer(manifeste.Version, ex.Message);
            return;
        }

        // Interfaces fermées pour la durée de l'installation.
        Publier("installation", manifeste.Version,
            "Installation en cours : RalneRo va redémarrer.");
        await FermetureInterfaces.FermerAsync(_dossier, manifeste.Version, _logger, st);

        System.Diagnostics.Process msiexec;
        try
        {
            msiexec = _installateur.Lancer(chemin);
        }
        catch (Exception ex) when (ex is InvalidOperationException
                                       or System.ComponentModel.Win32Exception)
        {
            Echouer(manifeste.Version, ex.Message);
            return;
        }
        _logger.LogInformation(
            "Installation de RalneRo {Version} lancée (journal : {Journal}).",
            manifeste.Version, _installateur.Journal);

        using (msiexec)
        {
            await msiexec.WaitForExitAsync(st);
            if (msiexec.ExitCode != 0 && msiexec.ExitCode != 3010)
            {
                Echouer(manifeste.Version,
                    $"msiexec a échoué (code {msiexec.ExitCode}), voir {_installateur.Journal}.");
            }
        }
    }

    private void Echouer(string version, string motif)
    {
        _logger.LogWarning("Mise à jour vers {Version} en échec : {Motif}", version, motif);
        _versionEnEchec = version;
        _message = motif;
        Publier("echec", version, motif);
    }

    /// <summary>
    /// Publie l'état de mise à jour (<c>maj.json</c>, dans le dossier d'état partagé).
    /// </summary>
    private void Publier(string phase, string? versionDisponible, string? message)
    {
        var etat = new EtatMiseAJour
        {
            Etat = phase,
            VersionCourante = _versionCourante,
            VersionDisponible = versionDisponible,
            Message = message,
            VerifieLe = _verifieLe,
        };
        try
        {
            Directory.CreateDirectory(_dossier);
            var chemin = Path.Combine(_dossier, "maj.json");
            var temp = chemin + ".tmp";
            File.WriteAllText(temp, JsonSerializer.Serialize(etat, Json));
            File.Move(temp, chemin, overwrite: true);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            _logger.LogDebug("maj.json non écrit : {Message}", ex.Message);
        }
    }

    /// <summary>
    /// Au démarrage, reprend l'état publié (<c>verifieLe</c> notamment), puis le
    /// republie s'il est actualisé pour la version installée — cf.
    /// <c>ContratLocalMiseAJour.Actualiser</c>.
    /// </summary>
    private void ActualiserEtatPublie()
    {
        EtatMiseAJour? publie;
        string chemin;
        try
        {
            chemin = Path.Combine(_dossier, "maj.json");
            publie = File.Exists(chemin)
                ? JsonSerializer.Deserialize<EtatMiseAJour>(File.ReadAllBytes(chemin), Json)
                : null;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            return;
        }
        if (publie is null)
        {
            return;
        }
        _verifieLe ??= publie.VerifieLe;
        var actualise = ContratLocalMiseAJour.Actualiser(publie, _versionCourante);
        if (!ReferenceEquals(actualise, publie))
        {
            _logger.LogInformation(
                "Version {Version} installée : état de mise à jour remis à « à jour ».", _versionCourante);
            Publier(actualise.Etat, actualise.VersionDisponible, actualise.Message);
        }
    }

    private static void TryDelete(string chemin)
    {
        try { File.Delete(chemin); } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }

    public override void Dispose()
    {
        _http.Dispose();
        base.Dispose();
    }
}
