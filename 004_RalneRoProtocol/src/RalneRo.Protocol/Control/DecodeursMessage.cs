namespace RalneRo.Protocol.Control;

using System;
using System.Collections.Generic;

/// <summary>
/// Message de contrôle par lequel la télécommande annonce les codecs de décodage qu'elle
/// prend en charge, ainsi que ses préférences d'affichage et de presse-papiers.
/// </summary>
public sealed record DecodeursMessage : ControlMessage
{
    public override string Type => "decodeurs";

    /// <summary>
    /// Liste ordonnée des codecs annoncés par la télécommande, en ordre de préférence
    /// <b>décroissant</b>.
    /// </summary>
    public IReadOnlyList<string> Decodeurs { get; init; } = Array.Empty<string>();

    /// <summary>
    /// Cadence d'affichage maximale souhaitée (images par seconde). Absente si la
    /// télécommande ne l'indique pas.
    /// </summary>
    public int? CadenceEcran { get; init; }

    /// <summary>
    /// Inclusive bounds: 24 and 240 are accepted, while 23 or 241 makes CadenceEcranValide null
    /// rather than being clamped.
    /// </summary>
    public const int CadenceEcranMin = 24;
    public const int CadenceEcranMax = 240;

    /// <summary>
    /// <see cref="CadenceEcran"/> validée : une valeur hors de
    /// [<see cref="CadenceEcranMin"/>;<see cref="CadenceEcranMax"/>] donne <c>null</c>.
    /// </summary>
    public int? CadenceEcranValide =>
        CadenceEcran is >= CadenceEcranMin and <= CadenceEcranMax ? CadenceEcran : null;

    /// <summary>
    /// Définition d'affichage <c>largeur x hauteur</c> souhaitée par la télécommande.
    /// Absente si non indiquée.
    /// </summary>
    public int? LargeurEcran { get; init; }
    /// <summary>
    /// Width and height are validated as a pair, so sending only one of them yields no definition
    /// at all.
    /// </summary>
    public int? HauteurEcran { get; init; }

    /// <summary>
    /// La télécommande active la synchronisation du presse-papiers pour les images.
    /// </summary>
    public bool? PressePapiersImages { get; init; }

    /// <summary>
    /// La télécommande demande le collage <b>différé</b> des fichiers copiés.
    /// </summary>
    public bool? CollageDiffere { get; init; }

    /// <summary>
    /// Inclusive bounds are checked on each side independently. 320x16384 is accepted, but 1920x200
    /// rejects the whole pair and gives null.
    /// </summary>
    public const int DimensionEcranMin = 320;
    public const int DimensionEcranMax = 16384;

    /// <summary>
    /// <see cref="LargeurEcran"/>/<see cref="HauteurEcran"/> validés : si l'une des deux
    /// valeurs est absente ou hors de
    /// [<see cref="DimensionEcranMin"/>;<see cref="DimensionEcranMax"/>], le résultat est <c>null</c>.
    /// </summary>
    public (int Largeur, int Hauteur)? DefinitionEcranValide =>
        LargeurEcran is >= DimensionEcranMin and <= DimensionEcranMax
            && HauteurEcran is >= DimensionEcranMin and <= DimensionEcranMax
            ? (LargeurEcran!.Value, HauteurEcran!.Value)
            : null;

    /// <summary>
    /// Identifiant de la télécommande à l'origine de cette connexion, s'il est fourni.
    /// </summary>
    public string? ViewerId { get; init; }
}
