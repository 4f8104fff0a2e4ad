using System.Globalization;
using System.Text.Json;
using RalneRo.Protocol;

namespace RalneRo.Controller.Core.Salon;

/// <summary>
/// Cache disque d'une bibliothèque Salon (catalogue + jaquettes)
/// </summary>
/// <remarks>
/// <para>
/// Chaque poste a son propre cache, rangé sous le dossier d'état contrôleur dans un sous-dossier
/// nommé par l'identifiant machine du poste
/// </para>
/// <para>
/// L'identifiant voyage dans un nom de dossier : il est refusé s'il porte autre chose que des caractères
/// sûrs — aucun parcours possible
/// </para>
/// <para>
/// Les écritures passent par un fichier temporaire puis un renommage, sous un verrou commun
/// </para>
/// </remarks>
public sealed class CacheBibliotheque
{
    /// <summary>Dossier sous l'état contrôleur qui regroupe ces caches</summary>
    public const string NomSousDossier = "salon";

    /// <summary>
    /// Fichier du catalogue mis en cache
    /// </summary>
    public const string NomCatalogue = "catalogue.json";

    /// <summary>
    /// Sous-dossier des jaquettes (une par empreinte)
    /// </summary>
    public const string NomJaquettes = "jaquettes";

    /// <summary>
    /// Taille maximale acceptée du catalogue sur disque
    /// </summary>
    /// <remarks>
    /// 1000 entrées de quelques dizaines d'octets chacune sont loin en deçà
    /// </remarks>
    public const int MaxOctetsCatalogue = 4 * 1024 * 1024;

    /// <summary>
    /// Web defaults use camelCase names and case-insensitive reading, so the keys on disk are
    /// "version", "jeux", and so on
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);

    private const string Extension = ".jpg";
    private const string ExtensionTemporaire = ".tmp";

    /// <summary>
    /// Longueur maximale d'un identifiant de poste accepté dans un nom de dossier
    /// </summary>
    private const int MaxIdentifiantPoste = 64;

    private readonly Lock _verrou = new();

    /// <summary>
    /// Taille maximale acceptée d'une jaquette sur disque
    /// </summary>
    public const int MaxOctetsJaquette = 1024 * 1024;

    /// <summary>
    /// Ouvre le cache d'un poste sous son dossier d'état contrôleur
    /// </summary>
    /// <remarks>
    /// Sans <paramref name="dossierEtat"/>, le dossier d'état contrôleur est résolu
    /// </remarks>
    public static CacheBibliotheque PourPoste(string machineId, string? dossierEtat = null)
    {
        // Checked before Path.Combine, so separators and ".." can never reach the path
        if (!IdentifiantPosteValide(machineId))
        {
            throw new ArgumentException(
                "Identifiant de poste invalide pour le cache du Mode Salon.", nameof(machineId));
        }

        return new CacheBibliotheque(
            Path.Combine(dossierEtat ?? Reglages.ControllerStateDirectories.Resoudre(),
                NomSousDossier, machineId));
    }

    /// <summary>
    /// True si <paramref name="machineId"/> peut servir de nom de dossier
    /// </summary>
    /// <remarks>
    /// Lettres, chiffres, tirets et soulignés, borne à 64 caractères :
    /// aucun parcours de dossier n'y entre
    /// </remarks>
    public static bool IdentifiantPosteValide(string? machineId)
        => !string.IsNullOrEmpty(machineId) && machineId.Length <= MaxIdentifiantPoste &&
           machineId.All(static c => char.IsAsciiLetterOrDigit(c) || c is '-' or '_');

    /// <summary>
    /// Dossier racine du cache — celui du poste résolu pour ce cache
    /// </summary>
    public string Dossier { get; }

    /// <summary>
    /// Chemin complet du catalogue
    /// </summary>
    public string CheminCatalogue => Path.Combine(Dossier, NomCatalogue);

    /// <summary>
    /// Dossier des jaquettes
    /// </summary>
    public string DossierJaquettes => Path.Combine(Dossier, NomJaquettes);

    /// <summary>
    /// Initialise un cache sous le dossier donné
    /// </summary>
    public CacheBibliotheque(string dossierPoste)
    {
        // Only null or blank values are refused here; unlike PourPoste, the path itself is not
        // checked
        ArgumentException.ThrowIfNullOrWhiteSpace(dossierPoste);
        Dossier = dossierPoste;
    }

    #region Catalogue

    /// <summary>
    /// Lit le catalogue mis en cache
    /// </summary>
    /// <remarks>
    /// Cache absent, illisible, trop lourd ou incohérent : null. Une seule entrée aberrante
    /// invalide toute la liste
    /// </remarks>
    public CatalogueEnCache? LireCatalogue()
    {
        try
        {
            var info = new FileInfo(CheminCatalogue);
            // The size is checked before reading, so an oversized file is never loaded. A missing
            // file gives null without an exception
            if (!info.Exists || info.Length > MaxOctetsCatalogue)
            {
                return null;
            }

            var fichier = JsonSerializer.Deserialize<FichierCatalogue>(
                File.ReadAllBytes(info.FullName), JsonOptions);

            // A null file, a null list, or more than MaxJeuxSalon entries all give null here
            if (fichier?.Jeux is not { Count: <= ProtocolLimits.MaxJeuxSalon } jeux)
            {
                return null;
            }

            var resultat = new List<JeuSalon>(jeux.Count);
            // Ordinal comparison: ids that differ only in case are distinct
            var ids = new HashSet<string>(StringComparer.Ordinal);

            foreach (var jeu in jeux)
            {
                // One bad entry rejects the whole catalogue, not just that entry. The title limit
                // counts UTF-8 bytes, not chars, and a duplicate id fails ids.Add
                if (jeu is null ||
                    !IdJeuSalon.EstValide(jeu.Id) ||
                    string.IsNullOrWhiteSpace(jeu.Titre) ||
                    jeu.Titre.Any(char.IsControl) ||
                    System.Text.Encoding.UTF8.GetByteCount(jeu.Titre) > ProtocolLimits.MaxTitreJeuSalonBytes ||
                    !ids.Add(jeu.Id))
                {
                    return null;
                }

                resultat.Add(new JeuSalon(
                    jeu.Id,
                    jeu.Titre,
                    (SourceJeu)jeu.Source,
                    (DrapeauxJeu)jeu.Drapeaux,
                    jeu.DernierePartie,
                    jeu.Jaquette));
            }

            return new CatalogueEnCache(fichier.Version, resultat);
        }
        catch (Exception ex) when (EstErreurFichier(ex) || ex is JsonException)
        {
            return null;
        }
    }

    /// <summary>
    /// Écrit le catalogue
    /// </summary>
    public void EcrireCatalogue(uint version, IReadOnlyList<JeuSalon> jeux)
    {
        ArgumentNullException.ThrowIfNull(jeux);

        var fichier = new FichierCatalogue
        {
            Version = version,
            Jeux = jeux.Select(static j => new EntreeCatalogue
            {
                Id = j.Id,
                Titre = j.Titre,
                Source = (byte)j.Source,
                Drapeaux = (byte)j.Drapeaux,
                DernierePartie = j.DernierePartieUnix,
                Jaquette = j.EmpreinteJaquette
            }).ToList()
        };

        lock (_verrou)
        {
            // The folder is created inside the lock, so Effacer cannot remove it between creation
            // and the write
            Directory.CreateDirectory(Dossier);
            EcrireAtomique(CheminCatalogue, JsonSerializer.SerializeToUtf8Bytes(fichier, JsonOptions));
        }
    }

    #endregion

    #region Jaquettes

    /// <summary>
    /// Chemin de la jaquette identifiée par son empreinte
    /// </summary>
    /// <remarks>
    /// L'empreinte est un uint32, jamais un chemin venu de la messagerie.
    /// Hex minuscule sur 8 chiffres
    /// </remarks>
    public string CheminJaquette(uint empreinte)
        => Path.Combine(DossierJaquettes, empreinte.ToString("x8", CultureInfo.InvariantCulture) + Extension);

    /// <summary>
    /// Lit une jaquette du cache par son empreinte
    /// </summary>
    public byte[]? LireJaquette(uint empreinte)
    {
        // Fingerprint zero means no cover: reading gives null, and writing throws
        if (empreinte == 0)
        {
            return null;
        }

        var chemin = CheminJaquette(empreinte);

        try
        {
            var info = new FileInfo(chemin);
            if (!info.Exists)
            {
                return null;
            }

            // Vide, trop lourde ou pas un JPEG : effacée du cache
            var octetsInfo = info.Length;
            // Empty or oversized files are not read at all and fall through to the deletion below
            var octets = octetsInfo > 0 && octetsInfo <= MaxOctetsJaquette
                ? File.ReadAllBytes(chemin)
                : null;

            // Only the FF D8 start marker is checked; the rest of the content is not examined
            if (octets is not null && EstJpeg(octets))
            {
                return octets;
            }

            // Removing a bad file makes JaquettesManquantes report it as missing again, so it can
            // be fetched anew
            EffacerSansErreur(chemin);
            return null;
        }
        catch (Exception ex) when (EstErreurFichier(ex))
        {
            return null;
        }
    }

    /// <summary>
    /// Lit la jaquette d'un jeu du catalogue par son empreinte
    /// </summary>
    public byte[]? LireJaquette(JeuSalon jeu)
    {
        ArgumentNullException.ThrowIfNull(jeu);
        return LireJaquette(jeu.EmpreinteJaquette);
    }

    /// <summary>
    /// Écrit une jaquette du cache
    /// </summary>
    /// <remarks>
    /// Les octets sont écrits tels quels ; seules l'empreinte et la taille sont contrôlées
    /// </remarks>
    public void EcrireJaquette(uint empreinte, ReadOnlySpan<byte> jpeg)
    {
        if (empreinte == 0)
        {
            throw new ArgumentException("Empreinte de jaquette nulle.", nameof(empreinte));
        }

        if (jpeg.IsEmpty || jpeg.Length > MaxOctetsJaquette)
        {
            throw new ArgumentException("Jaquette vide ou trop grande.", nameof(jpeg));
        }

        lock (_verrou)
        {
            Directory.CreateDirectory(DossierJaquettes);
            EcrireAtomique(CheminJaquette(empreinte), jpeg);
        }
    }

    #endregion

    #region Nettoyage

    /// <summary>
    /// Jeux qui déclarent une jaquette absente du cache
    /// </summary>
    public IReadOnlyList<JeuSalon> JaquettesManquantes(IEnumerable<JeuSalon> jeux)
    {
        ArgumentNullException.ThrowIfNull(jeux);

        var manquants = new List<JeuSalon>();
        // This checks existence only; a corrupt file counts as present until LireJaquette deletes
        // it
        manquants.AddRange(jeux.Where(j => j.AJaquette && !File.Exists(CheminJaquette(j.EmpreinteJaquette))));
        return manquants;
    }

    /// <summary>
    /// Supprime les jaquettes orphelines du cache
    /// </summary>
    /// <remarks>
    /// Tout fichier du dossier des jaquettes qui ne correspond à aucune jaquette des jeux donnés
    /// est effacé
    /// </remarks>
    /// <returns>Le nombre de jaquettes effacées</returns>
    public int PurgerJaquettes(IEnumerable<JeuSalon> jeux)
    {
        ArgumentNullException.ThrowIfNull(jeux);

        // Built with CheminJaquette so the strings match what GetFiles returns under the same
        // folder. Any other file, including a leftover .tmp, is purged
        var utiles = new HashSet<string>(
            jeux.Where(static j => j.AJaquette)
                .Select(j => CheminJaquette(j.EmpreinteJaquette)),
            StringComparer.OrdinalIgnoreCase);

        var effacees = 0;

        lock (_verrou)
        {
            string[] fichiers;
            try
            {
                fichiers = Directory.Exists(DossierJaquettes)
                    ? Directory.GetFiles(DossierJaquettes)
                    : Array.Empty<string>();
            }
            catch (Exception ex) when (EstErreurFichier(ex))
            {
                // If the folder cannot be listed, nothing is deleted
                return 0;
            }

            foreach (var fichier in fichiers)
            {
                // Files that cannot be deleted are skipped and not counted
                if (!utiles.Contains(fichier) && EffacerSansErreur(fichier))
                {
                    effacees++;
                }
            }
        }

        return effacees;
    }

    /// <summary>
    /// Efface le cache de ce poste : catalogue et jaquettes
    /// </summary>
    /// <remarks>
    /// Le verrou couvre l'effacement : aucune écriture ne peut avoir lieu pendant la suppression
    /// </remarks>
    public void Effacer()
    {
        lock (_verrou)
        {
            try
            {
                if (Directory.Exists(Dossier))
                {
                    // Removes the catalogue, the covers and any temporaries together. File errors
                    // are swallowed, so a partial deletion can remain
                    Directory.Delete(Dossier, recursive: true);
                }
            }
            catch (Exception ex) when (EstErreurFichier(ex))
            {
            }
        }
    }

    #endregion

    private static bool EstJpeg(ReadOnlySpan<byte> octets)
        => octets.Length >= 2 && octets[0] == 0xFF && octets[1] == 0xD8;

    private static void EcrireAtomique(string chemin, ReadOnlySpan<byte> octets)
    {
        // There is one fixed temporary name per target, so writers of the same path must not
        // overlap; callers hold _verrou for this
        var temporaire = chemin + ExtensionTemporaire;

        // FileMode.Create truncates a temporary left behind by an interrupted write, and
        // FileShare.None keeps other handles out while it is filled
        using (var flux = new FileStream(
                   temporaire, FileMode.Create, FileAccess.Write, FileShare.None))
        {
            flux.Write(octets);
        }

        // The temporary file sits beside the target, so this is a rename in the same folder and a
        // reader sees either the old file or the complete new one, never a partly written one
        File.Move(temporaire, chemin, overwrite: true);
    }

    private static bool EffacerSansErreur(string chemin)
    {
        try
        {
            File.Delete(chemin);
            return true;
        }
        catch (Exception ex) when (EstErreurFichier(ex))
        {
            return false;
        }
    }

    /// <summary>
    /// Path APIs raise ArgumentException and NotSupportedException for malformed paths, so these
    /// count as file errors too
    /// </summary>
    private static bool EstErreurFichier(Exception ex)
        => ex is IOException or UnauthorizedAccessException or ArgumentException
            or NotSupportedException or System.Security.SecurityException;

    #region Persistance

    private sealed class FichierCatalogue
    {
        public uint Version { get; set; }

        public List<EntreeCatalogue>? Jeux { get; set; }
    }

    private sealed class EntreeCatalogue
    {
        public string? Id { get; set; }

        public string? Titre { get; set; }

        public byte Source { get; set; }

        public byte Drapeaux { get; set; }

        public long DernierePartie { get; set; }

        public uint Jaquette { get; set; }
    }

    #endregion
}
