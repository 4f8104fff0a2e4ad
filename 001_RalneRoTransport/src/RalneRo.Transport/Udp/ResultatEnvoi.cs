namespace RalneRo.Transport;

/// <summary>Résultat d'un envoi.</summary>
public readonly record struct ResultatEnvoi(bool Pris, byte[]? MarqueurWebSocket);
