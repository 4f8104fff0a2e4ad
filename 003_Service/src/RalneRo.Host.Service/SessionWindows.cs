namespace RalneRo.Host.Service;

/// <summary>Une session Windows du poste telle que relevée par WTS.</summary>
/// <param name="Id">Identifiant de session.</param>
/// <param name="Active">Session active (WTSActive).</param>
/// <param name="Utilisateur">Utilisateur ouvert de la session, vide sans utilisateur.</param>
internal readonly record struct SessionWindows(int Id, bool Active, string Utilisateur);
