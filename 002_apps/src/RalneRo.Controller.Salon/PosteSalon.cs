using System;

namespace RalneRo.Controller.Salon;

/// <summary>
/// Poste distant proposé par le salon : son identifiant, son nom, s'il est favori
/// et sa dernière utilisation.
/// </summary>
public sealed record PosteSalon(
    string MachineId,
    string Nom,
    bool Favori = false,
    DateTime? DerniereUtilisation = null)
{
    /// <summary>L'identifiant tel qu'on l'épelle, "123 456 789" plutôt que la suite brute.</summary>
    public string IdFormate => MachineId.Length == 9
        ? $"{MachineId[..3]} {MachineId[3..6]} {MachineId[6..]}"
        : MachineId;
}
