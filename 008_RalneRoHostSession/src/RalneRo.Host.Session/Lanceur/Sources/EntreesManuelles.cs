using System.Text.Json;

namespace RalneRo.Host.Session.Lanceur.Sources;

/// <summary>
/// Le fichier des entrées ajoutées à la main au Salon (<see cref="NomFichier"/> dans le
/// dossier d'état) : un tableau JSON d'<see cref="EntreeManuelle"/>. L'interface le
/// réécrit entier par l'agent (<c>FichierEtat.EntreesSalon</c>) ; l'agent le relit.
/// </summary>
public static class EntreesManuelles
{
    /// <summary>Nom du fichier dans le dossier d'état.</summary>
    public const string NomFichier = "salon-entrees.json";

    private static readonly JsonSerializerOptions Json = new() { WriteIndented = true };

    /// <summary>Le fichier des entrées d'un dossier d'état.</summary>
    public static string Chemin(string dossierEtat) => Path.Combine(dossierEtat, NomFichier);

    /// <summary>Les entrées du fichier ; aucune s'il est absent ou illisible.</summary>
    public static IReadOnlyList<EntreeManuelle> Lire(string chemin)
    {
        try
        {
            return JsonSerializer.Deserialize<List<EntreeManuelle?>>(File.ReadAllBytes(chemin), Json)?
                .OfType<EntreeManuelle>().ToList() ?? [];
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or JsonException)
        {
            return [];
        }
    }

    /// <summary>
    /// La liste augmentée de <paramref name="entree"/>, qui reçoit le numéro suivant le plus
    /// grand déjà pris (<paramref name="ajoutee"/>).
    /// </summary>
    /// <exception cref="ArgumentException">Entrée refusée (<see cref="Refus"/>).</exception>
    public static IReadOnlyList<EntreeManuelle> AvecAjout(
        IReadOnlyList<EntreeManuelle> entrees, EntreeManuelle entree, out EntreeManuelle ajoutee)
    {
        ArgumentNullException.ThrowIfNull(entrees);
        ArgumentNullException.ThrowIfNull(entree);
        if (Refus(entree) is { } refus)
        {
            throw new ArgumentException(refus, nameof(entree));
        }
        ajoutee = entree with { Id = entrees.Select(e => e.Id).DefaultIfEmpty(0).Max() + 1 };
        return [.. entrees, ajoutee];
    }

    /// <summary>La liste sans l'entrée numéro <paramref name="id"/>.</summary>
    public static IReadOnlyList<EntreeManuelle> SansEntree(IReadOnlyList<EntreeManuelle> entrees, int id)
        => [.. entrees.Where(e => e.Id != id)];

    /// <summary>Le contenu du fichier.</summary>
    public static string Serialiser(IReadOnlyList<EntreeManuelle> entrees) => JsonSerializer.Serialize(entrees, Json);

    /// <summary>
    /// Pourquoi l'entrée ne peut pas figurer au Salon ; <c>null</c> si elle le peut. Elle
    /// porte un nom et soit un programme (chemin complet), soit une adresse de lancement
    /// (URI absolue, hors <c>file:</c>) ; son image est un chemin complet.
    /// </summary>
    public static string? Refus(EntreeManuelle entree)
    {
        ArgumentNullException.ThrowIfNull(entree);
        if (Inventaire.Titre(entree.Nom) is null)
            return "Donnez un nom à ce jeu.";
        var programme = string.IsNullOrWhiteSpace(entree.Programme) ? null : entree.Programme;
        var adresse = string.IsNullOrWhiteSpace(entree.Adresse) ? null : entree.Adresse;
        if (programme is null && adresse is null)
            return "Indiquez le programme à lancer ou son adresse.";
        if (programme is not null && adresse is not null)
            return "Un programme ou une adresse, pas les deux.";
        if (programme is not null && !Path.IsPathFullyQualified(programme))
            return "Le programme doit être désigné par son chemin complet.";
        if (adresse is not null
            && (!Uri.TryCreate(adresse, UriKind.Absolute, out var uri) || uri.IsFile || uri.Scheme.Length < 2))
            return "Adresse de lancement invalide (par exemple steam://rungameid/570).";
        if (!string.IsNullOrWhiteSpace(entree.Jaquette) && !Path.IsPathFullyQualified(entree.Jaquette))
            return "L'image doit être désignée par son chemin complet.";
        return null;
    }
}
