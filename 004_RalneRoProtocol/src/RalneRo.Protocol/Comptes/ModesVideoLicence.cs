using System;
using System.Collections.Generic;
using System.Linq;

namespace RalneRo.Protocol.Comptes;

/// <summary>
/// Les modes d'affichage que le serveur sait nommer dans le champ <c>modesVideo</c>
/// d'une licence.
///
/// <para>
/// Les noms figurent dans les licences JSON déjà émises : les changer invaliderait
/// tout ce qui est en circulation.
/// </para>
/// </summary>
public static class ModesVideoLicence
{
    /// <summary>
    /// Fluide is also the name Nom gives to any mode it does not list.
    /// </summary>
    public const string Fluide = "fluide";
    public const string Gris = "gris";
    public const string Ultra = "ultra";

    /// <summary>
    /// Le nom tel qu'il figure dans le champ <c>modesVideo</c>, quel que soit le mode.
    /// </summary>
    public static string Nom(ModeVideo mode) => mode switch
    {
        ModeVideo.Gris => Gris,
        ModeVideo.Ultra => Ultra,
        _ => Fluide
    };

    /// <summary>
    /// Ramène une saisie libre du serveur à des noms de modes connus et sans doublon,
    /// dans l'ordre de <see cref="Tous"/>.
    /// </summary>
    public static IReadOnlyList<string> Normaliser(IEnumerable<string>? modes)
    {
        // An empty result is read by DroitsLicence.PermetMode as every mode open.
        if (modes is null)
        {
            return [];
        }

        // Entries are trimmed and lowercased before the ordinal match, so " GRIS " counts as gris.
        // The set drops duplicates.
        var demandes = modes
            .Where(m => !string.IsNullOrWhiteSpace(m))
            .Select(m => m.Trim().ToLowerInvariant())
            .ToHashSet(StringComparer.Ordinal);

        var connus = new List<string>();
        // The output follows the order of Tous, and unknown names are dropped. For example,
        // ["GRIS", "fluide", "x"] gives ["fluide", "gris"].
        connus.AddRange(Tous.Where(demandes.Contains));
        return connus.AsReadOnly();
    }

    /// <summary>
    /// Dans un ordre fixe, pour que les menus et les messages déclinent toujours
    /// les modes dans le même ordre.
    /// </summary>
    public static IReadOnlyList<string> Tous { get; } = [Fluide, Ultra, Gris];
}
