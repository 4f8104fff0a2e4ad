using RalneRo.Protocol;

namespace RalneRo.Controller.Client.Fichiers;

/// <summary>
/// Accès fichier du côté hôte ou en session locale : profils utilisateur
/// (Bureau, Documents, Téléchargements, Images, Vidéos, Musique) et disques en racine,
/// listage, lecture/écriture en flux, création, suppression (récursive, sans suivre les
/// liens), déplacement, date de modification. Les points de reconnexion (reparse) sont
/// signalés, jamais suivis.
/// </summary>
public class SystemeFichiersLocal : ISystemeFichiers
{
    /// <summary>Instance partagée — l'accès est sans état.</summary>
    public static SystemeFichiersLocal Instance { get; } = new();

    // --- Racines ---

    /// <summary>Raccourcis utilisateur existants puis lecteurs (<see cref="Lecteurs"/>).</summary>
    public virtual IReadOnlyList<EntreeFichier> Racines()
    {
        var racines = new List<EntreeFichier>();
        foreach (var dossier in DossiersUtilisateur())
        {
            var chemin = dossier.Chemin;
            if (string.IsNullOrEmpty(chemin) || !Directory.Exists(chemin)) continue;
            racines.Add(new EntreeFichier(chemin, GenreEntreeFichier.Raccourci, DrapeauxEntreeFichier.Aucun, -1, 0, dossier.Nom));
        }

        racines.AddRange(Lecteurs());
        return racines;
    }

    /// <summary>Chemins des dossiers du profil (seuls les dossiers existants sont retenus
    /// par <see cref="Racines"/>).</summary>
    protected virtual IEnumerable<(string Nom, string? Chemin)> DossiersUtilisateur()
    {
        var profil = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        yield return ("Bureau", Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory));
        yield return ("Documents", Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments));
        // « Téléchargements » n'a pas de SpecialFolder : Downloads sous le profil.
        yield return ("Téléchargements", string.IsNullOrEmpty(profil) ? null : Path.Combine(profil, "Downloads"));
        yield return ("Images", Environment.GetFolderPath(Environment.SpecialFolder.MyPictures));
        yield return ("Vidéos", Environment.GetFolderPath(Environment.SpecialFolder.MyVideos));
        yield return ("Musique", Environment.GetFolderPath(Environment.SpecialFolder.MyMusic));
        yield return ("Dossier personnel", profil);
    }

    /// <summary>Lecteurs prêts, avec un libellé d'affichage (nom de volume ou type). Hors
    /// Windows, les montages de type inconnu ou en mémoire sont ignorés, sauf « / ».</summary>
    protected static IEnumerable<EntreeFichier> Lecteurs()
    {
        DriveInfo[] drives;
        try { drives = DriveInfo.GetDrives(); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { yield break; }

        foreach (var lecteur in drives)
        {
            string? libelle = null;
            long total = -1;
            try
            {
                if (!lecteur.IsReady) continue;
                var chemin = lecteur.Name.TrimEnd('\\', '/');
                var libelleVolume = string.IsNullOrWhiteSpace(lecteur.VolumeLabel)
                    ? lecteur.DriveType switch
                    {
                        DriveType.Fixed => "Disque local",
                        DriveType.Removable => "Disque amovible",
                        DriveType.Network => "Lecteur réseau",
                        DriveType.CDRom => "Lecteur optique",
                        _ => "Lecteur",
                    }
                    : lecteur.VolumeLabel;
                libelle = OperatingSystem.IsWindows()
                    ? libelleVolume + " (" + chemin + ")"
                    : libelleVolume + " (" + lecteur.Name + ")";
                total = lecteur.TotalSize;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                continue; // média invisible ou lecteur réseau mort entre le listage et l'interrogation
            }

            // Unix : montages de type inconnu ou en mémoire (tmpfs…) invisibles, sauf « / ».
            if (!OperatingSystem.IsWindows() && lecteur.Name != "/"
                && (lecteur.DriveType == DriveType.Unknown || lecteur.DriveType == DriveType.Ram))
                continue;
            yield return new EntreeFichier(
                lecteur.Name, GenreEntreeFichier.Lecteur, DrapeauxEntreeFichier.Aucun, total, 0, libelle);
        }
    }

    // --- Listage / infos ---

    /// <summary>Entrées visibles du dossier, plafonné à <paramref name="max"/>
    /// (<see cref="ListeDossier.Tronquee"/> signale le dépassement).</summary>
    public virtual ListeDossier Lister(string dossier, int max)
    {
        var canonique = Canonique(dossier);
        var info = new DirectoryInfo(canonique);
        if (!info.Exists) throw new DirectoryNotFoundException(
            "Le dossier « " + dossier + " » n'existe pas.");

        var entrees = new List<EntreeFichier>();
        var tronquee = false;
        var options = new EnumerationOptions
        {
            IgnoreInaccessible = true, // dossiers système verrouillés : on les saute (best effort)
            AttributesToSkip = FileAttributes.None,
            RecurseSubdirectories = false,
        };
        foreach (var element in info.EnumerateFileSystemInfos("*", options))
        {
            if (entrees.Count >= max)
            {
                tronquee = true;
                break;
            }
            var entree = Decrire(element, element.Name);
            if (entree is not null && ReponseFichiersMessage.EntreeValide(entree))
                entrees.Add(entree);
        }
        return new ListeDossier(info.FullName, entrees, tronquee);
    }

    /// <summary>Description d'une entrée, null si introuvable ou inaccessible.</summary>
    public virtual EntreeFichier? Info(string chemin)
    {
        var canonique = Canonique(chemin);
        FileSystemInfo element = Directory.Exists(canonique) ? new DirectoryInfo(canonique) : new FileInfo(canonique);
        if (!element.Exists) return null;
        return Decrire(element, element.Name.Length > 0 ? element.Name : canonique);
    }

    private static EntreeFichier? Decrire(FileSystemInfo element, string nom)
    {
        try
        {
            var attributs = element.Attributes;
            var drapeaux = DrapeauxEntreeFichier.Aucun;
            if ((attributs & FileAttributes.Hidden) != 0
                || (!OperatingSystem.IsWindows() && nom.StartsWith('.')))
                drapeaux |= DrapeauxEntreeFichier.Cache;
            if ((attributs & FileAttributes.System) != 0) drapeaux |= DrapeauxEntreeFichier.Systeme;
            if ((attributs & FileAttributes.ReadOnly) != 0) drapeaux |= DrapeauxEntreeFichier.LectureSeule;
            if ((attributs & FileAttributes.ReparsePoint) != 0) drapeaux |= DrapeauxEntreeFichier.Lien;
            long modifie;
            try
            {
                modifie = new DateTimeOffset(element.LastWriteTimeUtc, TimeSpan.Zero).ToUnixTimeMilliseconds();
            }
            catch (ArgumentOutOfRangeException)
            {
                modifie = 0; // date hors plage (horloge d'un volume insensée) : sans date affichée
            }
            return element is FileInfo fichier
                ? new EntreeFichier(nom, GenreEntreeFichier.Fichier, drapeaux, fichier.Length, modifie)
                : new EntreeFichier(nom, GenreEntreeFichier.Dossier, drapeaux, -1, modifie);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentOutOfRangeException)
        {
            return null;
        }
    }

    // --- Flux ---

    public virtual Stream OuvrirLecture(string chemin)
        => new FileStream(Canonique(chemin), FileMode.Open, FileAccess.Read,
            FileShare.ReadWrite | FileShare.Delete, 1, FileOptions.SequentialScan);

    public virtual Stream CreerEcriture(string chemin)
        => new FileStream(Canonique(chemin), FileMode.Create, FileAccess.Write,
            FileShare.Read, 1, FileOptions.SequentialScan);

    // --- Gestion ---

    public virtual void CreerDossier(string chemin)
        => Directory.CreateDirectory(Canonique(chemin));

    public virtual void Supprimer(string chemin)
    {
        var canonique = Canonique(chemin);
        if (Directory.Exists(canonique))
        {
            var info = new DirectoryInfo(canonique);
            if ((info.Attributes & FileAttributes.ReparsePoint) != 0)
            {
                info.Delete();
                return;
            }
            RetirerLectureSeule(info);
            info.Delete(true);
        }
        else if (File.Exists(canonique))
        {
            File.SetAttributes(canonique, File.GetAttributes(canonique) & ~FileAttributes.ReadOnly);
            File.Delete(canonique);
        }
        else
        {
            throw new FileNotFoundException("« " + chemin + " » n'existe plus.");
        }
    }

    /// <summary>Retire le drapeau lecture seule de tout l'arbre avant la suppression récursive,
    /// qui échoue sinon avec « accès refusé » sur un fichier en lecture seule. Ne descend pas
    /// dans les points de reconnexion : la cible d'un lien n'est pas modifiée.</summary>
    private static void RetirerLectureSeule(DirectoryInfo dossier)
    {
        foreach (var element in dossier.EnumerateFileSystemInfos("*", new EnumerationOptions
        {
            IgnoreInaccessible = true,
            AttributesToSkip = FileAttributes.None,
        }))
        {
            if ((element.Attributes & FileAttributes.ReadOnly) != 0)
                element.Attributes &= ~FileAttributes.ReadOnly;
            if (element is DirectoryInfo sous && (sous.Attributes & FileAttributes.ReparsePoint) == 0)
                RetirerLectureSeule(sous);
        }
    }

    public virtual void Deplacer(string source, string cible, bool ecraser)
    {
        var origine = Canonique(source);
        var destination = Canonique(cible);
        if (Directory.Exists(origine))
            Directory.Move(origine, destination);
        else
            File.Move(origine, destination, ecraser);
    }

    public virtual void DefinirModification(string chemin, DateTime utc)
        => File.SetLastWriteTimeUtc(Canonique(chemin), utc);

    public virtual long? EspaceLibre(string dossier)
    {
        try
        {
            var racine = Path.GetPathRoot(Canonique(dossier));
            return string.IsNullOrEmpty(racine) ? null : new DriveInfo(racine).AvailableFreeSpace;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException)
        {
            return null;
        }
    }

    /// <summary>Chemin absolu canonique (jamais <see cref="Path.GetFullPath(string)"/> seul :
    /// un chemin relatif serait résolu silencieusement depuis le dossier courant) ; lève sur
    /// entrée relative ou vide.</summary>
    public virtual string Canonique(string chemin)
    {
        if (string.IsNullOrWhiteSpace(chemin) || !Path.IsPathFullyQualified(chemin))
            throw new ArgumentException("Chemin absolu attendu : « " + chemin + " ».");
        return Path.GetFullPath(chemin);
    }
}
