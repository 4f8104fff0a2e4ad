using System;
using System.Collections.Generic;
using System.Linq;

namespace RalneRo.Protocol.Comptes;

/// <summary>
/// Les options que le serveur sait nommer dans le champ <c>options</c> d'une licence.
///
/// <para>
/// Les noms figurent dans les licences JSON déjà émises : les changer invaliderait tout
/// ce qui est en circulation.
/// </para>
/// </summary>
public static class OptionsLicence
{
    public const string Fichiers = "fichiers";
    public const string Son = "son";
    public const string Micro = "micro";
    public const string Tunnels = "tunnels";
    /// <summary>
    /// ModeJeu is implied by Manette here in Normaliser and again in DroitsLicence.Permet.
    /// </summary>
    public const string ModeJeu = "mode-jeu";
    public const string Manette = "manette";
    public const string Ultra = "ultra";
    public const string SessionsRdp = "sessions-rdp";

    /// <summary>
    /// Télémétrie des postes.
    /// </summary>
    public const string Telemetrie = "telemetrie";

    /// <summary>
    /// Le nom tel qu'il s'affiche, plutôt que le littéral de la licence.
    /// </summary>
    public static string Libelle(string option) => option switch
    {
        Fichiers => "Transfert de fichiers",
        Son => "Son du poste distant",
        Micro => "Micro",
        Tunnels => "Tunnels (redirection de ports)",
        ModeJeu => "Mode Jeu et Mode Salon",
        Manette => "Manette",
        Ultra => "Mode Ultra",
        SessionsRdp => "Sessions Bureau à distance",
        Telemetrie => "Télémétrie des postes",
        _ => option
    };

    /// <summary>
    /// Ramène une saisie libre du serveur à des noms d'options connus et sans doublon,
    /// dans l'ordre de <see cref="Toutes"/>.
    /// </summary>
    public static IReadOnlyList<string> Normaliser(IEnumerable<string>? options)
    {
        // No options at all yields an empty list, which grants nothing.
        if (options is null)
        {
            return [];
        }

        // Entries are trimmed and lowercased, so " Son " matches son. The set also removes
        // repeated names.
        var demandees = options
            .Where(o => !string.IsNullOrWhiteSpace(o))
            .Select(o => o.Trim().ToLowerInvariant())
            .ToHashSet(StringComparer.Ordinal);
        // Manette implies ModeJeu. It is added before the filter, so it still lands in the order
        // of Toutes: ["manette"] gives ["mode-jeu", "manette"].
        if (demandees.Contains(Manette))
        {
            demandees.Add(ModeJeu);
        }

        var connues = new List<string>();
        // Only names found in Toutes survive. Unknown options are silently dropped, and the order
        // comes from Toutes, not from the input.
        connues.AddRange(Toutes.Where(demandees.Contains));
        return connues.AsReadOnly();
    }

    /// <summary>
    /// Dans l'ordre de <see cref="Libelle"/>, pour que les menus et les messages
    /// déclinent toujours les options dans le même ordre.
    /// </summary>
    public static IReadOnlyList<string> Toutes { get; } =
    [
        Fichiers, Son, Micro, Tunnels, ModeJeu, Manette, Ultra, SessionsRdp, Telemetrie
    ];
}
