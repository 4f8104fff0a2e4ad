using System.Text;

namespace RalneRo.Protocol;

/// <summary>
/// Une entrée de la bibliothèque partagée : ce jeu existe, chez l'hôte qui l'annonce.
///
/// La jaquette ne figure pas ici, seulement son empreinte.
/// </summary>
public sealed record JeuSalon(
    string Id,
    string Titre,
    SourceJeu Source,
    DrapeauxJeu Drapeaux,
    long DernierePartieUnix,
    uint EmpreinteJaquette)
{
    /// <summary>Indique si l'hôte annonce une jaquette.</summary>
    public bool AJaquette => EmpreinteJaquette != 0;

    // Longueur + id, longueur + titre, source, drapeaux, dernière partie, empreinte de jaquette.
    internal int Taille => 1 + Encoding.ASCII.GetByteCount(Id) + 1 + Encoding.UTF8.GetByteCount(Titre) + 2 + 8 + 4;

    /// <summary>
    /// Taille counts Id as ASCII and Titre as UTF-8. It matches the encoded size only for entries
    /// that pass this check.
    /// </summary>
    internal bool Valide() => IdJeuSalon.EstValide(Id) && CodecSalon.TexteCourtValide(Titre, ProtocolLimits.MaxTitreJeuSalonBytes, false);
}
