using System.Security.Cryptography;
using System.Text.Json;
using RalneRo.Protocol.E2E;

namespace RalneRo.Host.Session.Identity;

/// <summary>
/// Magasin de l'état de l'hôte : <c>state.json</c> dans le dossier d'état
/// (<see cref="HostStateDirectories"/>), écrit par remplacement atomique. Crée
/// l'identité (identifiant à 9 chiffres, bi-clé X25519) au premier chargement.
/// </summary>
public sealed class HostStateStore
{
    /// <summary>Nom du fichier d'état, partagé avec le service (CDC §9).</summary>
    public const string NomFichier = "state.json";

    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web) { WriteIndented = true };

    private readonly Lock _verrou = new();

    /// <summary>Magasin du dossier d'état résolu depuis l'environnement.</summary>
    public HostStateStore()
        : this(HostStateDirectories.Resoudre())
    {
    }

    /// <summary>Magasin d'un dossier donné.</summary>
    public HostStateStore(string dossier)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(dossier);
        Dossier = dossier;
        Protection = OperatingSystem.IsWindows()
            ? ProtectionSecretsHoteDpapi.Instance
            : new ProtectionSecretsHoteCleFichier(dossier);
    }

    /// <summary>Dossier d'état.</summary>
    public string Dossier { get; }

    /// <summary>Chemin de <c>state.json</c>.</summary>
    public string Chemin => Path.Combine(Dossier, NomFichier);

    /// <summary>Protection des secrets de l'état.</summary>
    public IProtectionSecretsHote Protection { get; }

    /// <summary>
    /// État sur le disque ; créé avec une nouvelle identité s'il n'existe pas.
    /// Un fichier présent mais illisible n'est jamais remplacé : l'identité
    /// qu'il porte serait perdue.
    /// </summary>
    public HostState ChargerOuCreer()
    {
        lock (_verrou)
        {
            if (Lire() is { } existant)
            {
                return existant;
            }

            using X25519KeyPair cle = X25519KeyPair.Generate();
            byte[] privee = cle.ExportPrivateKeyPkcs8();
            try
            {
                var etat = new HostState
                {
                    MachineId = RandomNumberGenerator.GetInt32(100_000_000, 1_000_000_000).ToString(System.Globalization.CultureInfo.InvariantCulture),
                    MachineKeyPub = Convert.ToBase64String(cle.PublicKey),
                    MachineKeyPriveDpapi = Protection.ProtegerOctets(privee),
                    MachineName = Environment.MachineName,
                };
                Enregistrer(etat);
                return etat;
            }
            finally
            {
                CryptographicOperations.ZeroMemory(privee);
            }
        }
    }

    /// <summary>État sur le disque ; <c>null</c> s'il est absent ou illisible.</summary>
    public HostState? ChargerSansCreer()
    {
        try
        {
            return Lire();
        }
        catch (InvalidDataException)
        {
            return null;
        }
    }

    /// <summary>Écrit l'état (fichier provisoire puis remplacement).</summary>
    public void Enregistrer(HostState etat)
    {
        ArgumentNullException.ThrowIfNull(etat);
        lock (_verrou)
        {
            Directory.CreateDirectory(Dossier);
            string provisoire = Chemin + ".tmp";
            File.WriteAllBytes(provisoire, JsonSerializer.SerializeToUtf8Bytes(etat, Json));
            File.Move(provisoire, Chemin, overwrite: true);
        }
    }

    /// <summary>Date de la dernière écriture de <c>state.json</c> (UTC).</summary>
    public DateTime DerniereEcritureUtc() => File.GetLastWriteTimeUtc(Chemin);

    /// <returns><c>null</c> si le fichier est absent.</returns>
    /// <exception cref="InvalidDataException">Fichier présent mais illisible.</exception>
    private HostState? Lire()
    {
        byte[] octets;
        try
        {
            octets = File.ReadAllBytes(Chemin);
        }
        catch (Exception ex) when (ex is FileNotFoundException or DirectoryNotFoundException)
        {
            return null;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            throw new InvalidDataException($"État « {Chemin} » illisible : {ex.Message}", ex);
        }

        HostState? etat;
        try
        {
            etat = JsonSerializer.Deserialize<HostState>(octets, Json);
        }
        catch (JsonException ex)
        {
            throw new InvalidDataException($"État « {Chemin} » illisible : {ex.Message}", ex);
        }

        if (etat is null || !RalneRo.Protocol.Decouverte.DecouverteLocale.EstIdValide(etat.MachineId))
        {
            throw new InvalidDataException($"État « {Chemin} » sans identifiant machine valide.");
        }

        return etat;
    }
}
