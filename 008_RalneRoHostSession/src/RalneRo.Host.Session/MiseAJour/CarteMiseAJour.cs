namespace RalneRo.Host.Session.MiseAJour;

/// <summary>Carte de mise à jour de la fenêtre principale : titre, message et, s'il y a lieu, le libellé du bouton.</summary>
public sealed record CarteMiseAJour(string Titre, string Texte, string? Bouton);
