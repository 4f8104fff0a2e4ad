namespace RalneRo.Controller.Client.Fichiers;

/// <summary>Formatage des tailles de fichier pour l'affichage (fr-FR : unités base 1024,
/// « Ko/Mo/Go » — l'Explorateur Windows affiche aussi des puissances de 2).</summary>
public static class FormatTaille
{
    /// <summary>Taille lisible : « — » si inconnue (dossier, avant calcul) ; sinon
    /// « 12 345 o », « 1,2 Mo », « 3,40 Go »…</summary>
    public static string Octets(long octets)
    {
        // A negative size means unknown (folder, or not yet computed) and shows as a dash.
        if (octets < 0) return "—";
        if (octets < 1024) return $"{octets} o";
        // Example: 1536 bytes gives 1536 / 1024 = 1.5, shown as « 1,5 Ko » under a French culture.
        if (octets < 1024L * 1024) return $"{octets / 1024d:0.#} Ko";
        if (octets < 1024L * 1024 * 1024) return $"{octets / (1024d * 1024):0.#} Mo";
        if (octets < 1024L * 1024 * 1024 * 1024) return $"{octets / (1024d * 1024 * 1024):0.##} Go";
        return $"{octets / (1024d * 1024 * 1024 * 1024):0.##} To";
    }
}
