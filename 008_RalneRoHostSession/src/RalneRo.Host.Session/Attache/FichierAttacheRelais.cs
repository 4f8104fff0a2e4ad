using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace RalneRo.Host.Session.Attache;

/// <summary>Un relais noté par l'attache proactive : RTT de l'essai boîte à outils et verdict.</summary>
public sealed record ScoreAttache
{
    /// <summary>Relais noté (clé de liste canonique).</summary>
    [JsonPropertyName("url")]
    public required string Url { get; init; }

    /// <summary>Moyenne de nos relevés hors perte ; absent si la boîte à outils a refusé sa pile.</summary>
    [JsonPropertyName("rttMs")]
    public double? RttMs { get; init; }

    /// <summary>Origine de la mesure (<c>boite, essai</c>).</summary>
    [JsonPropertyName("methode")]
    public string Methode { get; init; } = "";

    /// <summary>Nombre de sessions du relais au relevé.</summary>
    [JsonPropertyName("charge")]
    public int Charge { get; init; }

    /// <summary>Le relais aurait-il été accepté par la politique du cœur.</summary>
    [JsonPropertyName("accepte")]
    public bool Accepte { get; init; }

    /// <summary>Score gagnant retenu, si un relevé exploitable a eu lieu.</summary>
    [JsonPropertyName("score")]
    public double? Score { get; init; }
}

/// <summary>
/// L'appel du disque entre deux sessions (§5.5) : relais attaché, ses notes et ce que
/// disait la boîte à outils au moment de l'attache — la réparation d'un refus de
/// vérification de carnet lit ici les mesures, rien ne sert de relancer pour savoir.
/// </summary>
public sealed record FichierAttacheRelais
{
    /// <summary>Nom du fichier, dans le dossier d'état.</summary>
    public const string NomFichier = "relais-attache.json";

    /// <summary>
    /// One options instance for reading and writing, so the JsonPropertyName keys match both ways;
    /// indentation keeps the file readable by hand.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new() { WriteIndented = true };

    /// <summary>Relais retenu par l'attache, ou vide pour du direct.</summary>
    [JsonPropertyName("url")]
    public required string Url { get; init; }

    /// <summary>Choix de l'attache, pour le délai de la politique relais.</summary>
    [JsonPropertyName("choisiLe")]
    public DateTime ChoisiLe { get; init; }

    /// <summary>Dernier essai proactif (UTC) : récence des notes.</summary>
    [JsonPropertyName("evalueLe")]
    public DateTime EvalueLe { get; init; }

    /// <summary>Motif humain du choix (ligne de chevilles : diagnostic et GUI).</summary>
    [JsonPropertyName("motif")]
    public string Motif { get; init; } = "";

    /// <summary>Notes de l'essai proactif, telles qu'envoyées au contrôleur.</summary>
    [JsonPropertyName("scores")]
    public IReadOnlyList<ScoreAttache> Scores { get; init; } = System.Array.Empty<ScoreAttache>();

    /// <summary>Lit le fichier du dossier d'état ; <c>null</c> s'il est absent ou illisible.</summary>
    public static FichierAttacheRelais? Lire(string dossierEtat)
    {
        try
        {
            var chemin = Path.Combine(dossierEtat, NomFichier);
            // A file that disappears after the Exists check throws FileNotFoundException, an
            // IOException, and still yields null; JSON missing the required "url" throws
            // JsonException, also null.
            return File.Exists(chemin)
                ? JsonSerializer.Deserialize<FichierAttacheRelais>(File.ReadAllBytes(chemin), Json)
                : null;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            return null; // lecture best-effort : un fichier illisible n'est pas un appel du disque
        }
    }

    /// <summary>Écrit le fichier (temporaire + renommage) ; <c>false</c> sous l'état ou hors droits.</summary>
    public bool Ecrire(string dossierEtat) =>
        EcritureAtomique.Ecrire(dossierEtat, NomFichier, JsonSerializer.Serialize(this, Json));
}

/// <summary>Écriture atomique des états JSON.</summary>
internal static class EcritureAtomique
{
    /// <summary>Écrit dans un temporaire puis renomme : un lecteur ne voit jamais un fichier à demi écrit. Faux si l'état est inaccessible.</summary>
    public static bool Ecrire(string dossier, string nom, string contenu)
    {
        // Declared outside the try so the catch can remove a partly written temporary file.
        string? stage = null;
        try
        {
            Directory.CreateDirectory(dossier);
            var chemin = Path.Combine(dossier, nom);
            // Eight random hex digits keep concurrent writers off the same temporary file; staying
            // in the same folder keeps the Move a rename next to the target.
            stage = chemin + "." + Guid.NewGuid().ToString("N")[..8] + ".tmp";
            File.WriteAllText(stage, contenu);
            // overwrite replaces the previous state in one step: a reader sees the old file or the
            // new one, never a mix.
            File.Move(stage, chemin, overwrite: true);
            return true;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // État inaccessible : best-effort, la session continue
            try
            {
                // Stays null when CreateDirectory failed, so nothing is deleted in that case.
                if (stage is not null) File.Delete(stage);
            }
            catch (Exception ex2) when (ex2 is IOException or UnauthorizedAccessException)
            {
                // temporaire orphelin laissé en place
            }
            // Only IO and permission errors become false; any other exception reaches the caller.
            return false;
        }
    }
}
