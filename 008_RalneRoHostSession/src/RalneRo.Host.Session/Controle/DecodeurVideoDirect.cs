using System.Runtime.InteropServices;
using Microsoft.Extensions.Logging;
using RalneRo.Media;
using SharpGen.Runtime;
using Vortice;
using Vortice.Direct3D11;
using Vortice.DXGI;
using SharedResourceFlags = Vortice.DXGI.SharedResourceFlags;

namespace RalneRo.Host.Session.Controle;

/// <summary>
/// Décodeur qui livre directement des textures GPU partagées. Le
/// décodage libavcodec se fait comme d'habitude, puis la surface D3D11 du
/// décodeur est convertie NV12 → BGRA par le VideoProcessor — chemin direct de
/// la carte vidéo, sans lecture CPU — dans deux textures partagées que le shell
/// Avalonia ouvre aussi sur sa propre interface.
///
/// La conversion GPU passe par <see cref="VueEntree"/> : vue d'entrée sur la
/// surface du décodeur si le pilote l'autorise (aucun copie), sinon copie vers
/// une texture intermédiaire du même périphérique — GPU vers GPU, sans lecture
/// CPU. Le rendu direct ne se désactive que si même la texture intermédiaire
/// est refusée (jamais constaté sur du matériel réel).
/// </summary>
[System.Runtime.Versioning.SupportedOSPlatform("windows")]
internal sealed class DecodeurVideoDirect : IDecodeurVideo
{
    // Deux emplacements + KeyedMutex NT séquencent l'écrivain (cette
    // conversion) et le lecteur (rendu Avalonia sur la queue de rendu).
    // Le débit vidéo est lié à la conversion, pas au rendu (16 ms), donc deux
    // suffisent largement.
    private const int Emplacements = 2;

    // Clé 0 attendue un court instant quand tout est occupé : couvre le cas où le
    // lecteur venait juste de prendre les deux clés (vsync manquée). Coût ≤ 100 ms
    // si le rendu est réellement bloqué — et alors un seul décodeur en paie le
    // surcoût, jamais d'autres sessions.
    private const uint AttenteMutexMs = 100;

    /// <summary>
    /// Shared by every decoder and incremented with Interlocked, so a generation value is never
    /// reused, even across instances.
    /// </summary>
    private static long _generations;

    private readonly RalneRo.Media.DecodeurH264 _interne;
    private readonly Emplacement[] _emplacements = new Emplacement[Emplacements];
    private readonly Dictionary<(nint Texture, int Tranche), Entree> _entrees = new();

    private nint _peripheriqueNatif;
    private ID3D11Device? _peripherique;
    private ID3D11VideoDevice? _video;
    private ID3D11VideoContext? _contexteVideo;
    private ID3D11VideoProcessorEnumerator? _enumerateur;
    private ID3D11VideoProcessor? _processeur;
    private int _largeur;
    private int _hauteur;
    private long _generation;
    private (bool Bt709, bool PlageComplete)? _couleurs;
    private int _suivant;

    // Une seule image en vol à la fois entre le décodeur (Nourrir) et le rendu
    // Avalonia : tant que le lecteur n'a pas relâché et libéré, la conversion du
    // paquet suivant attend — producteur-consommateur borné à une image, comme
    // avec le WriteableBitmap, sans aucun lock pendant le rendu.
    private int _enAttente;
    /// <summary>
    /// Volatile because Desactiver is internal and its write must be seen by the next Nourrir.
    /// </summary>
    private volatile bool _desactive;
    private ImageVideoPartagee? _image;
    private bool _dispose;
    private bool _succesJournalise;
    private bool _copieIntermediaire;
    private ID3D11Texture2D? _intermediaire;
    private ID3D11VideoProcessorInputView? _vueIntermediaire;
    private string _etape = "préparation";

    public DecodeurVideoDirect(RalneRo.Media.DecodeurH264 interne) => _interne = interne;

    /// <summary>Force la copie intermédiaire — tests uniquement.</summary>
    internal bool ForcerCopieIntermediaire
    {
        set => _copieIntermediaire = value;
    }

    public int LargeurDerniere => _interne.LargeurDerniere;
    public int HauteurDerniere => _interne.HauteurDerniere;
    public bool Materiel => _interne.Materiel;
    public bool RenduDirect { get; private set; }

    /// <summary>Image produite par le dernier <see cref="Nourrir"/> — visible côté UI Avalonia.</summary>
    public object? ImageDirecte => _image;

    public void CopierDerniere(nint destination, int pas) => _interne.CopierDerniere(destination, pas);

    public int Nourrir(ReadOnlySpan<byte> paquetAnnexB)
    {
        var decodees = _interne.Nourrir(paquetAnnexB);
        // Both are reset on every call, so an image from an earlier packet is never reported for
        // this one.
        RenduDirect = false;
        _image = null;
        // The inner decoder is always fed first, so the stream keeps advancing whether or not the
        // GPU path runs.
        if (decodees == 0 || _desactive || !RenduDirectD3D11.Actif
            || !_interne.SurfaceD3D11(out var texture, out var tranche, out var peripherique))
        {
            return decodees;
        }
        RenduDirect = true;

        // Une image encore en vol : le rendu est en retard, on repassera au
        // prochain paquet (le décodeur est dans tous les cas avancé).
        if (Volatile.Read(ref _enAttente) != 0)
        {
            return decodees;
        }
        try
        {
            _image = Convertir(texture, tranche, peripherique);
            if (_image != null)
            {
                // The gate is set only when an image was produced. Only LibererPresentation or
                // Desactiver clear it.
                Volatile.Write(ref _enAttente, 1);
                if (!_succesJournalise)
                {
                    // Success is logged once per decoder instance.
                    _succesJournalise = true;
                    RenduDirectD3D11.Journal.LogInformation(
                        "Rendu GPU direct actif : {Largeur}×{Hauteur}, poignée {Type}, entrée {Entree}.",
                        _largeur, _hauteur, _image.TypePoignee,
                        _copieIntermediaire ? "par copie intermédiaire" : "directe sur la surface du décodeur");
                }
            }
        }
        catch (Exception exception) when (exception is SharpGenException or InvalidOperationException or COMException)
        {
            // _etape names the last step started before the throw, and that name appears in the
            // warning.
            Desactiver(exception, _etape);
            RenduDirect = false;
        }
        return decodees;
    }

    /// <summary>Le rendu a fini (ou jeté) l'image en vol : la prochaine conversion peut démarrer.</summary>
    internal void LibererPresentation() => Volatile.Write(ref _enAttente, 0);

    internal void Desactiver(Exception erreur, string etape)
    {
        if (!_desactive)
        {
            // Once set, the flag is never cleared, so this decoder stays on the bitmap path and
            // warns only once.
            _desactive = true;
            RenduDirectD3D11.Journal.LogWarning(erreur,
                "Rendu GPU direct abandonné à l'étape « {Etape} » ({Largeur}×{Hauteur}) — affichage par bitmap pour ce décodeur.",
                etape, _interne.LargeurDerniere, _interne.HauteurDerniere);
        }
        // Cleared on every call, even if already disabled, so an image left in flight never keeps
        // the gate closed.
        Volatile.Write(ref _enAttente, 0);
    }

    private ImageVideoPartagee? Convertir(nint texture, int tranche, nint peripherique)
    {
        _etape = "périphérique D3D11 du décodeur";
        PreparerPeripherique(peripherique);
        var largeur = _interne.LargeurDerniere;
        var hauteur = _interne.HauteurDerniere;
        // A null _processeur covers the first frame and any call after LibererRessources.
        if (largeur != _largeur || hauteur != _hauteur || _processeur == null)
        {
            Reconstruire(largeur, hauteur);
        }

        _etape = "espace colorimétrique";
        AppliquerCouleurs(_interne.EspaceCouleurs);
        // Slots alternate 0, 1, 0, 1. _suivant only moves forward after a successful Blt, so a
        // failed conversion never skips a slot.
        var emplacement = _emplacements[_suivant];
        // Le lecteur peut encore tenir cet emplacement : attente bornée, sinon
        // on saute — la copie ne recouvre jamais du rendu en cours.
        if (emplacement.Acquerir(0, 0) != 0 && emplacement.Acquerir(1, 0) != 0
            && emplacement.Acquerir(0, AttenteMutexMs) != 0)
        {
            // On a skip, neither _suivant nor _enAttente changes, so the next packet retries this
            // same slot. Since key 1 is accepted too, a slot the reader never took back can be
            // overwritten.
            return null;
        }
        try
        {
            _etape = "vue d'entrée du processeur vidéo";
            var flux = new VideoProcessorStream
            {
                Enable = true,
                InputSurface = VueEntree(texture, tranche),
            };
            _etape = "conversion VideoProcessorBlt";
            // CheckError turns a failing HRESULT into a SharpGenException, which Nourrir catches.
            _contexteVideo!.VideoProcessorBlt(_processeur!, emplacement.Sortie, 0, 1, [flux]).CheckError();
        }
        finally
        {
            // La clé 1 rend l'emplacement au lecteur, même si la conversion a échoué.
            emplacement.Mutex.ReleaseSync(1);
        }
        _suivant = (_suivant + 1) % Emplacements;
        // The generation changes on every Reconstruire, so an image built before a resize does not
        // match the new slots.
        return new ImageVideoPartagee(this, _generation, emplacement.Poignee, emplacement.TypePoignee, largeur, hauteur);
    }

    private void PreparerPeripherique(nint peripherique)
    {
        if (_peripherique != null)
        {
            // Only the native pointer is compared. Any change aborts, and Nourrir's catch disables
            // direct rendering.
            if (peripherique != _peripheriqueNatif)
            {
                // libavcodec peut changer de périphérique en cours de flux.
                throw new InvalidOperationException("Périphérique D3D11 du décodeur changé en plein flux.");
            }
            return;
        }
        // Le ComObject Vortice libère l'interface à sa disposition : on prend
        // notre propre référence, sinon la fermeture du décodeur fausserait le
        // compteur du périphérique (il appartient au décodeur).
        Marshal.AddRef(peripherique);
        _peripheriqueNatif = peripherique;
        _peripherique = new ID3D11Device(peripherique);
        _video = _peripherique.QueryInterface<ID3D11VideoDevice>();
        _contexteVideo = _peripherique.ImmediateContext.QueryInterface<ID3D11VideoContext>();
    }

    private void Reconstruire(int largeur, int hauteur)
    {
        // Frees cached input views and old-size slots first, since they are tied to the previous
        // enumerator.
        LibererRessources();
        _etape = "création du processeur vidéo";
        var description = new VideoProcessorContentDescription
        {
            InputFrameFormat = VideoFrameFormat.Progressive,
            InputWidth = (uint)largeur,
            InputHeight = (uint)hauteur,
            OutputWidth = (uint)largeur,
            OutputHeight = (uint)hauteur,
            InputFrameRate = new Rational(60, 1),
            OutputFrameRate = new Rational(60, 1),
            Usage = VideoUsage.OptimalSpeed,
        };
        _enumerateur = _video!.CreateVideoProcessorEnumerator(description);
        _processeur = _video.CreateVideoProcessor(_enumerateur, 0);

        // Taille inchangée source ↔ sortie : aucun filtrage, c'est de la
        // conversion de format pure — aucune distorsion possible.
        var plein = new RawRect(0, 0, largeur, hauteur);
        _contexteVideo!.VideoProcessorSetStreamFrameFormat(_processeur, 0, VideoFrameFormat.Progressive);
        _contexteVideo.VideoProcessorSetStreamSourceRect(_processeur, 0, true, plein);
        _contexteVideo.VideoProcessorSetStreamDestRect(_processeur, 0, true, plein);
        _contexteVideo.VideoProcessorSetOutputTargetRect(_processeur, true, plein);
        // Le « traitement automatique » applique débruitage et netteté par
        // défaut — supprimé, on a la conversion fidèle.
        _contexteVideo.VideoProcessorSetStreamAutoProcessingMode(_processeur, 0, false);
        // The new processor has no color space set, so clearing the cache forces AppliquerCouleurs
        // to send it again.
        _couleurs = null;

        _etape = "textures partagées";
        for (var i = 0; i < Emplacements; i++)
        {
            // Slots are created after the enumerator because each output view is bound to it.
            _emplacements[i] = new Emplacement(_peripherique!, _video, _enumerateur, largeur, hauteur, RenduDirectD3D11.TypePoignee);
        }
        _largeur = largeur;
        _hauteur = hauteur;
        _suivant = 0;
        _generation = Interlocked.Increment(ref _generations);
    }

    private void AppliquerCouleurs((bool Bt709, bool PlageComplete) couleurs)
    {
        // A null cache never equals a tuple, so the first call after Reconstruire always applies
        // the color spaces.
        if (_couleurs == couleurs)
        {
            return;
        }
        // The value is cached even when ID3D11VideoContext1 is missing, so that case does not
        // query again every frame and keeps the driver's default color space.
        _couleurs = couleurs;
        using var contexteVideo1 = _contexteVideo!.QueryInterfaceOrNull<ID3D11VideoContext1>();
        if (contexteVideo1 == null)
        {
            return;
        }
        // La sortie reste en RGB Rec. 709 plage complète ; la source
        // suit l'espace annoncé par le décodeur.
        var source = couleurs.Bt709
            ? (couleurs.PlageComplete ? ColorSpaceType.YcbcrFullG22LeftP709 : ColorSpaceType.YcbcrStudioG22LeftP709)
            : (couleurs.PlageComplete ? ColorSpaceType.YcbcrFullG22LeftP601 : ColorSpaceType.YcbcrStudioG22LeftP601);
        contexteVideo1.VideoProcessorSetStreamColorSpace1(_processeur!, 0, source);
        contexteVideo1.VideoProcessorSetOutputColorSpace1(_processeur!, ColorSpaceType.RgbFullG22NoneP709);
    }

    /// <summary>
    /// Entrée de la conversion : soit directement la surface du décodeur — aucun
    /// copie — soit une texture intermédiaire du même périphérique si le pilote
    /// refuse cette vue (format NV12 du décodeur). Dans les deux cas la copie
    /// éventuelle reste GPU vers GPU, aucune lecture CPU — repli plancher.
    /// Le refus est mis en cache : ensuite, plus de tentative.
    /// </summary>
    private ID3D11VideoProcessorInputView VueEntree(nint texture, int tranche)
    {
        if (_copieIntermediaire)
        {
            return VueParCopie(texture, tranche);
        }
        try
        {
            return VueDirecte(texture, tranche);
        }
        catch (SharpGenException refus)
        {
            RenduDirectD3D11.Journal.LogInformation(
                "Rendu GPU direct : vue d'entrée refusée sur la surface du décodeur ({Erreur}), copie intermédiaire.",
                refus.Message);
            // From here on, VueEntree never tries a direct view again. The cached direct views are
            // freed at the switch.
            _copieIntermediaire = true;
            LibererEntrees();
            return VueParCopie(texture, tranche);
        }
    }

    private ID3D11VideoProcessorInputView VueParCopie(nint texture, int tranche)
    {
        // Les ComObject Vortice Release à la disposition : on prend la référence.
        Marshal.AddRef(texture);
        // Disposing this wrapper releases the AddRef just above, so the decoder texture's count is
        // unchanged afterwards.
        using var source = new ID3D11Texture2D(texture);
        // The intermediate texture is sized from the first source frame and then reused. A resize
        // goes through Reconstruire, which frees it via LibererEntrees, so it is recreated at the
        // new size.
        if (_intermediaire == null || _vueIntermediaire == null)
        {
            CreerIntermediaire(source.Description);
        }
        // Copies array slice `tranche` of the decoder texture into the single slice of the
        // intermediate texture, which is why its input view always uses ArraySlice 0.
        _peripherique!.ImmediateContext.CopySubresourceRegion(_intermediaire!, 0, 0, 0, 0, source, (uint)tranche);
        return _vueIntermediaire ?? throw new InvalidOperationException("Rendu GPU direct : vue d'entrée de la texture intermédiaire absente.");
    }

    private void CreerIntermediaire(Texture2DDescription origine)
    {
        SharpGenException? dernierRefus = null;
        // Plusieurs jeux de liaisons sont essayés dans l'ordre : le premier que
        // le pilote accepte pour la vue d'entrée est retenu.
        foreach (var liaison in new[] { BindFlags.ShaderResource | BindFlags.RenderTarget, BindFlags.ShaderResource, BindFlags.RenderTarget })
        {
            ID3D11Texture2D? creee = null;
            try
            {
                creee = _peripherique!.CreateTexture2D(new Texture2DDescription
                {
                    Width = origine.Width,
                    Height = origine.Height,
                    MipLevels = 1,
                    ArraySize = 1,
                    Format = origine.Format,
                    SampleDescription = new SampleDescription(1, 0),
                    Usage = ResourceUsage.Default,
                    BindFlags = liaison,
                    CPUAccessFlags = CpuAccessFlags.None,
                    MiscFlags = ResourceOptionFlags.None,
                });
                _vueIntermediaire = _video!.CreateVideoProcessorInputView(
                    creee, _enumerateur!,
                    new VideoProcessorInputViewDescription
                    {
                        FourCC = 0,
                        ViewDimension = VideoProcessorInputViewDimension.Texture2D,
                        Texture2D = new Texture2DVideoProcessorInputView { MipSlice = 0, ArraySlice = 0 },
                    });
                _intermediaire = creee;
                RenduDirectD3D11.Journal.LogInformation(
                    "Rendu GPU direct : copie intermédiaire {Format} ({Options}).", origine.Format, liaison);
                return;
            }
            catch (SharpGenException refus) { creee?.Dispose(); dernierRefus = refus; }
        }
        // The loop always tries three flag sets, so dernierRefus is non-null here. The exception
        // reaches Nourrir, which disables direct rendering.
        throw dernierRefus!;
    }

    private ID3D11VideoProcessorInputView VueDirecte(nint texture, int tranche)
    {
        // The key is the native pointer plus the array slice. The decoder's surface pool hands
        // back the same pointers, so views are created once per surface.
        if (_entrees.TryGetValue((texture, tranche), out var entree))
        {
            return entree.Vue;
        }
        // Borne large pour une session longue ; au-delà, on repart à zéro (la
        // recréation suivante ne coûte qu'une vue).
        if (_entrees.Count >= 64)
        {
            LibererEntrees();
        }
        // Les ComObject Vortice Release la capture à la disposition : on prend
        // notre propre référence, sinon fermer la vue viderait la surface du
        // décodeur (il l'a encore) et briserait son pool.
        Marshal.AddRef(texture);
        // The wrapper is kept in the Entree, and its disposal in LibererEntrees releases the
        // AddRef above.
        var surface = new ID3D11Texture2D(texture);
        try
        {
            var description = new VideoProcessorInputViewDescription
            {
                FourCC = 0,
                ViewDimension = VideoProcessorInputViewDimension.Texture2D,
                Texture2D = new Texture2DVideoProcessorInputView { MipSlice = 0, ArraySlice = (uint)tranche },
            };
            var vue = _video!.CreateVideoProcessorInputView(surface, _enumerateur!, description);
            _entrees[(texture, tranche)] = new Entree(surface, vue);
            return vue;
        }
        catch
        {
            // On failure, only the wrapper is released. This balances the AddRef and leaves the
            // decoder's own reference intact.
            surface.Dispose();
            throw;
        }
    }

    private void LibererEntrees()
    {
        foreach (var entree in _entrees.Values)
        {
            // Each view is released before the texture it was created on.
            entree.Vue.Dispose();
            entree.Texture.Dispose();
        }
        _entrees.Clear();
        _vueIntermediaire?.Dispose();
        _vueIntermediaire = null;
        _intermediaire?.Dispose();
        _intermediaire = null;
    }

    private void LibererRessources()
    {
        LibererEntrees();
        for (var i = 0; i < Emplacements; i++)
        {
            _emplacements[i]?.Dispose();
            // Nulling each entry makes a second LibererRessources skip already-released slots.
            _emplacements[i] = null!;
        }
        _processeur?.Dispose();
        _processeur = null;
        _enumerateur?.Dispose();
        _enumerateur = null;
    }

    public void Dispose()
    {
        // A second Dispose does nothing.
        if (_dispose)
        {
            return;
        }
        _dispose = true;
        LibererRessources();
        // The context and video device are released after the processors and views created from
        // them, and before the device. The inner decoder, owner of the original device reference,
        // goes last.
        _contexteVideo?.Dispose();
        _video?.Dispose();
        _peripherique?.Dispose();
        _interne.Dispose();
    }

    /// <summary>
    /// Texture BGRA partagée entre l'hôte et le rendu Avalonia, protégée par un
    /// KeyedMutex. En mode <c>NT_HANDLE</c>, la poignée vient de
    /// IDXGIResource1::CreateSharedHandle et appartient à l'emplacement, qui la
    /// ferme au Dispose ; sinon la poignée partagée héritée est utilisée.
    /// </summary>
    private sealed class Emplacement : IDisposable
    {
        private readonly ID3D11Texture2D _texture;
        private readonly AcquireSyncFn _acquerir;
        private readonly bool _poigneeNt;

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool CloseHandle(nint poignee);

        public Emplacement(
            ID3D11Device peripherique, ID3D11VideoDevice video, ID3D11VideoProcessorEnumerator enumerateur,
            int largeur, int hauteur, string typePoignee)
        {
            TypePoignee = typePoignee;
            // NT_HANDLE et la poignée partagée héritée s'excluent ; les deux
            // gardent le KeyedMutex.
            _poigneeNt = typePoignee == RenduDirectD3D11.TypePoigneeNt;
            _texture = peripherique.CreateTexture2D(new Texture2DDescription
            {
                Width = (uint)largeur,
                Height = (uint)hauteur,
                MipLevels = 1,
                ArraySize = 1,
                Format = Format.B8G8R8A8_UNorm,
                SampleDescription = new SampleDescription(1, 0),
                Usage = ResourceUsage.Default,
                BindFlags = BindFlags.RenderTarget | BindFlags.ShaderResource,
                CPUAccessFlags = CpuAccessFlags.None,
                MiscFlags = _poigneeNt
                    ? ResourceOptionFlags.SharedNTHandle | ResourceOptionFlags.SharedKeyedMutex
                    : ResourceOptionFlags.SharedKeyedMutex,
            });
            Mutex = _texture.QueryInterface<IDXGIKeyedMutex>();
            if (_poigneeNt)
            {
                // Poignée NT : CreateSharedHandle (IDXGIResource1).
                using var resource1 = _texture.QueryInterface<IDXGIResource1>();
                // Read access only, for whoever opens the handle. This NT handle belongs to the
                // slot and is closed in Dispose.
                Poignee = resource1.CreateSharedHandle(null, SharedResourceFlags.Read, null);
            }
            else
            {
                using var resource = _texture.QueryInterface<IDXGIResource>();
                Poignee = resource.SharedHandle;
            }

            Sortie = video.CreateVideoProcessorOutputView(_texture, enumerateur, new VideoProcessorOutputViewDescription
            {
                ViewDimension = VideoProcessorOutputViewDimension.Texture2D,
                Texture2D = new Texture2DVideoProcessorOutputView { MipSlice = 0 },
            });

            // AcquireSync est l'entrée 8 du vtable de IDXGIKeyedMutex : appel
            // direct pour lire le HRESULT nu, y compris WAIT_TIMEOUT (0x102).
            var vtable = Marshal.ReadIntPtr(Mutex.NativePointer);
            // The byte offset is 8 × pointer size (64 bytes in a 64-bit process). The raw delegate
            // returns the HRESULT as a plain int, so a timeout comes back as a nonzero value
            // instead of an exception.
            _acquerir = Marshal.GetDelegateForFunctionPointer<AcquireSyncFn>(Marshal.ReadIntPtr(vtable, 8 * nint.Size));
        }

        public IDXGIKeyedMutex Mutex { get; }
        public ID3D11VideoProcessorOutputView Sortie { get; }
        public nint Poignee { get; }
        public string TypePoignee { get; }

        /// <summary>
        /// Returns 0 when the key is acquired. Callers treat any nonzero value, timeout included,
        /// as "slot unavailable".
        /// </summary>
        public int Acquerir(ulong cle, uint millisecondes) => _acquerir(Mutex.NativePointer, cle, millisecondes);

        public void Dispose()
        {
            Sortie.Dispose();
            Mutex.Dispose();
            _texture.Dispose();
            // Only an NT handle is closed. The inherited shared handle is not owned here.
            if (_poigneeNt && Poignee != 0)
            {
                CloseHandle(Poignee);
            }
        }

        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        private delegate int AcquireSyncFn(nint moi, ulong cle, uint millisecondes);
    }

    private sealed record Entree(ID3D11Texture2D Texture, ID3D11VideoProcessorInputView Vue);
}
