/*
 * Keeps the address book as a single JSON file and routes every read and change through it. Reads
 * go through Charger, which fills in missing lists and drops entries with a blank MachineId. Each
 * change reloads the file strictly, edits it and rewrites the whole document through Sauvegarder
 * while holding this instance's lock. Edits made through Modifier create the entry when it is
 * absent and clear its deletion traces, while Supprimer adds a trace keyed by the entry's
 * synchronized account. Passwords are stored only after passing through
 * ProtectionSecrets.Courante.
 */
using System.Text.Json;
using RalneRo.Controller.Core.Reglages;
using RalneRo.Protocol.Relais;

namespace RalneRo.Controller.Core.Carnet;

/// <summary>Persistance atomique du carnet. Les accès lecture‑modification‑écriture sont sérialisés par processus.</summary>
public sealed class CarnetStore
{
    /// <summary>
    /// Web defaults give camelCase names and case-insensitive reading, and indented output keeps
    /// the file readable.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web)
    {
        WriteIndented = true,
    };

    private readonly string _dossier;
    /// <summary>
    /// Guards every read-modify-write of this instance. C# lock is reentrant, so Sauvegarder can
    /// take it again while a caller already holds it.
    /// </summary>
    private readonly object _verrouEcriture = new();

    public CarnetStore() : this(ControllerStateDirectories.Resoudre())
    {
    }

    public CarnetStore(string dossier)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(dossier);
        _dossier = dossier;
    }

    public string CheminFichier => Path.Combine(_dossier, CarnetState.NomFichier);

    public CarnetState Charger() => Charger(strict: false);

    /// <summary>
    /// With strict false, I/O and permission errors also read as an empty book. Strict callers are
    /// about to overwrite the file, so they let those errors propagate rather than save a
    /// near-empty state over entries they could not read. A missing file or directory, or JSON that
    /// does not parse, yields Vide in both modes.
    /// </summary>
    private CarnetState Charger(bool strict)
    {
        try
        {
            var chargé = JsonSerializer.Deserialize<CarnetState>(File.ReadAllText(CheminFichier), JsonOptions) ?? CarnetState.Vide;
            // Null lists in the file become empty, and entries with a blank MachineId are dropped
            // here, so later lookups by id never meet them.
            return chargé with
            {
                Entrees = (chargé.Entrees ?? Array.Empty<EntreeCarnet>())
                    .Where(e => !string.IsNullOrWhiteSpace(e.MachineId)).ToList(),
                Supprimes = chargé.Supprimes ?? Array.Empty<SuppressionCarnet>(),
            };
        }
        catch (Exception ex) when (ex is FileNotFoundException or DirectoryNotFoundException or JsonException
            || (!strict && ex is IOException or UnauthorizedAccessException))
        {
            return CarnetState.Vide;
        }
    }

    public void Sauvegarder(CarnetState etat)
    {
        ArgumentNullException.ThrowIfNull(etat);
        lock (_verrouEcriture)
        {
            Directory.CreateDirectory(_dossier);
            // Writing a temporary file and moving it over the target means a reader sees either
            // the previous document or the complete new one, never a partial write.
            var temporaire = CheminFichier + ".tmp";
            File.WriteAllText(temporaire, JsonSerializer.Serialize(etat, JsonOptions));
            File.Move(temporaire, CheminFichier, overwrite: true);
        }
    }

    /// <summary>
    /// Compares the trimmed id exactly (ordinal, case-sensitive) and returns null when no entry
    /// matches.
    /// </summary>
    public EntreeCarnet Trouver(string machineId) =>
        Charger().Entrees.FirstOrDefault(e => e.MachineId == machineId.Trim());

    /// <summary>
    /// Stamps the last use in UTC and names the entry only when it has no name yet: the given name
    /// trimmed, otherwise the id. An existing name is kept.
    /// </summary>
    public EntreeCarnet Toucher(string machineId, string? nom = null) => Modifier(machineId, e => e with
    {
        Nom = string.IsNullOrWhiteSpace(e.Nom) ? nom?.Trim() ?? e.MachineId : e.Nom,
        DerniereUtilisation = DateTime.UtcNow,
    }, nom);

    public EntreeCarnet Enregistrer(string machineId, string nom, string motDePasse, bool memoriserMotDePasse)
    {
        var id = machineId.Trim();
        // When memoriserMotDePasse is false or the password is empty, protege is null, and the
        // assignment below erases any previously stored password.
        var protege = memoriserMotDePasse && !string.IsNullOrEmpty(motDePasse) ? Proteger(motDePasse) : null;
        return Modifier(id, e => e with
        {
            Nom = string.IsNullOrWhiteSpace(nom) ? id : nom.Trim(),
            MotDePasseProtege = protege,
        });
    }

    /// <summary>Mémorise le flux de cette machine.</summary>
    public EntreeCarnet DefinirFlux(string machineId, ReglagesConnexion? flux) =>
        Modifier(machineId, e => e with { Flux = flux?.Normaliser() });

    /// <summary>Mémorise le dernier relais atteint pour cette machine. Sans entrée existante, ne fait rien.</summary>
    public bool DefinirDernierRelais(string machineId, string relaisUrl)
    {
        var id = machineId.Trim();
        // Trailing slashes are removed so that two spellings differing only by them compare equal
        // below, and that comparison ignores case.
        var url = relaisUrl?.Trim().TrimEnd('/');
        if (id.Length == 0 || !ListeRelais.UrlValide(url))
        {
            return false;
        }

        lock (_verrouEcriture)
        {
            var etat = Charger(strict: true);
            var entree = etat.Entrees.FirstOrDefault(e => e.MachineId == id);
            // For an unknown machine or an unchanged relay, this returns false without rewriting
            // the file.
            if (entree is null || string.Equals(entree.DernierRelais, url, StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            Sauvegarder(etat with
            {
                Entrees = etat.Entrees.Select(e => e.MachineId == id ? e with { DernierRelais = url } : e).ToList(),
            });
            return true;
        }
    }

    /// <summary>
    /// Goes through Modifier, so a missing entry is created before the flag is flipped. Returns the
    /// new flag.
    /// </summary>
    public bool BasculerFavori(string machineId) => Modifier(machineId, e => e with { Favori = !e.Favori }).Favori;

    public void Supprimer(string machineId)
    {
        var id = machineId.Trim();
        lock (_verrouEcriture)
        {
            var etat = Charger(strict: true);
            // Only an entry carrying a synchronized account leaves a trace, and an older trace for
            // the same id and account is replaced rather than duplicated. Without that value the
            // traces stay as they are, and the file is rewritten even when the id is absent.
            var compte = etat.Entrees.FirstOrDefault(e => e.MachineId == id)?.CompteSynchronise;
            var supprimes = compte is { } valeur
                ? etat.Supprimes.Where(s => s.MachineId != id || s.Compte != valeur).Append(
                    new SuppressionCarnet(id, valeur)).ToList()
                : etat.Supprimes;
            var resultat = etat with
            {
                Entrees = etat.Entrees.Where(e => e.MachineId != id).ToList(),
                Supprimes = supprimes,
            };
            Sauvegarder(resultat);
        }
    }

    public CarnetState Remplacer(Func<CarnetState, CarnetState> transformation)
    {
        lock (_verrouEcriture)
        {
            // The transformation runs under the lock, and its result is saved as returned, with no
            // filtering of blank ids or cleanup of traces.
            var resultat = transformation(Charger(strict: true));
            Sauvegarder(resultat);
            return resultat;
        }
    }

    /// <summary>
    /// Entries never used are left out, and the most recent use comes first.
    /// </summary>
    public IReadOnlyList<EntreeCarnet> Recents() =>
        Charger().Entrees.Where(e => e.DerniereUtilisation is not null)
            .OrderByDescending(e => e.DerniereUtilisation).ToList();

    public IReadOnlyList<EntreeCarnet> Favoris() =>
        Charger().Entrees.Where(e => e.Favori)
            .OrderBy(NomDeTri).ToList();

    public IReadOnlyList<EntreeCarnet> Tous() => Charger().Entrees.OrderBy(NomDeTri).ToList();
    /// <summary>
    /// Favoris and Tous sort by this key with the default, culture-aware string comparer, falling
    /// back to the id when Nom is null.
    /// </summary>
    private static string NomDeTri(EntreeCarnet e) => e.Nom ?? e.MachineId;

    private EntreeCarnet Modifier(
        string machineId,
        Func<EntreeCarnet, EntreeCarnet> transformation,
        string? nomInitial = null)
    {
        var id = machineId.Trim();
        // Throws for an id that is empty after trimming, so no blank entry can be written.
        ArgumentException.ThrowIfNullOrWhiteSpace(id);
        lock (_verrouEcriture)
        {
            var etat = Charger(strict: true);
            var existante = etat.Entrees.FirstOrDefault(e => e.MachineId == id)
                ?? new EntreeCarnet(id, nomInitial?.Trim() ?? id, false, null, null);
            var modifiée = transformation(existante);
            // The edited entry moves to the end of the list, and every deletion trace for this id
            // is dropped, so editing or re-creating an id removes its record of deletion.
            var entrées = etat.Entrees.Where(e => e.MachineId != id).Append(modifiée).ToList();
            Sauvegarder(etat with
            {
                Entrees = entrées,
                Supprimes = etat.Supprimes.Where(s => s.MachineId != id).ToList(),
            });
            return modifiée;
        }
    }

    /// <summary>Protège un mot de passe avec la protection des données de l'OS. Vide reste absent.</summary>
    public static string? Proteger(string motDePasse) =>
        motDePasse.Length == 0 ? null : ProtectionSecrets.Courante.Proteger(motDePasse);

    /// <summary>Lit un secret protégé. Null si l'OS/l'utilisateur/la machine ne peuvent pas le déchiffrer.</summary>
    public static string? DeProteger(string? protege) => ProtectionSecrets.Courante.DeProteger(protege);
}
