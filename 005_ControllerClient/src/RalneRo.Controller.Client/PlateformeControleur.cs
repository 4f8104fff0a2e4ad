using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using RalneRo.Controller.Client.Micro;
using RalneRo.Controller.Client.PressePapiers;
using RalneRo.Media;

namespace RalneRo.Controller.Client;

/// <summary>
/// Les rôles liés à la plateforme d'exécution, injectés une fois pour toutes par l'hébergeant
/// lors de la composition.
/// </summary>
public static class PlateformeControleur
{
    /// <summary>Fabrique de décodeur Opus, fournie par l'hébergeant.</summary>
    public static Func<IDecodeurOpus>? FabriqueDecodeurOpus { get; set; }

    /// <summary>
    /// Le journal fourni par l'hébergeant.
    /// </summary>
    public static ILogger Journal { get; set; } = NullLogger.Instance;

    /// <summary>Fabrique optionnelle de sortie audio côté plateforme.</summary>
    public static Func<ILogger, ILecteurAudio?> FabriqueLecteurAudio { get; set; } = _ => null;

    /// <summary>Fabrique de capture micro montante optionnelle.</summary>
    public static Func<ILogger, ICaptureMicro?> FabriqueCaptureMicro { get; set; } = _ => null;

    /// <summary>Abstraction du presse-papiers hôte pour la couche partagée.</summary>
    public static Func<IPressePapiersLocal?> FabriquePressePapiers { get; set; } = () => null;

    /// <summary>Seuils du tampon de son (en paquets) : début, minimum et maximum.</summary>
    public static (int Debut, int Min, int Max) TamponAudio { get; set; } = (3, 8, 12);

    /// <summary>Fabrique du décodeur vidéo d'une image.</summary>
    public static Func<string, IDecodeurVideo> FabriqueDecodeurVideo { get; set; } =
        codec => new DecodeurH264(true, FamillePour(codec));

    /// <summary>
    /// Décodeurs vidéo proposables, dans l'ordre de préférence : AV1 et H.265 si le matériel les décode,
    /// puis H.264. Sans bibliothèque <c>FFmpeg</c> utilisable, la liste est vide.
    /// </summary>
    public static Func<IReadOnlyList<string>> DecodeursVideo { get; set; } = () =>
        FFmpegChargement.TenterChargement()
            ? [.. (DecodeurH264.Av1MaterielDisponible() ? new[] { "av1" } : []),
               .. (DecodeurH264.H265MaterielDisponible() ? new[] { "h265" } : []),
               "h264"]
            : [];

    /// <summary>
    /// Fournit le dossier de réception d'un fichier par presse-papiers distant.
    /// </summary>
    public static Func<string> DossierReceptionPressePapiers { get; set; } =
        () => Path.Combine(Path.GetTempPath(), "RalneRo", "presse-papiers");

    /// <summary>Famille de format associée au nom d'un codec d'image. H.264 et codecs inconnus sont <c>H264</c>.</summary>
    public static FamilleVideo FamillePour(string codec) => codec switch
    {
        "av1" => FamilleVideo.Av1,
        "h265" => FamilleVideo.H265,
        _ => FamilleVideo.H264,
    };
}
