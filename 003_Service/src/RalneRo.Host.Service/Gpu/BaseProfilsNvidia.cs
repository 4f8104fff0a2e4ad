/*
 * Wraps the NVIDIA driver profile API, whose native entry points are obtained one at a time from
 * the query function by numeric identifier. The library handle and query pointer are fixed at
 * construction, while the session handle can change afterwards. Native structures are built by
 * hand in zeroed buffers, using the sizes and field offsets below. Any non-zero return code
 * becomes an ExceptionNvApi.
 */
using System.Runtime.InteropServices;

namespace RalneRo.Host.Service.Gpu;

/// <summary>
/// Base des profils du pilote NVIDIA, atteinte par le point d'entrée
/// <c>nvapi_QueryInterface</c> : les fonctions s'obtiennent par identifiant.
/// </summary>
public sealed unsafe partial class BaseProfilsNvidia : IBaseProfilsGpu, IDisposable
{
    private const uint IdInitialize = 22079528u;
    private const uint IdUnload = 3526090110u;
    private const uint IdGetErrorMessage = 1814889612u;
    private const uint IdCreateSession = 110417198u;
    private const uint IdDestroySession = 3671707640u;
    private const uint IdLoadSettings = 928890219u;
    private const uint IdSaveSettings = 4240211476u;
    private const uint IdFindApplicationByName = 4008011442u;
    private const uint IdFindProfileByName = 2118818315u;
    private const uint IdCreateProfile = 3424084072u;
    private const uint IdCreateApplication = 1128770014u;
    private const uint IdGetSetting = 1941930808u;
    private const uint IdSetSetting = 1467863554u;
    private const uint IdDeleteProfileSetting = 3835847522u;
    private const uint IdDeleteProfile = 386478598u;

    private readonly nint _bibliotheque;
    private readonly delegate* unmanaged[Cdecl]<uint, nint> _query;
    private nint _session;

    /// <summary>
    /// Internal so ExceptionNvApi can recognise the insufficient-privilege code.
    /// </summary>
    internal const int Ok = 0;
    internal const int PrivilegeInsuffisant = -137;

    private const int ReglageIntrouvable = -160;       // NVAPI_SETTING_NOT_FOUND
    private const int ProfilIntrouvable = -163;        // NVAPI_PROFILE_NOT_FOUND
    private const int ExecutableIntrouvable = -166;

    private const int OctetsChaine = 4096;
    private const int TailleApplication = 20492;
    private const int DecalageNomApplication = 8;
    private const int TailleProfil = 4116;
    private const int DecalageGpuSupport = 4100;
    private const int TailleUnionValeur = 4100;
    private const int DecalageIdReglage = 4100;
    private const int DecalageTypeReglage = 4104;
    private const int DecalagePredefiniCourant = 4112;
    private const int DecalageValeurCourante = 8220;
    private const int TailleReglage = 12320;

    /// <summary>
    /// Packs the byte size into the low 16 bits and the version above it, for example Version(4116,
    /// 1) = 4116 | 65536 = 69652.
    /// </summary>
    private static uint Version(int taille, int version) =>
        (uint)taille | ((uint)version << 16);

    private BaseProfilsNvidia(nint bibliotheque, delegate* unmanaged[Cdecl]<uint, nint> query)
    {
        _bibliotheque = bibliotheque;
        _query = query;
    }

    private void Verifier(string fonction, int rc)
    {
        if (rc != Ok)
        {
            throw new ExceptionNvApi(fonction, rc, MessageErreur(rc));
        }
    }

    /// <summary>
    /// Zero-filled, so text written into it ends with a null terminator; nothing here frees it, so
    /// the caller owns it.
    /// </summary>
    private static nint Tampon(int taille)
    {
        return (nint)NativeMemory.AllocZeroed((nuint)taille);
    }

    private static nint Chaine(string texte)
    {
        var pointeur = Tampon(OctetsChaine);
        EcrireChaine(pointeur, texte);
        return pointeur;
    }

    private static void EcrireChaine(nint destination, string texte)
    {
        // Copies at most 2047 UTF-16 characters (4094 bytes) and cuts longer text, so the last two
        // bytes of the 4096-byte buffer stay zero.
        texte.AsSpan(0, Math.Min(texte.Length, 2047)).CopyTo(new Span<char>((void*)destination, 2047));
    }
}
