using System.Runtime.InteropServices;

namespace RalneRo.Host.Service.Gpu;

/// <summary>
/// Ouverture de la base et opérations de <see cref="IBaseProfilsGpu"/> sur les fonctions NvAPI
/// (<c>NvAPI_DRS_*</c>), obtenues par <c>nvapi_QueryInterface</c>.
/// </summary>
public sealed unsafe partial class BaseProfilsNvidia
{
    private const int FonctionAbsente = -3;            // NVAPI_NO_IMPLEMENTATION
    private const int LongueurMessage = 64;            // NvAPI_ShortString
    private const uint TypeDword = 0;                  // NVDRS_DWORD_TYPE
    private const uint GpuGeforceEtQuadro = 0b011;     // gpuSupport : geforce | quadro

    private bool _initialise;
    private bool _libere;

    /// <summary>
    /// La base des profils du pilote, session ouverte et réglages chargés ; <see langword="null"/>
    /// sans pilote NVIDIA (pas de <c>nvapi64.dll</c>, ou pilote sans GPU NVIDIA).
    /// </summary>
    /// <exception cref="ExceptionNvApi">Session ou chargement refusés par le pilote.</exception>
    public static BaseProfilsNvidia? Ouvrir()
    {
        if (!NativeLibrary.TryLoad(Environment.Is64BitProcess ? "nvapi64.dll" : "nvapi.dll", out var bibliotheque))
        {
            return null;
        }
        if (!NativeLibrary.TryGetExport(bibliotheque, "nvapi_QueryInterface", out var query))
        {
            NativeLibrary.Free(bibliotheque);
            return null;
        }

        var baseProfils = new BaseProfilsNvidia(bibliotheque, (delegate* unmanaged[Cdecl]<uint, nint>)query);
        try
        {
            var initialiser = (delegate* unmanaged[Cdecl]<int>)baseProfils.Fonction(IdInitialize, "NvAPI_Initialize");
            if (initialiser() != Ok)
            {
                baseProfils.Dispose();
                return null;
            }
            baseProfils._initialise = true;

            nint session;
            var creer = (delegate* unmanaged[Cdecl]<nint*, int>)baseProfils.Fonction(IdCreateSession, "NvAPI_DRS_CreateSession");
            baseProfils.Verifier("NvAPI_DRS_CreateSession", creer(&session));
            baseProfils._session = session;

            var charger = (delegate* unmanaged[Cdecl]<nint, int>)baseProfils.Fonction(IdLoadSettings, "NvAPI_DRS_LoadSettings");
            baseProfils.Verifier("NvAPI_DRS_LoadSettings", charger(session));
            return baseProfils;
        }
        catch
        {
            baseProfils.Dispose();
            throw;
        }
    }

    /// <summary>Texte du pilote pour un code NVAPI ; <see langword="null"/> s'il n'en donne pas.</summary>
    internal string? MessageErreur(int code)
    {
        var decrire = (delegate* unmanaged[Cdecl]<int, byte*, int>)_query(IdGetErrorMessage);
        if (decrire == null)
        {
            return null;
        }
        byte* texte = stackalloc byte[LongueurMessage];
        return decrire(code, texte) == Ok ? Marshal.PtrToStringAnsi((nint)texte) : null;
    }

    /// <summary>Adresse d'une fonction NvAPI ; une fonction absente du pilote est une erreur.</summary>
    private nint Fonction(uint id, string nom)
    {
        var adresse = _query(id);
        return adresse != 0 ? adresse : throw new ExceptionNvApi(nom, FonctionAbsente, "fonction absente du pilote");
    }

    /// <inheritdoc />
    public nint? TrouverProfil(string nom)
    {
        var trouver = (delegate* unmanaged[Cdecl]<nint, nint, nint*, int>)Fonction(IdFindProfileByName, "NvAPI_DRS_FindProfileByName");
        var chaine = Chaine(nom);
        try
        {
            nint profil;
            var rc = trouver(_session, chaine, &profil);
            if (rc == ProfilIntrouvable)
            {
                return null;
            }
            Verifier("NvAPI_DRS_FindProfileByName", rc);
            return profil;
        }
        finally
        {
            NativeMemory.Free((void*)chaine);
        }
    }

    /// <inheritdoc />
    public nint? TrouverApplication(string executable)
    {
        var trouver = (delegate* unmanaged[Cdecl]<nint, nint, nint*, nint, int>)Fonction(IdFindApplicationByName, "NvAPI_DRS_FindApplicationByName");
        var chaine = Chaine(executable);
        var application = Tampon(TailleApplication);
        try
        {
            *(uint*)application = Version(TailleApplication, 4);
            nint profil;
            var rc = trouver(_session, chaine, &profil, application);
            if (rc == ExecutableIntrouvable)
            {
                return null;
            }
            Verifier("NvAPI_DRS_FindApplicationByName", rc);
            return profil;
        }
        finally
        {
            NativeMemory.Free((void*)application);
            NativeMemory.Free((void*)chaine);
        }
    }

    /// <inheritdoc />
    public nint CreerProfil(string nom)
    {
        var creer = (delegate* unmanaged[Cdecl]<nint, nint, nint*, int>)Fonction(IdCreateProfile, "NvAPI_DRS_CreateProfile");
        var infos = Tampon(TailleProfil);
        try
        {
            *(uint*)infos = Version(TailleProfil, 1);
            EcrireChaine(infos + 4, nom);
            *(uint*)(infos + DecalageGpuSupport) = GpuGeforceEtQuadro;
            nint profil;
            Verifier("NvAPI_DRS_CreateProfile", creer(_session, infos, &profil));
            return profil;
        }
        finally
        {
            NativeMemory.Free((void*)infos);
        }
    }

    /// <inheritdoc />
    public void AjouterApplication(nint profil, string executable)
    {
        var creer = (delegate* unmanaged[Cdecl]<nint, nint, nint, int>)Fonction(IdCreateApplication, "NvAPI_DRS_CreateApplication");
        var application = Tampon(TailleApplication);
        try
        {
            *(uint*)application = Version(TailleApplication, 4);
            EcrireChaine(application + DecalageNomApplication, executable);
            Verifier("NvAPI_DRS_CreateApplication", creer(_session, profil, application));
        }
        finally
        {
            NativeMemory.Free((void*)application);
        }
    }

    /// <inheritdoc />
    public ReglageGpu? LireReglage(nint profil, uint idReglage)
    {
        var lire = (delegate* unmanaged[Cdecl]<nint, nint, uint, nint, int>)Fonction(IdGetSetting, "NvAPI_DRS_GetSetting");
        var reglage = Tampon(TailleReglage);
        try
        {
            *(uint*)reglage = Version(TailleReglage, 1);
            var rc = lire(_session, profil, idReglage, reglage);
            if (rc == ReglageIntrouvable)
            {
                return null;
            }
            Verifier("NvAPI_DRS_GetSetting", rc);
            return new ReglageGpu(
                *(uint*)(reglage + DecalageValeurCourante),
                *(uint*)(reglage + DecalagePredefiniCourant) != 0);
        }
        finally
        {
            NativeMemory.Free((void*)reglage);
        }
    }

    /// <inheritdoc />
    public void EcrireReglage(nint profil, uint idReglage, uint valeur)
    {
        var ecrire = (delegate* unmanaged[Cdecl]<nint, nint, nint, int>)Fonction(IdSetSetting, "NvAPI_DRS_SetSetting");
        var reglage = Tampon(TailleReglage);
        try
        {
            *(uint*)reglage = Version(TailleReglage, 1);
            *(uint*)(reglage + DecalageIdReglage) = idReglage;
            *(uint*)(reglage + DecalageTypeReglage) = TypeDword;
            *(uint*)(reglage + DecalageValeurCourante) = valeur;
            Verifier("NvAPI_DRS_SetSetting", ecrire(_session, profil, reglage));
        }
        finally
        {
            NativeMemory.Free((void*)reglage);
        }
    }

    /// <inheritdoc />
    public void SupprimerReglage(nint profil, uint idReglage)
    {
        var supprimer = (delegate* unmanaged[Cdecl]<nint, nint, uint, int>)Fonction(IdDeleteProfileSetting, "NvAPI_DRS_DeleteProfileSetting");
        var rc = supprimer(_session, profil, idReglage);
        if (rc != ReglageIntrouvable)
        {
            Verifier("NvAPI_DRS_DeleteProfileSetting", rc);
        }
    }

    /// <inheritdoc />
    public void SupprimerProfil(nint profil)
    {
        var supprimer = (delegate* unmanaged[Cdecl]<nint, nint, int>)Fonction(IdDeleteProfile, "NvAPI_DRS_DeleteProfile");
        Verifier("NvAPI_DRS_DeleteProfile", supprimer(_session, profil));
    }

    /// <inheritdoc />
    public void Enregistrer()
    {
        var enregistrer = (delegate* unmanaged[Cdecl]<nint, int>)Fonction(IdSaveSettings, "NvAPI_DRS_SaveSettings");
        Verifier("NvAPI_DRS_SaveSettings", enregistrer(_session));
    }

    /// <summary>Ferme la session, décharge NvAPI puis la bibliothèque.</summary>
    public void Dispose()
    {
        if (_libere)
        {
            return;
        }
        _libere = true;
        if (_session != 0)
        {
            var detruire = (delegate* unmanaged[Cdecl]<nint, int>)_query(IdDestroySession);
            if (detruire != null)
            {
                detruire(_session);
            }
            _session = 0;
        }
        if (_initialise)
        {
            var decharger = (delegate* unmanaged[Cdecl]<int>)_query(IdUnload);
            if (decharger != null)
            {
                decharger();
            }
        }
        NativeLibrary.Free(_bibliotheque);
    }
}
