using System.Text;
using RalneRo.Protocol;

namespace RalneRo.Host.Session.Lanceur;

/// <summary>
/// Le catalogue exposé au contrôleur.
///
/// Un jeu est une <b>adresse de lancement</b>, un nom et une jaquette — et sa
/// <b>provenance</b>. Il n'est jamais un fichier résolu côté teneur : un jeu
/// Steam tient en une URI.
///
/// La catégorie ne se déduit pas de l'adresse : la provenance est portée telle
/// quelle par le jeu.
/// </summary>
/// <param name="DossierInstallation">Le dossier relevé à l'inventaire ;
/// <c>null</c> s'il n'est pas connu.</param>
/// <param name="Jaquette">L'<b>adresse de la jaquette</b>, jamais des octets.</param>
/// <param name="DernierePartieUnix">La <b>dernière partie</b>, en secondes
/// Unix — <c>0</c> si inconnue.</param>
/// <param name="LanceurTiers">Le jeu est confié à un <b>lanceur tiers</b>
/// détecté sur la machine, ouvert plutôt que de lancer directement l'action.</param>
/// <param name="ExecutableSuivi">L'<b>exécutable dont on attend la sortie</b>
/// après le lancement — <c>null</c> quand on n'attend rien.</param>
public sealed record JeuInventorie(
    string Id,
    string Titre,
    SourceJeu Source,
    ActionLancement Action,
    string? DossierInstallation = null,
    string? Jaquette = null,
    long DernierePartieUnix = 0,
    bool LanceurTiers = false,
    string? ExecutableSuivi = null);

/// <summary>La mécanique de l'inventaire, pure : elle ne touche ni au système ni
/// au réseau, et c'est ce qui la rend testable sans rien simuler.</summary>
public static class Inventaire
{
    private const string Motif = "…";

    /// <summary>Le titre, <b>tel qu'on peut le porter</b> — une ligne d'interface :
    /// caractères de contrôle remplacés par une espace, blancs de bord retirés,
    /// et au plus 128 octets UTF-8, tronqué avec des points de suspension au-delà.
    /// <c>null</c> pour un titre vide.</summary>
    public static string? Titre(string? brut)
    {
        if (string.IsNullOrWhiteSpace(brut)) return null;

        // Les caractères de contrôle C0 et DEL deviennent une espace ; les
        // caractères au-delà ne sont pas touchés, pour garder les titres
        // écrits dans d'autres alphabets.
        var texte = brut.Trim();
        var sb = new StringBuilder(texte.Length);
        for (var i = 0; i < texte.Length; i++)
        {
            var c = texte[i];
            sb.Append(c < ' ' || c == '\u007F' ? ' ' : c);
        }
        var propre = sb.ToString().Trim();

        const int PlafondOctets = 128;
        if (Encoding.UTF8.GetByteCount(propre) <= PlafondOctets)
            return propre.Length == 0 ? null : propre;

        var longueur = propre.Length;
        while (longueur > 0
               && Encoding.UTF8.GetByteCount(propre.AsSpan(0, longueur)) > PlafondOctets - Motif.Length * 3)
            longueur--;
        if (longueur > 0 && char.IsHighSurrogate(propre[longueur - 1]))
            longueur--;
        return propre[..longueur].TrimEnd() + Motif;
    }

    /// <summary>Le fichier à montrer pour un chemin : lui-même s'il existe,
    /// <c>null</c> sinon, y compris quand le chemin ne peut être examiné.</summary>
    public static string? FichierExistant(string? chemin)
    {
        try
        {
            return !string.IsNullOrEmpty(chemin) && File.Exists(chemin) ? chemin : null;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException
            or ArgumentException or NotSupportedException)
        {
            return null;
        }
    }
}
