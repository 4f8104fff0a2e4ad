using FFmpeg.AutoGen;

namespace RalneRo.Media;

/// <summary>
/// Chemin matériel Direct3D 11 du décodeur : sonde des profils du GPU et surface de la
/// dernière image décodée.
/// </summary>
public sealed unsafe partial class DecodeurH264
{
    /// <summary>
    /// Sonde le décodage matériel d'une famille : décodeur <paramref name="nom"/> connu de
    /// cette build FFmpeg, périphérique D3D11VA ouvert, profil offert par le GPU en NV12.
    /// Un refus est une réponse normale, avec sa raison.
    /// </summary>
    private static (bool Ok, string Motif) Sonder(string nom, Func<nint> trouver, Guid profilD3D11, string nomProfil)
    {
        if (!OperatingSystem.IsWindows())
            return (false, $"décodage matériel {nom} : Direct3D 11, Windows uniquement");
        if (string.Equals(Environment.GetEnvironmentVariable("RALNERO_DECODAGE"),
                          "logiciel", StringComparison.OrdinalIgnoreCase))
            return (false, "RALNERO_DECODAGE=logiciel : décodage matériel désactivé");
        if (!FFmpegChargement.TenterChargement())
            return (false, "FFmpeg indisponible : " + FFmpegChargement.DernierEchec);
        if (trouver() == 0)
            return (false, $"cette build FFmpeg ne connaît pas le décodeur {nom}");

        AVBufferRef* materiel = null;
        var rc = ffmpeg.av_hwdevice_ctx_create(&materiel, AVHWDeviceType.AV_HWDEVICE_TYPE_D3D11VA, null, null, 0);
        if (rc < 0)
            return (false, "périphérique D3D11VA impossible : " + Erreur(rc));
        try
        {
            var contexte = (AVD3D11VADeviceContext*)((AVHWDeviceContext*)materiel->data)->hwctx;
            return ProfilsDecodageD3D11.Verifier((nint)contexte->video_device, profilD3D11, nomProfil);
        }
        finally
        {
            ffmpeg.av_buffer_unref(&materiel);
        }
    }

    /// <summary>
    /// Surface Direct3D 11 de la dernière image décodée en matériel : texture du décodeur,
    /// tranche dans son tableau et périphérique qui la porte (références empruntées).
    /// Faux en décodage logiciel.
    /// </summary>
    public bool SurfaceD3D11(out nint texture, out int tranche, out nint peripherique)
    {
        texture = 0;
        tranche = 0;
        peripherique = 0;
        if (_dispose || !Materiel) return false;
        var derniere = (AVFrame*)_derniere;
        if (derniere->data[0] == null || derniere->hw_frames_ctx == null) return false;
        var images = (AVHWFramesContext*)derniere->hw_frames_ctx->data;
        texture = (nint)derniere->data[0];
        tranche = (int)(nint)derniere->data[1];
        peripherique = (nint)((AVD3D11VADeviceContext*)images->device_ctx->hwctx)->device;
        return true;
    }
}
