namespace RalneRo.Host.Session.Lanceur;

/// <summary>Ligne de l'instantané des processus de la session.</summary>
public sealed record ProcessusSession(int Pid, string Image);
