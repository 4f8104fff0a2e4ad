using System.Runtime.InteropServices;
using FFmpeg.AutoGen;

namespace RalneRo.Media;

/// <summary>
/// Vérifie auprès du pilote qu'un profil de décodage D3D11 existe, avant d'instancier le
/// décodeur. <see cref="Decider"/> est la logique pure : un refus y est une réponse
/// normale, jamais une exception.
/// </summary>
public static partial class ProfilsDecodageD3D11
{
    /// <summary>
    /// Indices dans la vtable de <c>ID3D11VideoDevice</c> (IUnknown compris) :
    /// GetVideoDecoderProfileCount, GetVideoDecoderProfile, CheckVideoDecoderFormat.
    /// </summary>
    private const int IndiceNombreProfils = 11;
    private const int IndiceProfil = 12;
    private const int IndiceVerifierFormat = 13;

    /// <summary><c>DXGI_FORMAT_NV12</c>.</summary>
    public const int FormatNv12 = 103;

    /// <summary><c>D3D11_DECODER_PROFILE_H264_VLD_NOFGT</c>.</summary>
    public static readonly Guid H264 = new("1b81be68-a0c7-11d3-b984-00c04f2e73c5");

    /// <summary><c>D3D11_DECODER_PROFILE_HEVC_VLD_MAIN</c>.</summary>
    public static readonly Guid HevcMain = new("5b11d51b-2f4c-4452-bcc3-09f2a1160cc0");

    /// <summary><c>D3D11_DECODER_PROFILE_AV1_VLD_PROFILE0</c>.</summary>
    public static readonly Guid Av1Profil0 = new("b8be4ccb-cf53-46ba-8d59-d6b8a6da5d2a");

    /// <summary>
    /// Le GPU offre-t-il ce profil, en sortie NV12 ? Rend le verdict et sa raison, lisible.
    /// </summary>
    public static (bool, string) Verifier(IntPtr peripheriqueVideo, Guid profil, string nomProfil) =>
        Decider(Lire(peripheriqueVideo), profil, nomProfil, () => FormatPris(peripheriqueVideo, profil, FormatNv12));

    /// <summary>
    /// Verdict à partir des profils annoncés (null : interface indisponible) et de la
    /// vérification NV12 (null : refusée par le pilote).
    /// </summary>
    internal static (bool, string) Decider(IReadOnlyList<Guid>? profils, Guid profil, string nomProfil, Func<bool?> nv12Pris)
    {
        // Null means the interface is missing, while an empty list means it exists but offers
        // nothing. The checks run from cheapest to costliest.
        if (profils is null)
            return (false, "interface vidéo D3D11 indisponible : aucun décodage matériel");
        if (profils.Count == 0)
            return (false, "le GPU n'annonce aucun profil de décodage matériel (adaptateur logiciel ?)");
        if (!profils.Contains(profil))
            return (false, $"le GPU n'offre pas le profil de décodage {nomProfil} ({profils.Count} profils annoncés)");

        // The NV12 query runs only after the profile is found in the list. The driver is never
        // asked about a profile it does not announce.
        return nv12Pris() switch
        {
            true => (true, $"profil de décodage {nomProfil} offert par le GPU en NV12"),
            false => (false, $"profil de décodage {nomProfil} offert, mais pas en sortie NV12"),
            null => (false, $"profil de décodage {nomProfil} offert, vérification du format NV12 refusée par le pilote"),
        };
    }
}
