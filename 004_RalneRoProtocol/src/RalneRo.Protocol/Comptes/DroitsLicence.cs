using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Serialization;

namespace RalneRo.Protocol.Comptes;

/// <summary>
/// Ce que le serveur accorde au client.
/// </summary>
public sealed record DroitsLicence
{
    /// <summary>
    /// These two literals are the offer names carried in the JSON. Leaving the offer out of the
    /// JSON keeps the default "libre".
    /// </summary>
    public const string OffreLibre = "libre";
    public const string OffreGratuite = "gratuit";

    /// <summary>
    /// Offre commerciale du client : <c>libre</c>, <c>gratuit</c> ou un autre nom d'offre.
    /// </summary>
    [JsonPropertyName("offre")]
    public string Offre { get; init; } = OffreLibre;

    /// <summary>
    /// Nombre maximal de sessions de contrôle simultanées. <c>0</c> = illimité.
    /// </summary>
    [JsonPropertyName("sessionsSimultanees")]
    public int SessionsSimultanees { get; init; }

    /// <summary>
    /// Options accordées, sous les noms de <see cref="OptionsLicence"/>.
    /// </summary>
    [JsonPropertyName("options")]
    public IReadOnlyList<string> Options { get; init; } = [];

    /// <summary>
    /// Fin de validité (UTC).
    /// </summary>
    [JsonPropertyName("finUtc")]
    public DateTime? FinUtc { get; init; }

    /// <summary>
    /// Durée maximale d'une session de contrôle. <c>0</c> = illimitée.
    /// </summary>
    [JsonPropertyName("dureeSessionMinutes")]
    public int DureeSessionMinutes { get; init; }

    /// <summary>
    /// Débit vidéo maximal autorisé. <c>0</c> = illimité.
    /// </summary>
    [JsonPropertyName("debitMax")]
    public int DebitMax { get; init; }

    /// <summary>
    /// Modes d'affichage proposés, sous les noms de <see cref="ModesVideoLicence"/>.
    /// Vide = tous les modes. Le mode Ultra exige en plus l'option <c>ultra</c>.
    /// </summary>
    [JsonPropertyName("modesVideo")]
    public IReadOnlyList<string> ModesVideo { get; init; } = [];

    /// <summary>
    /// Débit supposé par le débit <c>0</c> (automatique) : il n'est permis que si le
    /// plafond l'atteint.
    /// </summary>
    public const int DebitAutoMax = 130;

    /// <summary>
    /// Offre libre avec toutes les options.
    /// </summary>
    public static DroitsLicence ToutPermis { get; } = new()
    {
        Offre = OffreLibre,
        SessionsSimultanees = 0,
        Options = OptionsLicence.Toutes
    };

    /// <summary>
    /// Offre gratuite : une session, transfert de fichiers seul, 30 minutes, débit
    /// plafonné, mode fluide.
    /// </summary>
    public static DroitsLicence GratuitParDefaut { get; } = new()
    {
        Offre = OffreGratuite,
        SessionsSimultanees = 1,
        Options = [OptionsLicence.Fichiers],
        DureeSessionMinutes = 30,
        DebitMax = 200,
        ModesVideo = [ModesVideoLicence.Fluide],
    };

    /// <summary>La durée maximale telle qu'elle se lit, ou absent si la licence ne la limite pas.</summary>
    [JsonIgnore]
    public TimeSpan? DureeSession
        => DureeSessionMinutes > 0 ? TimeSpan.FromMinutes(DureeSessionMinutes) : null;

    /// <summary>Vrai si le mode d'affichage est ouvert par cette licence et l'option qui le porte accordée.</summary>
    public bool PermetMode(ModeVideo mode)
    {
        // Ultra needs the ultra option even when ModesVideo is empty, so an empty list alone never
        // opens it.
        if (mode == ModeVideo.Ultra && !Permet(OptionsLicence.Ultra))
        {
            return false;
        }

        // A null or empty list opens every mode. The match is ordinal and case-sensitive, so
        // stored names must already be lowercase, as Normaliser makes them.
        return ModesVideo is null
            || ModesVideo.Count <= 0
            || ModesVideo.Contains(ModesVideoLicence.Nom(mode), StringComparer.Ordinal);
    }

    /// <summary>Vrai si le débit demandé ne dépasse pas le plafond de la licence.</summary>
    public bool PermetDebit(int debit)
    {
        // A zero or negative cap means no ceiling: every value passes, even a negative one.
        if (DebitMax <= 0)
        {
            return true;
        }

        // Debit 0 (automatic) is taken as DebitAutoMax. With a cap of 200, auto passes. With a cap
        // of 100, auto is refused but 80 passes. Negative values are refused under a cap.
        return debit == 0 ? DebitMax >= DebitAutoMax : debit > 0 && debit <= DebitMax;
    }

    /// <summary>
    /// Manette also grants ModeJeu, in line with OptionsLicence.Normaliser. A null list grants
    /// nothing, and names match ordinally.
    /// </summary>
    public bool Permet(string option)
        => Options?.Contains(option, StringComparer.Ordinal) == true
           || (option == OptionsLicence.ModeJeu
               && Options?.Contains(OptionsLicence.Manette, StringComparer.Ordinal) == true);

    /// <summary>
    /// Vrai si le client peut accepter une session de plus, compte tenu des sessions
    /// déjà actives (<paramref name="postesEnCours"/>).
    /// </summary>
    public bool PermetUnPosteDePlus(int postesEnCours)
        => SessionsSimultanees <= 0 || postesEnCours < SessionsSimultanees;
}
