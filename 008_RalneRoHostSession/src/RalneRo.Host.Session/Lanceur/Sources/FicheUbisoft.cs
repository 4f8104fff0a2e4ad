namespace RalneRo.Host.Session.Lanceur.Sources;

/// <summary>Une installation annoncée par le lanceur Ubisoft : son numéro de jeu, son dossier et son nom.</summary>
public sealed record FicheUbisoft(string IdJeu, string? Dossier, string? Nom);
