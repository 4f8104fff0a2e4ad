using RalneRo.Protocol;

namespace RalneRo.Controller.Core.Salon;

/// <summary>Un catalogue du salon, tel que gardé d'une session à l'autre.</summary>
public sealed record CatalogueEnCache(uint Version, IReadOnlyList<JeuSalon> Jeux);
