using System.Security.Cryptography;
using RalneRo.Protocol;
using RalneRo.Protocol.E2E;

namespace RalneRo.Host.Session.Identity;

/// <summary>
/// Identité persistante de la machine hôte (CDC §6, §9) : <c>machine_id</c>,
/// bi-clé X25519 machine, mot de passe fixe optionnel et mot de passe
/// temporaire de session. Porte l'<see cref="Etat"/> et sa persistance.
/// </summary>
public sealed class HostIdentity : IDisposable
{
    private readonly HostStateStore _magasin;

    /// <summary>Verrou des modifications de l'état (CDC §9).</summary>
    private readonly object _verrouModification = new();
    private RalneRo.Protocol.E2E.X25519KeyPair? _cleMachine;
    private bool _disposed;

    public HostIdentity(HostStateStore magasin)
    {
        ArgumentNullException.ThrowIfNull(magasin);
        _magasin = magasin;
        Etat = magasin.ChargerOuCreer();
    }

    /// <summary>État persistant courant.</summary>
    public HostState Etat { get; private set; }

    /// <summary>Identifiant machine affiché à l'utilisateur.</summary>
    public string MachineId => Etat.MachineId;

    /// <summary>Clé publique machine en base64.</summary>
    public string MachineKeyPubBase64 => Etat.MachineKeyPub;

    /// <summary>Mot de passe fixe présent.</summary>
    public bool MotDePasseFixeDefini => !string.IsNullOrEmpty(Etat.MotDePasseDpapi);

    /// <summary>Mot de passe fixe en clair (déchiffré DPAPI) ; <c>null</c> si absent ou illisible.</summary>
    public string? MotDePasseFixe => _magasin.Protection.Deproteger(Etat.MotDePasseDpapi);

    /// <summary>Mot de passe temporaire de session, conservé en mémoire uniquement.</summary>
    public string? MotDePasseTemporaire { get; private set; }

    /// <summary>
    /// Magasin d'état, exposé pour détecter des modifications externes
    /// (CDC §9).
    /// </summary>
    public HostStateStore Magasin => _magasin;

    /// <summary>Chiffre et persiste le mot de passe fixe.</summary>
    public void DefinirMotDePasseFixe(string motDePasse)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(motDePasse);
        if (_disposed)
        {
            throw new ObjectDisposedException(nameof(HostIdentity));
        }

        string protege = _magasin.Protection.Proteger(motDePasse);
        Modifier(e => e with { MotDePasseDpapi = protege });
    }

    /// <summary>Supprime le mot de passe fixe.</summary>
    public void SupprimerMotDePasseFixe()
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        Modifier(e => e with { MotDePasseDpapi = null });
    }

    /// <summary>Présence d'une clé personnelle SteamGridDB (CDC §9).</summary>
    public bool CleSteamGridDbDefinie => !string.IsNullOrEmpty(Etat.CleSteamGridDbDpapi);

    /// <summary>Clé SteamGridDB en clair (DPAPI) ; <c>null</c> si absente ou illisible.</summary>
    public string? CleSteamGridDb => _magasin.Protection.Deproteger(Etat.CleSteamGridDbDpapi);

    /// <summary>Chiffre et persiste la clé SteamGridDB personnelle (CDC §9).</summary>
    public void DefinirCleSteamGridDb(string cle)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        string? protege = string.IsNullOrWhiteSpace(cle)
            ? null
            : _magasin.Protection.Proteger(cle.Trim());
        Modifier(e => e with { CleSteamGridDbDpapi = protege });
    }

    /// <summary>Proposition de mot de passe fixe (CDC §9).</summary>
    public static string ProposerMotDePasseFixe() => PropositionMotDePasse.Proposer();

    /// <summary>
    /// Modifie l'état de façon atomique vis-à-vis des autres auteurs : si le
    /// fichier existe sur le disque pour la même machine, la transformation
    /// <b>s'applique au fichier courant</b> — une écriture périmée ne peut
    /// plus écraser un état plus récent (CDC §9).
    /// </summary>
    public HostState Modifier(Func<HostState, HostState> transformation)
    {
        ArgumentNullException.ThrowIfNull(transformation);
        lock (_verrouModification)
        {
            // Partir du fichier s'il existe pour la même machine ; sinon
            // l'état mémoire sert de base.
            HostState? surDisque = _magasin.ChargerSansCreer();
            HostState courant = surDisque is not null && surDisque.MachineId == Etat.MachineId
                ? surDisque
                : Etat;
            HostState resultat = transformation(courant);
            Etat = resultat;
            // État identique au disque : aucune écriture.
            if (resultat != surDisque)
            {
                _magasin.Enregistrer(resultat);
            }

            return resultat;
        }
    }

    /// <summary>
    /// Seuls les changements effectués par <paramref name="nouvelEtat"/> par
    /// rapport à l'état courant sont fusionnés dans l'état relu sous verrou —
    /// sans écraser une vérité plus récente des autres auteurs (CDC §9).
    /// </summary>
    public void AppliquerEtEnregistrer(HostState nouvelEtat)
    {
        ArgumentNullException.ThrowIfNull(nouvelEtat);
        HostState reference = Etat;
        Modifier(disque => FusionnerChangements(reference, nouvelEtat, disque));
    }

    /// <summary>
    /// Changements de <paramref name="avant"/> à <paramref name="apres"/>
    /// (diff sur les propriétés de <see cref="HostState"/>) appliqués à
    /// <paramref name="cible"/>.
    /// </summary>
    internal static HostState FusionnerChangements(HostState avant, HostState apres, HostState cible)
    {
        HostState resultat = cible with { };
        foreach (System.Reflection.PropertyInfo propriete in typeof(HostState)
                     .GetProperties(System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance))
        {
            if (!propriete.CanWrite || propriete.GetIndexParameters().Length > 0)
            {
                continue;
            }

            object? valeurApres = propriete.GetValue(apres);
            if (!Equals(propriete.GetValue(avant), valeurApres))
            {
                propriete.SetValue(resultat, valeurApres);
            }
        }

        return resultat;
    }

    /// <summary>
    /// Recharge l'état depuis le magasin disque s'il a changé ; le nouvel état
    /// devient l'état courant en mémoire. Renvoie l'ancien état si un
    /// changement a eu lieu, <c>null</c> sinon.
    /// </summary>
    public HostState? Recharger()
    {
        lock (_verrouModification)
        {
            return RechargerSansVerrou();
        }
    }

    private HostState? RechargerSansVerrou()
    {
        HostState? surDisque = _magasin.ChargerSansCreer();
        // Absent, inchangé ou identité différente : pas de changement d'état
        // à propager.
        if (surDisque is null || surDisque == Etat || surDisque.MachineId != Etat.MachineId)
        {
            return null;
        }

        HostState ancien = Etat;
        Etat = surDisque;
        return ancien;
    }

    /// <summary>Persiste l'état courant sans modification.</summary>
    public void Enregistrer() => _magasin.Enregistrer(Etat);

    /// <summary>
    /// Clé privée machine X25519 (import DPAPI au premier besoin).
    /// </summary>
    public RalneRo.Protocol.E2E.X25519KeyPair CleMachine()
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        if (_cleMachine is not null)
        {
            return _cleMachine;
        }

        byte[]? privee = _magasin.Protection.DeprotegerOctets(Etat.MachineKeyPriveDpapi);
        if (privee is null)
        {
            throw new CryptographicException(
                "La clé privée machine est illisible (DPAPI) : l'état a peut-être été copié depuis un autre profil Windows.");
        }

        try
        {
            _cleMachine = X25519KeyPair.ImportPrivateKey(privee);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(privee);
        }

        return _cleMachine;
    }

    /// <summary>
    /// Génère un mot de passe temporaire de session (CDC §9) : conservé en
    /// mémoire, jamais sur disque.
    /// </summary>
    public string GenererMotDePasseTemporaire()
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        MotDePasseTemporaire = CodeUsageUnique.Generer();
        return MotDePasseTemporaire;
    }

    /// <summary>Révoque le mot de passe temporaire.</summary>
    public void RevoquerMotDePasseTemporaire() => MotDePasseTemporaire = null;

    /// <summary>
    /// Secrets d'accès disponibles (CDC §6, §9) : mot de passe fixe puis
    /// temporaire.
    /// </summary>
    public IReadOnlyList<string> CandidatsMotDePasse()
    {
        var candidats = new List<string>();
        string? fixe = MotDePasseFixe;
        if (!string.IsNullOrEmpty(fixe))
        {
            candidats.Add(fixe);
        }

        if (!string.IsNullOrEmpty(MotDePasseTemporaire) && !candidats.Contains(MotDePasseTemporaire))
        {
            candidats.Add(MotDePasseTemporaire);
        }

        return candidats;
    }

    /// <summary>Libère la clé privée machine déchiffrée en mémoire.</summary>
    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        _disposed = true;
        MotDePasseTemporaire = null;
        _cleMachine?.Dispose();
        _cleMachine = null;
    }
}
