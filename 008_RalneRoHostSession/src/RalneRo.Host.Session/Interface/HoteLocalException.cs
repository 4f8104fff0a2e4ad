namespace RalneRo.Host.Session.Interface;

/// <summary>L'agent local est injoignable ou a refusé la demande ; le message est affichable.</summary>
public sealed class HoteLocalException(string message) : IOException(message);
