namespace RalneRo.Host.Service.PiloteManette;

/// <summary>Un périphérique du bus de manettes virtuelles.</summary>
/// <param name="Instance">Identifiant d'instance du périphérique (<c>ROOT\SYSTEM\0001</c>…).</param>
/// <param name="InfOem">Pilote installé, nom dans le magasin (<c>oem12.inf</c>) ; null sans pilote.</param>
public sealed record NoeudBus(string Instance, string? InfOem);
