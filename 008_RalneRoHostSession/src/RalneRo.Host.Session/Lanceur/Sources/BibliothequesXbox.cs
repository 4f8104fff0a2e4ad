using System.Buffers.Binary;
using System.Text;

namespace RalneRo.Host.Session.Lanceur.Sources;

/// <summary>
/// Les bibliothèques de l'application Xbox à la racine d'un lecteur : les dossiers listés
/// par son fichier <c>.GamingRoot</c> (à défaut, <c>XboxGames</c>), où chaque jeu tient
/// dans <c>&lt;Jeu&gt;\Content</c> avec son <c>MicrosoftGame.config</c>.
/// </summary>
public static class BibliothequesXbox
{
    /// <summary>Bibliothèque créée par défaut par l'application Xbox.</summary>
    public const string DossierParDefaut = "XboxGames";

    /// <summary>Les paquets de jeu des bibliothèques du lecteur.</summary>
    public static IEnumerable<PaquetXbox> Paquets(string racineLecteur)
    {
        ArgumentNullException.ThrowIfNull(racineLecteur);
        var paquets = new List<PaquetXbox>();
        foreach (var bibliotheque in Bibliotheques(racineLecteur))
        {
            string[] jeux;
            try
            {
                jeux = Directory.GetDirectories(bibliotheque);
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            {
                continue;
            }
            foreach (var jeu in jeux)
            {
                var contenu = Path.Combine(jeu, "Content");
                var dossier = File.Exists(Path.Combine(contenu, "MicrosoftGame.config")) ? contenu
                    : File.Exists(Path.Combine(jeu, "MicrosoftGame.config")) ? jeu
                    : null;
                if (dossier is not null)
                {
                    paquets.Add(new PaquetXbox(dossier));
                }
            }
        }
        return paquets;
    }

    /// <summary>
    /// Dossiers de bibliothèque du lecteur. <c>.GamingRoot</c> : « RGBX », un nombre
    /// (uint32), puis autant de chemins relatifs à la racine en UTF-16 terminés par un nul.
    /// </summary>
    internal static IReadOnlyList<string> Bibliotheques(string racineLecteur)
    {
        var dossiers = new List<string>();
        try
        {
            var octets = File.ReadAllBytes(Path.Combine(racineLecteur, ".GamingRoot"));
            if (octets.Length >= 8 && octets.AsSpan(0, 4).SequenceEqual("RGBX"u8))
            {
                var nombre = BinaryPrimitives.ReadUInt32LittleEndian(octets.AsSpan(4));
                var noms = Encoding.Unicode.GetString(octets, 8, (octets.Length - 8) & ~1)
                    .Split('\0', StringSplitOptions.RemoveEmptyEntries);
                foreach (var nom in noms.Take((int)Math.Min(nombre, 64)))
                {
                    dossiers.Add(Path.Combine(racineLecteur, nom.TrimStart('\\', '/')));
                }
            }
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            // Pas de fichier lisible : la bibliothèque par défaut.
        }
        if (dossiers.Count == 0)
        {
            dossiers.Add(Path.Combine(racineLecteur, DossierParDefaut));
        }
        return dossiers.Distinct(StringComparer.OrdinalIgnoreCase).ToList();
    }
}
