using System.Text.Json.Serialization;
using RalneRo.Controller.Core.Session;
using RalneRo.Protocol.Comptes;

namespace RalneRo.Controller.Core.Reglages;

/// <summary>
/// Profil flux d'un usage. Mode est un identifiant de ControllerPresets, debit vaut 0 pour
/// reprendre ce que le preset propose et codec vaut un identifiant de ChoixCodecs.
/// </summary>
/// <param name="Mode">Identifiant du preset.</param>
/// <param name="Debit">Débit demandé, 0 = valeur du preset.</param>
/// <param name="Codec">Identifiant canonique de ChoixCodecs.</param>
public sealed record ProfilFlux(
    [property: JsonPropertyName("mode")] string Mode,
    [property: JsonPropertyName("debit")] int Debit,
    [property: JsonPropertyName("codec")] string Codec)
{
    /// <summary>Preset correspondant au mode.</summary>
    public PresetVideo Preset => ControllerPresets.ParCle(Mode);

    /// <summary>Débit tel qu il sera demandé au serveur : 0 reste 0.</summary>
    public ushort DebitNormalise => ControllerPresets.NormaliserDebit(Debit);

    /// <summary>Mode, débit et codec normalisés ensemble.</summary>
    public ProfilFlux Normaliser() => new(
        ControllerPresets.ParCle(Mode).Cle,
        ControllerPresets.NormaliserDebit(Debit),
        ChoixCodecs.Normaliser(Codec));
}

/// <summary>
/// Règles pures qui transforment un profil sauvegardé en réglage réellement envoyé.
/// </summary>
public static class ReglagesFlux
{
    /// <summary>Profil appliqué par la connexion ordinaire du contrôleur.</summary>
    public static ProfilFlux DefautStandard { get; } = new(ControllerPresets.Defaut.Cle, 0, "auto");

    /// <summary>Profil jeu : Ultra sans plafond explicite.</summary>
    public static ProfilFlux DefautJeu { get; } = new("ultra", 0, "auto");

    /// <summary>
    /// Réglages de l'entrée du carnet, normalisés. Absence : repli sur les défauts canoniques.
    /// </summary>
    public static ReglagesConnexion Resoudre(Carnet.EntreeCarnet? entree)
    {
        // A null entry and an entry with no Flux both give the default pair.
        var flux = entree?.Flux;
        if (flux is null)
            return new ReglagesConnexion(DefautStandard, DefautJeu);
        // Null Standard or Jeu profiles inside a saved entry are replaced by the defaults here
        // too.
        return flux.Normaliser();
    }

    /// <summary>
    /// Preset réellement demandé : un profil Ultra non autorisé après accusé de réception
    /// retombe sur le preset par défaut.
    /// </summary>
    public static PresetVideo PresetApplicable(ProfilFlux profil, bool accuseRecu, bool ultraAutorise)
    {
        ArgumentNullException.ThrowIfNull(profil);

        PresetVideo preset = profil.Preset;

        // The downgrade applies only once the acknowledgement has arrived. Before that, Ultra is
        // kept even if not authorised. Example: ultra with accuseRecu=false stays ultra. With
        // accuseRecu=true and ultraAutorise=false it becomes ControllerPresets.Defaut.
        if (preset.EstUltra && !ultraAutorise && accuseRecu)
            preset = ControllerPresets.Defaut;

        return preset;
    }

    /// <summary>
    /// Limite un profil aux droits de licence reellement accordes.
    /// </summary>
    public static ProfilFlux Limiter(ProfilFlux profil, DroitsLicence droits)
    {
        ArgumentNullException.ThrowIfNull(profil);
        ArgumentNullException.ThrowIfNull(droits);

        // Limits apply to the canonical preset and bitrate, so an unknown mode or raw bitrate is
        // resolved before capping.
        var normalise = profil.Normaliser();
        // Only the preset and bitrate depend on the licence. The normalised codec is passed
        // through unchanged.
        return new ProfilFlux(
            ControllerPresets.Limiter(normalise.Preset, droits).Cle,
            ControllerPresets.LimiterDebit(normalise.DebitNormalise, droits),
            normalise.Codec);
    }
}
