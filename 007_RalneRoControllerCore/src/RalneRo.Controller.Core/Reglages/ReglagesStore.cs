using System.Text.Json;

namespace RalneRo.Controller.Core.Reglages;

/// <summary>
/// Persistance JSON de l'état du controller (ControllerState) dans un fichier
/// dédié (<c>controller.json</c>) : robuste (fichier absent/corrompu → défauts)
/// et écriture atomique.
/// </summary>
public sealed class ReglagesStore
{
    private static readonly JsonSerializerOptions JsonOptions =
        new(JsonSerializerDefaults.Web) { WriteIndented = true };

    /// <summary>
    /// This lock serialises saves made through this instance only.
    /// </summary>
    private readonly object _verrouEcriture = new();
    private readonly string _dossier;

    public ReglagesStore() : this(ControllerStateDirectories.Resoudre())
    {
    }

    public ReglagesStore(string dossier)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(dossier);
        _dossier = dossier;
    }

    public string CheminFichier => Path.Combine(_dossier, "controller.json");

    /// <summary>
    /// Lit l'état persisté ; fichier absent, JSON corrompu ou permission
    /// refusée → <see cref="ControllerState"/> par défaut.
    /// </summary>
    public ControllerState Charger()
    {
        try
        {
            // No lock is taken on read; the rename in Sauvegarder makes readers see either the old
            // file or the new one.
            var json = File.ReadAllText(CheminFichier);
            return JsonSerializer.Deserialize<ControllerState>(json, JsonOptions)
                ?? new ControllerState();
        }
        catch (Exception ex) when (ex is FileNotFoundException or DirectoryNotFoundException
                                      or IOException or JsonException or UnauthorizedAccessException)
        {
            return new ControllerState();
        }
    }

    /// <summary>Écrit le fichier via temp+move (pas de lecture d'un fichier à demi écrit).</summary>
    public void Sauvegarder(ControllerState etat)
    {
        ArgumentNullException.ThrowIfNull(etat);
        lock (_verrouEcriture)
        {
            Directory.CreateDirectory(_dossier);
            // The temp file sits next to the target, so the move is a rename on the same volume.
            var temporaire = CheminFichier + ".tmp";
            File.WriteAllText(temporaire, JsonSerializer.Serialize(etat, JsonOptions));
            // If serialisation or writing throws, the previous controller.json is left untouched.
            File.Move(temporaire, CheminFichier, overwrite: true);
        }
    }
}
