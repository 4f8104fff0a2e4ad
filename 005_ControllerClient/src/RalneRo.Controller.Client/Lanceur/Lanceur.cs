using System;
using System.Collections.Generic;
using System.IO;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using RalneRo.Protocol;

namespace RalneRo.Controller.Client.Lanceur;

/// <summary>Le catalogue servi par l'hôte, avec l'indication de mise à jour.</summary>
public sealed record CatalogueLanceur(uint Version, bool AJour, IReadOnlyList<JeuSalon> Jeux);

/// <summary>
/// Échec du lanceur, expliqué à l'opérateur dans une alerte plutôt que passé sous silence.
/// </summary>
public sealed class LanceurException : IOException
{
    /// <summary>Explication destinée à une alerte.</summary>
    public LanceurException(string message) : base(message) { }
}
