using RalneRo.Protocol;

namespace RalneRo.Controller.Client.Fichiers;

/// <summary>
/// Opérations de gestion de fichiers appliquées par l'hôte depuis les requêtes du
/// contrôleur (v33). Toutes les méthodes lèvent <see cref="IOException"/> avec un motif
/// lisible pour l'interlocuteur.
/// </summary>
public static partial class OperationsFichiers
{
    /// <summary>Nombre maximal d'entrées d'un listage (toutes pages confondues).</summary>
    public const int MaxEntreesListe = 50_000;

    /// <summary>Liste un dossier ; racines quand le chemin est vide (profils utilisateur +
    /// disques). Borne la taille du listage (<see cref="MaxEntreesListe"/>).</summary>
    public static ListeDossier Lister(ISystemeFichiers fs, string chemin)
        => Executer(chemin, () => string.IsNullOrEmpty(chemin)
            ? new ListeDossier("", fs.Racines(), false)
            : fs.Lister(chemin, MaxEntreesListe));

    /// <summary>Crée le dossier (et ses parents) ; renvoie son chemin canonique.</summary>
    public static string CreerDossier(ISystemeFichiers fs, string chemin)
        => Executer(chemin, () =>
        {
            // Canonicalise first so the name check applies to the last component of the absolute
            // path.
            var canonique = fs.Canonique(chemin);
            VerifierNom(Path.GetFileName(canonique));
            // An existing entry is an error here, even though fs.CreerDossier itself accepts an
            // existing folder.
            if (fs.Info(canonique) is not null)
                throw new IOException("« " + Path.GetFileName(canonique) + " » existe déjà.");
            fs.CreerDossier(canonique);
            return canonique;
        });

    /// <summary>Supprime fichiers et dossiers ; les lecteurs entiers sont refusés.
    /// Continue en cas d'erreur partielle et la remonte agrégée.</summary>
    public static void Supprimer(ISystemeFichiers fs, IReadOnlyList<string> chemins)
    {
        // Messages are collected so that one failing path does not stop the others.
        var echecs = new List<string>();
        foreach (var chemin in chemins)
        {
            try
            {
                Executer(chemin, () =>
                {
                    var canonique = fs.Canonique(chemin);
                    // GetPathRoot equals the whole path only for a drive root such as C:\, which
                    // is never deleted.
                    if (Path.GetPathRoot(canonique) == canonique)
                        throw new IOException("un lecteur entier ne se supprime pas.");
                    fs.Supprimer(canonique);
                    // The value is ignored; Executer wraps a function that returns a result.
                    return 0;
                });
            }
            catch (IOException ex)
            {
                echecs.Add(ex.Message);
            }
        }
        // One failure keeps its own message. Five failures give « 5 éléments non supprimés — a ; b
        // ; c… », listing the first three.
        if (echecs.Count > 0)
            throw new IOException(echecs.Count == 1
                ? echecs[0]
                : $"{echecs.Count} éléments non supprimés — {string.Join(" ; ", echecs.Take(3))}{(echecs.Count > 3 ? "…" : "")}");
    }

    /// <summary>Renomme fichier ou dossier (collision = erreur, jamais d'écrasement
    /// silencieux) ; renvoie le nouveau chemin canonique.</summary>
    public static string Renommer(ISystemeFichiers fs, string chemin, string nom)
        => Executer(chemin, () =>
        {
            // The new name is validated before the file system is touched.
            VerifierNom(nom);
            var source = fs.Canonique(chemin);
            // GetDirectoryName returns null for a root, so renaming a drive fails here.
            var cible = Path.Combine(Path.GetDirectoryName(source)
                ?? throw new IOException("un lecteur entier ne se renomme pas."), nom);
            // Un changement de casse seule désigne la même entrée sous Windows : passer
            // par un nom provisoire plutôt qu'un simple « existe déjà ».
            var memeCas = string.Equals(cible, source, StringComparison.OrdinalIgnoreCase);
            // An identical name needs no move.
            if (string.Equals(cible, source, StringComparison.Ordinal)) return source;
            // A case-only change names the same entry, so the existence check is skipped for it.
            if (!memeCas && fs.Info(cible) is not null)
                throw new IOException("« " + nom + " » existe déjà.");
            if (memeCas)
            {
                // If the second move fails, the entry stays under this temporary name.
                var provisoire = source + ".ralnero-renommage";
                fs.Deplacer(source, provisoire, false);
                fs.Deplacer(provisoire, cible, false);
            }
            else
            {
                fs.Deplacer(source, cible, false);
            }
            return cible;
        });

    /// <summary>Rejette les noms invalides (pas de slash, caractères Windows interdits,
    /// nom réservé).</summary>
    public static void VerifierNom(string nom)
    {
        // A slash is rejected here on its own; the other rules come from
        // FichierAnnonce.EstCheminSur.
        if (string.IsNullOrWhiteSpace(nom) || nom.Contains('/') || !FichierAnnonce.EstCheminSur(nom))
            throw new IOException("Nom invalide : « " + nom + " » (caractères interdits : \\ / : * ? \" < > |, ni point ni espace final).");
    }

    /// <summary>Motif lisible d'une exception d'E/S.</summary>
    public static string MotifLisible(Exception ex, string chemin) => ex switch
    {
        UnauthorizedAccessException => "Accès refusé : « " + chemin + " ».",
        FileNotFoundException or DirectoryNotFoundException => "Introuvable : « " + chemin + " ».",
        PathTooLongException => "Chemin trop long : « " + chemin + " ».",
        ArgumentException => "Chemin invalide : « " + chemin + " ».",
        _ => ex.Message,
    };
}
