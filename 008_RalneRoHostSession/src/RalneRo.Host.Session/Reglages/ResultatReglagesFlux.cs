using RalneRo.Controller.Core.Reglages;

namespace RalneRo.Host.Session.Reglages;

/// <summary>
/// Résultat de la modification des réglages du flux.
/// <paramref name="Memoriser"/> indique si les réglages doivent être mémorisés.
/// </summary>
public sealed record ResultatReglagesFlux(ReglagesConnexion Reglages, bool Memoriser);
