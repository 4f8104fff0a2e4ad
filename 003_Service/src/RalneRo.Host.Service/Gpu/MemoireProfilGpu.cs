using System.Text.Json;
using System.Text.Json.Serialization;

namespace RalneRo.Host.Service.Gpu;

/// <summary>
/// Mémoire du service : le réglage a-t-il été posé sur un profil de l'utilisateur
/// (et doit donc y être retiré au retrait).
/// </summary>
public sealed class MemoireProfilGpu
{
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web)
    { WriteIndented = true };

    [JsonPropertyName("reglagePoseAilleurs")]
    public bool ReglagePoseAilleurs { get; set; }

    public static MemoireProfilGpu Lire(string chemin)
    {
        // A missing, unreadable or malformed file, or a JSON null, gives the default (false).
        // Retirer then leaves any setting on a user profile in place.
        try
        {
            return File.Exists(chemin)
                ? JsonSerializer.Deserialize<MemoireProfilGpu>(File.ReadAllBytes(chemin), Json) ?? new()
                : new();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            return new();
        }
    }

    public void Ecrire(string chemin)
    {
        // The path must contain a directory part, or GetDirectoryName returns null.
        Directory.CreateDirectory(Path.GetDirectoryName(chemin)!);
        File.WriteAllBytes(chemin, JsonSerializer.SerializeToUtf8Bytes(this, Json));
    }
}
