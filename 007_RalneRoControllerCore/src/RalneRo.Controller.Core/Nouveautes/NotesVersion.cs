using System.Globalization;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace RalneRo.Controller.Core.Nouveautes;

/// <summary>
/// Notes de version : catalogue interne, filtrage et préparation d'affichage.
/// </summary>
public static class NotesVersion
{
    public const string Ressource = "RalneRo.Nouveautes.json";
    public const string TexteSecurite = "Correctif de sécurité";
    public const string TexteTechniqueGeneral = "Améliorations de la stabilité et des performances";
    /// <summary>
    /// Only caps the case where a last-seen version exists; historical browsing uses its own limit.
    /// </summary>
    public const int MaxNotesPopup = 5;

    /// <summary>
    /// Web defaults make property names case-insensitive; comments and trailing commas are
    /// tolerated in the hand-edited catalogue.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web)
    {
        ReadCommentHandling = JsonCommentHandling.Skip,
        AllowTrailingCommas = true
    };

    private static readonly string[] Mois =
    {
        "janvier", "février", "mars", "avril", "mai", "juin",
        "juillet", "août", "septembre", "octobre", "novembre", "décembre"
    };

    /// <summary>
    /// The resource is parsed on first access to Toutes and reused afterwards.
    /// </summary>
    private static readonly Lazy<IReadOnlyList<NoteVersion>> Embarquees = new(LireEmbarquees);

    private sealed record FichierNotes
    {
        [JsonPropertyName("notes")]
        public IReadOnlyList<NoteVersion> Notes { get; init; } = Array.Empty<NoteVersion>();
    }

    /// <summary>Toutes les notes du catalogue interne, chargé une seule fois.</summary>
    public static IReadOnlyList<NoteVersion> Toutes => Embarquees.Value;

    /// <summary>Plateforme du processus (<c>android</c>/<c>linux</c>/<c>windows</c>).</summary>
    public static string PlateformeCourante =>
        OperatingSystem.IsAndroid() ? "android"
        : OperatingSystem.IsLinux() ? "linux"
        : "windows";

    /// <summary>Désérialise un catalogue JSON (entrées vides ignorées, ordre décroissant).</summary>
    public static IReadOnlyList<NoteVersion> Lire(string json)
    {
        var document = JsonSerializer.Deserialize<FichierNotes>(json, JsonOptions);
        // Ordinal descending works because ids are zero-padded dates: "2026-05-01" sorts before
        // "2026-04-30".
        return (document?.Notes ?? Array.Empty<NoteVersion>())
            .Where(n => !string.IsNullOrWhiteSpace(n.Id))
            .OrderByDescending(n => n.Id, StringComparer.Ordinal)
            .ToList();
    }

    /// <summary>
    /// Notes à montrer : strictement au-delà de la dernière
    /// vue et dans la limite de <see cref="MaxNotesPopup"/>. Sans repère, une
    /// installation existante ne reçoit que la version courante (pas de pavé
    /// d'historique sur une première ouverture après mise à jour), tandis
    /// qu'une installation neuve ne reçoit rien.
    /// </summary>
    public static IReadOnlyList<NoteAffichee> AMontrer(
        IReadOnlyList<NoteVersion> notes,
        string? derniereVue,
        bool installationExistante,
        string plateforme)
    {
        // This re-sorts, so the caller's order is irrelevant. Versions with no line for this
        // platform are removed before any Take, so they never use up a slot.
        var preparees = notes
            .OrderByDescending(n => n.Id, StringComparer.Ordinal)
            .Select(n => Preparer(n, plateforme))
            .Where(n => n.Lignes.Count > 0);

        if (string.IsNullOrWhiteSpace(derniereVue))
            return installationExistante ? preparees.Take(1).ToList() : new List<NoteAffichee>();

        return preparees
            .Where(n => string.CompareOrdinal(n.Id, derniereVue) > 0)
            .Take(MaxNotesPopup)
            .ToList();
    }

    /// <summary>Historique bloc par bloc, le plus récent d'abord.</summary>
    public static IReadOnlyList<NoteAffichee> Historique(
        IReadOnlyList<NoteVersion> notes,
        string plateforme,
        int max = 20)
    {
        return notes
            .OrderByDescending(n => n.Id, StringComparer.Ordinal)
            .Select(n => Preparer(n, plateforme))
            .Where(n => n.Lignes.Count > 0)
            .Take(max)
            .ToList();
    }

    /// <summary>Version la plus récente du catalogue.</summary>
    public static string? PlusRecente(IReadOnlyList<NoteVersion> notes)
    {
        // Returns null when the catalogue is empty or every id is blank.
        return notes.Select(n => n.Id).Where(i => !string.IsNullOrWhiteSpace(i))
            .Max(StringComparer.Ordinal);
    }

    /// <summary>
    /// Prépare une version : filtre par plateforme, regroupe les techniques par
    /// domaine, déduplique, typifie via l'enum et ordonne par genre. Les
    /// techniques sans domaine partagent un seul libellé, la sécurité a un
    /// libellé fixe ; les autres types gardent leur phrase telle qu'écrite.
    /// </summary>
    public static NoteAffichee Preparer(NoteVersion note, string plateforme)
    {
        var lignes = new List<LigneNouveaute>();

        foreach (var element in note.Elements)
        {
            if (!Concerne(element, plateforme)) continue;
            var genre = LireGenre(element.Genre);
            if (genre is null) continue;

            // Security and technique lines use fixed wording and ignore Texte. The other genres
            // are skipped when Texte is blank.
            string? texte = genre switch
            {
                GenreNouveaute.Securite => TexteSecurite,
                GenreNouveaute.Technique => string.IsNullOrWhiteSpace(element.Domaine)
                    ? TexteTechniqueGeneral
                    : "Améliorations dans " + element.Domaine.Trim(),
                _ => string.IsNullOrWhiteSpace(element.Texte) ? null : element.Texte.Trim()
            };
            if (texte is null) continue;
            // Compares after trimming and relabelling, so several technique entries for the same
            // domain collapse into one line.
            if (lignes.Any(l => l.Genre == genre && l.Texte == texte)) continue;

            lignes.Add(new LigneNouveaute(genre.Value, texte));
        }

        // OrderBy is stable: within one genre, lines keep their catalogue order. Genres follow
        // their numeric enum value.
        return new NoteAffichee(note.Id, FormaterDate(note.Id), lignes
            .OrderBy(l => (int)l.Genre)
            .ToList());
    }

    /// <summary>Identifiant ISO <c>yyyy-MM-dd</c> vers <c>1er mai 2026</c>.</summary>
    public static string FormaterDate(string id)
    {
        // Only digit ranges are checked and separators are not, so "2026-05-12" becomes "12 mai
        // 2026". Anything that fails parsing is returned unchanged.
        if (id.Length >= 10 &&
            int.TryParse(id.AsSpan(0, 4), out var annee) &&
            int.TryParse(id.AsSpan(5, 2), out var mois) && mois is >= 1 and <= 12 &&
            int.TryParse(id.AsSpan(8, 2), out var jour) && jour is >= 1 and <= 31)
        {
            var depart = jour == 1 ? "1er" : jour.ToString(CultureInfo.InvariantCulture);
            // Mois is zero-based, while mois is 1 to 12.
            return $"{depart} {Mois[mois - 1]} {annee}";
        }

        return id;
    }

    /// <summary>Badge d'affichage.</summary>
    public static string LibelleGenre(GenreNouveaute genre) => genre switch
    {
        GenreNouveaute.Nouveaute => "Nouveau",
        GenreNouveaute.Amelioration => "Amélioré",
        GenreNouveaute.Correctif => "Corrigé",
        GenreNouveaute.Securite => "Sécurité",
        _ => "Amélioré"
    };

    /// <summary>Genre canonique, accepté avec ou sans accent.</summary>
    internal static GenreNouveaute? LireGenre(string? genre) => genre?.Trim().ToLowerInvariant() switch
    {
        "nouveaute" or "nouveauté" => GenreNouveaute.Nouveaute,
        "amelioration" or "amélioration" => GenreNouveaute.Amelioration,
        "correctif" => GenreNouveaute.Correctif,
        "securite" or "sécurité" => GenreNouveaute.Securite,
        "technique" => GenreNouveaute.Technique,
        _ => null
    };

    /// <summary>
    /// A null or empty list means every platform. Entries are trimmed and compared
    /// case-insensitively.
    /// </summary>
    private static bool Concerne(ElementNote element, string plateforme)
    {
        var plateformes = element.Plateformes;
        return plateformes is not { Count: > 0 } ||
               plateformes.Any(p => string.Equals(p?.Trim(), plateforme,
                   StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Lit le catalogue embarqué. Absent ou JSON illisible → aucune note,
    /// sans exception vers l'interface.
    /// </summary>
    private static IReadOnlyList<NoteVersion> LireEmbarquees()
    {
        try
        {
            using var flux = typeof(NotesVersion).Assembly.GetManifestResourceStream(Ressource);
            // A missing resource yields an empty catalogue rather than an error.
            if (flux is null) return Array.Empty<NoteVersion>();
            using var lecteur = new StreamReader(flux);
            return Lire(lecteur.ReadToEnd());
        }
        catch (JsonException)
        {
            return Array.Empty<NoteVersion>();
        }
    }
}
