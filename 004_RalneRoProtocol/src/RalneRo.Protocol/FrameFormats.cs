using RalneRo.Protocol.Comptes;

namespace RalneRo.Protocol;

/// <summary>
/// Correspondances entre les codecs négociés (noms de <see cref="CodecsVideo"/>), les
/// formats d'image sur le fil (<see cref="FrameFormat"/>) et les modes vidéo.
/// </summary>
public static class FrameFormats
{
    /// <summary>Vrai si l'octet de mode d'un réglage vidéo est un <see cref="ModeVideo"/> connu.</summary>
    public static bool EstModeValide(byte mode) => Enum.IsDefined((ModeVideo)mode);

    /// <summary>Vrai pour un format de codec vidéo (tout sauf le JPEG).</summary>
    public static bool EstVideo(FrameFormat format) => format != FrameFormat.Jpeg && Enum.IsDefined(format);

    /// <summary>Format d'image d'un codec négocié ; <c>jpeg</c> ou inconnu → <see cref="FrameFormat.Jpeg"/>.</summary>
    public static FrameFormat PourCodec(string codec) => codec switch
    {
        CodecsVideo.H264 => FrameFormat.H264,
        CodecsVideo.H265 => FrameFormat.H265,
        CodecsVideo.Av1 => FrameFormat.Av1,
        _ => FrameFormat.Jpeg
    };

    /// <summary>Nom du mode vidéo, tel que l'accusé de réglage le porte.</summary>
    public static string NomMode(ModeVideo mode) => ModesVideoLicence.Nom(mode);
}
