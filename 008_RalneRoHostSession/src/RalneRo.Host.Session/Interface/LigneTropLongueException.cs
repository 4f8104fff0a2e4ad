namespace RalneRo.Host.Session.Interface;

/// <summary>Ligne du canal local au-delà de la taille permise.</summary>
public sealed class LigneTropLongueException(string message) : Exception(message);
