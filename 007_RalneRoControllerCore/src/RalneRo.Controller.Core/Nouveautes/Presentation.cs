namespace RalneRo.Controller.Core.Nouveautes;

/// <summary>Une ligne prête à afficher.</summary>
public sealed record LigneNouveaute(GenreNouveaute Genre, string Texte);

/// <summary>Une version préparée : libellé canonique, date lisible, lignes.</summary>
public sealed record NoteAffichee(string Id, string Date, IReadOnlyList<LigneNouveaute> Lignes);
