namespace RalneRo.Host.Session.Streaming;

/// <summary>
/// État du streaming communiqué à l'interface : l'état du transport, son
/// libellé, et l'heure de la prochaine tentative pendant une reconnexion.
/// </summary>
public sealed record EtatStreaming(EtatConnexion Etat, string? Message, DateTimeOffset? ProchaineReconnexion = null);
