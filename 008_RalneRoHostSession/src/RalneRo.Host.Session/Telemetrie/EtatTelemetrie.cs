using System.Text.Json;
using System.Text.Json.Serialization;

namespace RalneRo.Host.Session.Telemetrie;

/// <summary>
/// Résultat du dernier envoi : l'état reste une information locale, lisible sans aller
/// au serveur. Fichier tolérant : illisible → <c>null</c>, jamais d'exception.
/// </summary>
internal sealed record EtatTelemetrie(
    [property: JsonPropertyName("dernierEnvoiUtc")] DateTime? DernierEnvoiUtc,
    [property: JsonPropertyName("erreur")] string? Erreur)
{
    public const string NomFichier = "telemetrie.json";

    public static EtatTelemetrie? Lire(string dossier)
    {
        try
        {
            string chemin = Path.Combine(dossier, NomFichier);
            // A missing file gives null, the same as an unreadable one. Only IO, access and JSON
            // errors are caught; other exceptions still propagate.
            return File.Exists(chemin)
                ? JsonSerializer.Deserialize<EtatTelemetrie>(File.ReadAllText(chemin))
                : null;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            return null;
        }
    }

    public void Ecrire(string dossier)
    {
        try
        {
            string chemin = Path.Combine(dossier, NomFichier);
            string tmp = chemin + ".tmp";
            File.WriteAllText(tmp, JsonSerializer.Serialize(this));
            // Writing to a temporary file and then moving it over the target means Lire never sees
            // a half-written file. A failed write leaves the previous state in place.
            File.Move(tmp, chemin, overwrite: true);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // État d'affichage seulement : un disque capricieux ne coûte rien d'autre.
        }
    }
}
