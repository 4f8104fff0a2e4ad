namespace RalneRo.Media;

/// <summary>
/// Lecture des profils de décodage par la vtable de <c>ID3D11VideoDevice</c> (Windows) :
/// appels COM directs, sans interface gérée.
/// </summary>
public static unsafe partial class ProfilsDecodageD3D11
{
    /// <summary>
    /// Profils de décodage annoncés par le pilote ; <c>null</c> sans interface vidéo D3D11.
    /// </summary>
    public static IReadOnlyList<Guid>? Lire(IntPtr peripheriqueVideo)
    {
        if (peripheriqueVideo == IntPtr.Zero) return null;
        var vtable = *(nint**)peripheriqueVideo;
        var nombre = ((delegate* unmanaged[Stdcall]<IntPtr, uint>)vtable[IndiceNombreProfils])(peripheriqueVideo);
        var profils = new List<Guid>((int)nombre);
        for (uint i = 0; i < nombre; i++)
        {
            Guid profil;
            var hr = ((delegate* unmanaged[Stdcall]<IntPtr, uint, Guid*, int>)vtable[IndiceProfil])(peripheriqueVideo, i, &profil);
            if (hr >= 0) profils.Add(profil);
        }
        return profils;
    }

    /// <summary>
    /// Le pilote sort-il ce profil dans ce format DXGI ? <c>null</c> : vérification refusée.
    /// </summary>
    public static bool? FormatPris(IntPtr peripheriqueVideo, Guid profil, int formatDxgi)
    {
        var vtable = *(nint**)peripheriqueVideo;
        int pris;
        var hr = ((delegate* unmanaged[Stdcall]<IntPtr, Guid*, int, int*, int>)vtable[IndiceVerifierFormat])(
            peripheriqueVideo, &profil, formatDxgi, &pris);
        return hr < 0 ? null : pris != 0;
    }
}
