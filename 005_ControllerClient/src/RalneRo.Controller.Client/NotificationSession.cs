namespace RalneRo.Controller.Client;

/// <summary>
/// Message de la session pour l'utilisateur ; <paramref name="Gravite"/> : 0 information,
/// 1 avertissement, 2 erreur.
/// </summary>
public sealed record NotificationSession(string Message, int Gravite);
