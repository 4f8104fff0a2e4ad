using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using RalneRo.Controller.Core.Reglages;

namespace RalneRo.Controller.Core.Nouveautes;

/// <summary>La dernière version des nouveautés déjà vue sur ce poste, retenue dans un petit
/// fichier non chiffré.</summary>
public sealed class SuiviNouveautes
{
    public const string NomFichier = "nouveautes.json";

    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web)
    {
        WriteIndented = true,
    };

    private readonly string _dossier;

    public SuiviNouveautes() : this(ControllerStateDirectories.Resoudre())
    {
    }

    public SuiviNouveautes(string dossier)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(dossier);
        _dossier = dossier;
    }

    private string Chemin => Path.Combine(_dossier, NomFichier);

    /// <summary>Vrai si le poste a déjà des réglages : on ne rattrape alors pas les nouveautés
    /// d'avant le suivi comme des nouveautés fraîches.</summary>
    public bool InstallationExistante => new[]
    {
        "controller.json", "carnet.json", "compte.json", "mobile.json",
    }.Any(f => File.Exists(Path.Combine(_dossier, f)));

    /// <summary>L'identifiant de la dernière version vue, ou <c>null</c> si on n'en a jamais rien vu.</summary>
    public string? DerniereVue()
    {
        try
        {
            return JsonSerializer.Deserialize<Etat>(File.ReadAllText(Chemin), JsonOptions)?.Derniere;
        }
        catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    /// <summary>Retient <paramref name="id"/> s'il est plus récent que celui déjà vu — jamais
    /// on ne recule.</summary>
    public void MarquerVue(string? id)
    {
        if (string.IsNullOrWhiteSpace(id) || DerniereVue() is { } deja
            && string.CompareOrdinal(deja, id) >= 0)
        {
            return;
        }

        try
        {
            Directory.CreateDirectory(_dossier);
            var final = Chemin;
            var tmp = final + ".tmp";
            File.WriteAllText(tmp, JsonSerializer.Serialize(new Etat { Derniere = id }, JsonOptions));
            File.Move(tmp, final, overwrite: true);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // L'état du bandeau reste une commodité : un fichier illisible ou non inscriptible
            // (droits, verrou) ne doit pas bloquer l'accueil.
        }
    }

    /// <summary>Les notes à montrer, puis les marque comme vues.</summary>
    public IReadOnlyList<NoteAffichee> PrendreAMontrer(
        IReadOnlyList<NoteVersion> notes,
        string plateforme)
    {
        var aMontrer = AMontrer(notes, plateforme);
        MarquerToutVu(notes);
        return aMontrer;
    }

    /// <summary>Ce que le bandeau doit annoncer pour cette plateforme, sans rien marquer comme
    /// vu. Préférer <see cref="PrendreAMontrer"/> dans l'accueil : il fait les deux temps à la
    /// fois.</summary>
    public IReadOnlyList<NoteAffichee> AMontrer(
        IReadOnlyList<NoteVersion> notes,
        string plateforme)
    {
        var derniere = DerniereVue();
        return NotesVersion.AMontrer(notes, derniere, installationExistante: derniere is null && InstallationExistante, plateforme);
    }

    /// <summary>Retient que <paramref name="notes"/> ont été données à lire.</summary>
    public void MarquerToutVu(IReadOnlyList<NoteVersion> notes)
    {
        MarquerVue(NotesVersion.PlusRecente(notes));
    }

    private sealed record Etat
    {
        [JsonPropertyName("derniere")]
        public string? Derniere { get; init; }
    }
}
