using System.Net;
using RalneRo.Protocol.Comptes;
using RalneRo.Controller.Core.Carnet;
using RalneRo.Controller.Core.Reglages;
using System.Text.Json;

namespace RalneRo.Controller.Core.Comptes;

/// <summary>Source unique des droits du poste: signature, état mémorisé et cache hors ligne.</summary>
public sealed partial class GestionCompte
{
    private static readonly Lazy<GestionCompte> Instance = new(() => new GestionCompte());

    /// <summary>Fichier des droits du poste sans compte. Son contenu reste une licence signée.</summary>
    public const string NomFichierDroitsSansCompte = "droits-sans-compte.json";

    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web) { WriteIndented = true };

    private readonly string _dossier;
    private readonly CompteClient _client;
    private readonly CacheJetonsRelais _jetonsRelais = new();
    private readonly IProtectionSecrets _protection;
    private readonly string? _serveurFixe;
    private readonly Func<DateTime> _maintenantUtc;
    private readonly object _verrou = new();

    /// <summary>Connexion courante (singleton).</summary>
    public static GestionCompte Courant => Instance.Value;

    public GestionCompte()
        : this(ControllerStateDirectories.Resoudre())
    {
    }

    private RalneRo.Protocol.Comptes.DroitsLicence _droits = DroitsLicence.GratuitParDefaut;
    private DroitsLicence _droitsSansCompte = DroitsLicence.GratuitParDefaut;
    private SessionCompteMemorisee? _session;
    private string? _jeton;
    private volatile bool _droitsConfirmes;
    private byte[]? _cleCoffre;

    /// <summary>Nom de l'appareil annoncé au serveur de comptes.</summary>
    public static string NomAppareil { get; set; } = Environment.MachineName;

    public GestionCompte(
        string dossier,
        CompteClient? client = null,
        IProtectionSecrets? protection = null,
        string? serveurComptes = null,
        Func<DateTime>? maintenantUtc = null)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(dossier);
        _dossier = dossier;
        _client = client ?? new CompteClient(null);
        _protection = protection;
        _serveurFixe = serveurComptes is null ? null : ServeurComptes.Resoudre(serveurComptes);
        _maintenantUtc = maintenantUtc ?? (() => DateTime.UtcNow);
        ChargerDroitsSansCompte();
        Charger();
    }

    /// <summary>Clés de confiance de la licence (officielles, ou surchargées pour les essais).</summary>
    internal static IReadOnlyDictionary<string, string> ClesLicence { get; set; } = JetonSigne.ClesOfficielles;

    /// <summary>Serveur auquel ce process s'adresse (fixe pour une instance).</summary>
    public string Serveur => _serveurFixe ?? ServeurComptes.Courant;

    /// <summary>Levé quand la session ou les droits changent.</summary>
    public event Action? Change;

    /// <summary>Le compte ouvert sur ce poste, ou null.</summary>
    public CompteInfo? Compte
    {
        get
        {
            lock (_verrou)
            {
                var s = _session;
                return s is not null && _jeton is not null ? new CompteInfo(s.Id, s.Email, s.Nom) : null;
            }
        }
    }

    /// <summary>Serveur de la session ouverte, vide sans session.</summary>
    public string ServeurDuCompte
    {
        get { lock (_verrou) { return _jeton is null ? "" : Serveur; } }
    }

    /// <summary>Droits courants du poste.</summary>
    public RalneRo.Protocol.Comptes.DroitsLicence Droits { get { lock (_verrou) { return _droits; } } }

    private string? JetonCompte()
    {
        lock (_verrou) return _session is not null ? _jeton : null;
    }

    /// <summary>Crée le compte puis ouvre la session. <paramref name="email"/> est le login.</summary>
    public async Task InscrireAsync(string email, string motDePasse, string nom, CancellationToken ct)
    {
        var serveurUrl = Serveur;
        var reponse = await _client.InscrireAsync(serveurUrl, new InscriptionRequete(email, motDePasse, nom, AppareilAnnonce()), ct).ConfigureAwait(false);
        Adopter(serveurUrl, reponse);
        await OuvrirCoffreAsync(serveurUrl, reponse.Jeton, motDePasse, ct).ConfigureAwait(false);
    }

    /// <summary>Ouvre une session avec un compte existant.</summary>
    public async Task ConnecterAsync(string email, string motDePasse, CancellationToken ct)
    {
        var serveurUrl = Serveur;
        var reponse = await _client.ConnecterAsync(serveurUrl, new ConnexionRequete(email, motDePasse, AppareilAnnonce()), ct).ConfigureAwait(false);
        Adopter(serveurUrl, reponse);
        await OuvrirCoffreAsync(serveurUrl, reponse.Jeton, motDePasse, ct).ConfigureAwait(false);
    }

    /// <summary>Oublie le compte localement, sans toucher au serveur (401, jeton révoqué).</summary>
    public void OublierSession()
    {
        lock (_verrou)
        {
            if (_session is null && _jeton is null)
                return;
            _session = null;
            _jeton = null;
            _cleCoffre = null;
            _jetonsRelais.Vider();
            _droits = _droitsSansCompte;
            try { File.Delete(Chemin); } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
        }
        Change?.Invoke();
    }

    /// <remarks>
    /// Revalide les droits en bornant l'attente à <paramref name="delai"/>; un délai échu laisse
    /// les droits tels quels, sans erreur.
    /// </remarks>
    public async Task AssurerDroitsAsync(TimeSpan delai, CancellationToken ct = default)
    {
        if (_droitsConfirmes)
            return;

        using var limite = CancellationTokenSource.CreateLinkedTokenSource(ct);
        limite.CancelAfter(delai);
        try { await RafraichirAsync(limite.Token).ConfigureAwait(false); }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested) { /* droits réellement inconnus */ }
    }

    private string CheminDroitsSansCompte => Path.Combine(_dossier, NomFichierDroitsSansCompte);

    private DroitsLicence DroitsVerifies(string? licence, int utilisateur)
    {
        var charge = LicenceSignee.Verifier(licence, new DateTimeOffset(_maintenantUtc(), TimeSpan.Zero), ClesLicence);
        return charge is not null && charge.Utilisateur == utilisateur ? charge.Droits : DroitsLicence.GratuitParDefaut;
    }

    private void ChargerDroitsSansCompte()
    {
        try
        {
            var memo = JsonSerializer.Deserialize<DroitsSansCompteMemorises>(File.ReadAllText(CheminDroitsSansCompte), JsonOptions);
            if (memo is not null)
            {
                _droitsSansCompte = DroitsVerifies(memo.Licence, 0);
                _droits = _droitsSansCompte;
            }
        }
        catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException) { }
    }

    private void EcrireDroitsSansCompte(string licence)
    {
        try
        {
            Directory.CreateDirectory(_dossier);
            var temporaire = CheminDroitsSansCompte + ".tmp";
            File.WriteAllText(temporaire, JsonSerializer.Serialize(new DroitsSansCompteMemorises(licence), JsonOptions));
            File.Move(temporaire, CheminDroitsSansCompte, overwrite: true);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }

    private sealed record DroitsSansCompteMemorises(
        [property: System.Text.Json.Serialization.JsonPropertyName("licence")] string? Licence);

    /// <summary>Demande l'email de réinitialisation (la réponse ne dit jamais si le compte existe).</summary>
    public Task DemanderReinitialisationAsync(string email, CancellationToken ct)
        => _client.DemanderReinitialisationAsync(Serveur, email, ct);

    /// <summary>Propositions pour une licence inconnue. Vide sur réseau HS (internet optionnel).</summary>
    public async Task<IReadOnlyList<OffrePublique>> OffresAsync(CancellationToken ct)
    {
        try { return await _client.OffresAsync(Serveur, ct).ConfigureAwait(false); }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or ErreurCompteException or UriFormatException)
        { return Array.Empty<OffrePublique>(); }
    }

    /// <summary>Ouvre le paiement professionnel et renvoie le lien à montrer.</summary>
    public Task<string> OuvrirAbonnementAsync(int offreId, CancellationToken ct)
        => _client.OuvrirAbonnementAsync(Serveur, JetonExige(), offreId, ct);

    /// <summary>Ouvre la gestion en ligne de l'abonnement actif et renvoie le lien à montrer.</summary>
    public Task<string> OuvrirPortailAsync(CancellationToken ct)
        => _client.OuvrirPortailAsync(Serveur, JetonExige(), ct);

    /// <summary>Annonce d'appareil: non significative, bornée par construction.</summary>
    private static string AppareilAnnonce() => (NomAppareil ?? "").Trim() is { Length: > 64 } trop ? trop[..64] : (NomAppareil ?? "").Trim();

    private string JetonExige() => JetonCompte()
        ?? throw new ErreurCompteException(HttpStatusCode.Unauthorized, "jeton-invalide", "Connectez-vous à votre compte.");

    /// <summary>Coffre ouvert sur ce poste.</summary>
    public bool CoffreOuvert { get { lock (_verrou) return _cleCoffre is not null; } }

    /// <summary>Dérive la clé du coffre depuis le mot de passe. Sans témoin sur le serveur, le témoin de
    /// cette clé est déposé; sinon la clé se vérifie contre lui.
    /// Best-effort: un échec ne casse pas la session.</summary>
    private async Task OuvrirCoffreAsync(string serveurUrl, string jeton, string motDePasse, CancellationToken ct)
    {
        try
        {
            var coffre = await _client.CoffreAsync(serveurUrl, jeton, ct).ConfigureAwait(false);
            if (string.IsNullOrEmpty(coffre.Sel))
                return;
            var cle = await Task.Run(() => CoffrePostes.DeriverCle(motDePasse, coffre.Sel), ct).ConfigureAwait(false);
            if (coffre.Temoin is null)
            {
                // Aucun témoin encore: ce mot de passe devient la clé du coffre.
                await _client.DeposerTemoinAsync(serveurUrl, jeton, CoffrePostes.CreerTemoin(cle), ct).ConfigureAwait(false);
            }
            else if (!CoffrePostes.VerifierTemoin(cle, coffre.Temoin))
            {
                // Clé qui ne correspond pas au témoin: pas de coffre.
                return;
            }
            lock (_verrou)
            {
                if (_jeton != jeton || _session is null)
                    return; // l'utilisateur est reparti pendant le travail
                _cleCoffre = cle;
                _session = _session with { CleCoffreProtegee = Protection.Proteger(Convert.ToBase64String(cle)) };
                Ecrire();
            }
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            // réseau HS ou serveur sans coffre — la session tient quand même
        }
    }

    private string Chemin => Path.Combine(_dossier, "compte.json");
    private IProtectionSecrets Protection => _protection ?? ProtectionSecrets.Courante;

    private void Adopter(string serveurUrl, SessionCompteReponse reponse)
    {
        lock (_verrou)
        {
            _jeton = reponse.Jeton;
            var droits = DroitsVerifies(reponse.Licence, reponse.Compte.Id);
            _droits = droits;
            _droitsConfirmes = true;
            _jetonsRelais.Vider();
            _session = new SessionCompteMemorisee
            {
                Serveur = serveurUrl.Trim().TrimEnd('/'),
                Id = reponse.Compte.Id, Email = reponse.Compte.Email, Nom = reponse.Compte.Nom,
                JetonProtege = Protection.Proteger(reponse.Jeton), Droits = droits, Licence = reponse.Licence
            };
            Ecrire();
        }
        Change?.Invoke();
    }

    private void Charger()
    {
        try
        {
            var memo = JsonSerializer.Deserialize<SessionCompteMemorisee>(File.ReadAllText(Chemin), JsonOptions);
            if (memo?.JetonProtege is not { Length: > 0 } protege)
                return;
            var jeton = Protection.DeProteger(protege);
            if (jeton is not { Length: > 0 })
                return;
            // Le serveur mémorisé cède au serveur courant.
            var memeServeur = MemeServeur(memo.Serveur, Serveur);
            _session = memeServeur ? memo : memo with { Serveur = Serveur };
            _jeton = jeton;
            try
            {
                _cleCoffre = string.IsNullOrEmpty(memo.CleCoffreProtegee) || Protection.DeProteger(memo.CleCoffreProtegee) is not { } cle
                    ? null : Convert.FromBase64String(cle);
            }
            catch (FormatException) { _cleCoffre = null; }
            _droits = memo.Licence is null ? _droitsSansCompte : DroitsVerifies(memo.Licence, memo.Id);
            if (!memeServeur)
                Ecrire();
        }
        catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException) { }
    }

    private void Ecrire()
    {
        if (_session?.JetonProtege is null)
            return;
        try
        {
            Directory.CreateDirectory(_dossier);
            var temporaire = Chemin + ".tmp";
            File.WriteAllText(temporaire, JsonSerializer.Serialize(_session, JsonOptions));
            File.Move(temporaire, Chemin, overwrite: true);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }

    private static bool MemeServeur(string a, string b) =>
        string.Equals(a.Trim().TrimEnd('/'), b.Trim().TrimEnd('/'), StringComparison.OrdinalIgnoreCase);
}
