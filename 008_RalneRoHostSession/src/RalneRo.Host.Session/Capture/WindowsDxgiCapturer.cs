using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using RalneRo.Protocol;
using Microsoft.Extensions.Logging;
using SharpGen.Runtime;
using Vortice;
using Vortice.Direct3D;
using Vortice.Direct3D11;
using Vortice.DXGI;

namespace RalneRo.Host.Session.Capture;

/// <summary>
/// Capture par Desktop Duplication (DXGI), en complément du chemin GDI de
/// <see cref="WindowsScreenCapturer"/>.
///
/// La copie écran→RAM passe par la carte :
///   AcquireNextFrame → CopyResource(image → texture Staging) → Map.
///
/// Le périphérique D3D11 est conservé tant que l'adaptateur de la sortie ne change pas ;
/// il est recréé dès qu'un autre adaptateur est nécessaire.
/// Les textures Staging, elles, sont recréées quand la résolution du moniteur change.
///
/// La rotation de l'écran est appliquée à la lecture, sur le CPU (<see cref="RotationCapture"/>).
/// </summary>
[SupportedOSPlatform("windows")]
public sealed class WindowsDxgiCapturer : IDisposable
{
    internal const int AccesPerdu = unchecked((int)0x887A0026);
    internal const int AttenteExpiree = unchecked((int)0x887A0027);
    internal const int DonneesPerimees = unchecked((int)0x887A00DC);
    internal const int NonPrisEnCharge = unchecked((int)0x887A0004);

    private readonly ILogger _logger;
    private readonly JournalCaptureLente _lentes;
    private readonly Dictionary<int, Duplication> _duplications = new();
    private ID3D11Device? _device;
    private ID3D11DeviceContext? _context;
    private Luid? _luidDevice;
    private bool _creation;
    private string? _derniereVoie;
    private DateTime _dernierLogEchec = DateTime.MinValue;
    private DateTime _dernierLogAccesPerdu = DateTime.MinValue;

    /// <summary>
    /// Le dernier échec est durable : aucune sortie candidate n'accepte la duplication
    /// (refus « non pris en charge » partout) — il faut une autre voie sans tarder.
    /// </summary>
    public bool DernierEchecDurable { get; private set; }

    /// <summary>Formats demandés à <c>DuplicateOutput1</c>, par ordre de préférence (BGRA).</summary>
    private static readonly Format[] FormatsDuplication = [Format.B8G8R8A8_UNorm];

    public WindowsDxgiCapturer(ILogger logger)
    {
        _logger = logger;
        _lentes = new JournalCaptureLente(logger, "DXGI");
    }

    public CapturedScreen? Capturer(MonitorInfo moniteur)
    {
        var debut = JournalCaptureLente.Debut();
        lock (_duplications)
        {
            DernierEchecDurable = false;
            _creation = false;
            try
            {
                var dup = ObtenirOuCreerDuplication(moniteur);
                return CopierFrame(dup);
            }
            catch (Exception ex)
            {
                // Au plus un avertissement toutes les cinq secondes, le reste en Debug.
                var maintenant = DateTime.UtcNow;
                if (maintenant - _dernierLogEchec >= TimeSpan.FromSeconds(5))
                {
                    _dernierLogEchec = maintenant;
                    _logger.LogWarning(ex, "Échec capture DXGI du moniteur {Index}.", moniteur.Index);
                }
                else
                {
                    _logger.LogDebug(ex, "Capture DXGI du moniteur {Index} en échec.", moniteur.Index);
                }
                Purger(moniteur.Index);
                return null;
            }
            finally
            {
                // Les frames seulement : une (re)création a son propre poste.
                if (!_creation)
                    _lentes.Fin(debut, moniteur.Width, moniteur.Height);
            }
        }
    }

    /// <summary>Changement de bureau actif (changement de résolution, UAC, plein écran exclusif) :
    /// toutes les duplications sont jetées et recréées à la capture suivante.</summary>
    public void Reinitialiser()
    {
        lock (_duplications)
        {
            foreach (var dup in _duplications.Values)
                dup.Nettoyer();
            _duplications.Clear();
        }
    }

    /// <summary>
    /// Duplication de la sortie du moniteur demandé, créée au besoin. Toutes les sorties
    /// des adaptateurs qui correspondent au moniteur sont candidates ; la première qui
    /// accepte la duplication est retenue, les autres sont libérées.
    /// </summary>
    private Duplication ObtenirOuCreerDuplication(MonitorInfo moniteur)
    {
        if (_duplications.TryGetValue(moniteur.Index, out var cachee) && Correspond(cachee.Output, moniteur))
            return cachee;

        if (cachee != null)
        {
            cachee.Nettoyer(); // sortie obsolète
            _duplications.Remove(moniteur.Index);
        }

        _creation = true;
        var adaptateurs = new List<IDXGIAdapter1>();
        var candidats = new List<(IDXGIAdapter1 Adaptateur, IDXGIOutput Sortie)>();
        IDXGIOutput? retenue = null;
        try
        {
            using (var factory = DXGI.CreateDXGIFactory1<IDXGIFactory1>())
            {
                for (uint i = 0; factory.EnumAdapters1(i, out var adaptateur).Success; i++)
                {
                    adaptateurs.Add(adaptateur!);
                    for (uint o = 0; ((IDXGIAdapter)adaptateur!).EnumOutputs(o, out var sortie).Success; o++)
                    {
                        if (Correspond(sortie!, moniteur))
                            candidats.Add((adaptateur, sortie));
                        else
                            sortie!.Dispose();
                    }
                }
            }

            if (candidats.Count == 0)
                throw new InvalidOperationException(
                    $"Aucune sortie DXGI au rect ({moniteur.X},{moniteur.Y},{moniteur.Width}x{moniteur.Height}).");

            // Celui dont le LUID est déjà en mémoire d'abord.
            var ordonnes = candidats
                .OrderBy(c => _luidDevice is { } l && c.Adaptateur.Description1.Luid.Equals(l) ? 0 : 1)
                .ToList();

            var details = new List<string>();
            bool categorieCommune = true;
            Exception? dernier = null;
            foreach (var (adaptateur, sortie) in ordonnes)
            {
                var nom = adaptateur.Description1.Description;
                if (!AssurerDevice(adaptateur))
                {
                    details.Add($"« {nom} » : périphérique D3D11 refusé");
                    continue;
                }
                try
                {
                    var dup = Dupliquer(sortie, out var voie);
                    retenue = sortie;
                    var rotation = Convertir(dup.Description.Rotation);
                    var duplication = new Duplication { Output = sortie, Dup = dup, Rotation = rotation };
                    _duplications[moniteur.Index] = duplication;
                    JournaliserVoie($"sortie {sortie.Description.DeviceName} sur « {nom} » ({voie}{DecrireEspaceCouleur(sortie)}"
                        + (rotation == RotationEcran.Aucune ? "" : $", rotation {rotation}") + ")");
                    return duplication;
                }
                catch (Exception ex)
                {
                    dernier = ex;
                    categorieCommune &= ex is SharpGenException { ResultCode.Code: NonPrisEnCharge };
                    details.Add($"« {nom} » : {Resumer(ex)}");
                }
            }

            // Toutes les sorties refusées : l'appelant reprendra GDI, inutile de poursuivre.
            DernierEchecDurable = categorieCommune;
            throw new InvalidOperationException(
                $"Duplication DXGI refusée pour la sortie {candidats[0].Sortie.Description.DeviceName}{DecrireEspaceCouleur(candidats[0].Sortie)} — {string.Join(" ; ", details)}.", dernier);
        }
        finally
        {
            foreach (var (_, sortie) in candidats)
                if (!ReferenceEquals(sortie, retenue))
                    sortie.Dispose();
            foreach (var adaptateur in adaptateurs)
                adaptateur.Dispose();
        }
    }

    /// <summary>
    /// Construit la duplication : par <c>DuplicateOutput1</c> (BGRA demandé), sinon
    /// <c>DuplicateOutput</c> qui transmet le format natif.
    /// </summary>
    private IDXGIOutputDuplication Dupliquer(IDXGIOutput sortie, out string voie)
    {
        string? raisonBgra = null;
        using (var output5 = sortie.QueryInterfaceOrNull<IDXGIOutput5>())
        {
            if (output5 != null)
            {
                try
                {
                    var dup = output5.DuplicateOutput1(_device!, FormatsDuplication);
                    voie = "DuplicateOutput1, BGRA";
                    return dup;
                }
                catch (SharpGenException ex)
                {
                    raisonBgra = Resumer(ex);
                }
            }
        }

        using var output1 = sortie.QueryInterfaceOrNull<IDXGIOutput1>()
            ?? throw new NotSupportedException("IDXGIOutput1 indisponible (WDDM trop ancien ?).");
        var duplication = output1.DuplicateOutput(_device!)
            ?? throw new NotSupportedException("DuplicateOutput refusé (RDP sans duplication ?).");
        voie = raisonBgra == null ? "DuplicateOutput" : $"DuplicateOutput, DuplicateOutput1 refusé : {raisonBgra}";
        return duplication;
    }

    /// <summary>
    /// Périphérique D3D11 de l'adaptateur, recréé seulement si l'adaptateur change.
    /// Retourne faux si le matériel ne l'accepte pas (l'appelant essaie alors un autre GPU).
    /// </summary>
    private bool AssurerDevice(IDXGIAdapter1 adaptateur)
    {
        var luid = adaptateur.Description1.Luid;
        if (_device != null && _luidDevice is { } l && l.Equals(luid))
            return true;

        LibererDevice();
        var res = D3D11.D3D11CreateDevice(
            adaptateur,
            DriverType.Unknown,
            DeviceCreationFlags.BgraSupport,
            null,
            out _device!,
            out _context!);
        if (res.Failure || _device == null || _context == null)
        {
            _device?.Dispose();
            _context?.Dispose();
            _device = null;
            _context = null;
            _logger.LogDebug("Périphérique D3D11 refusé sur « {Carte} » ({Resultat}).",
                adaptateur.Description1.Description, (string?)res.Description ?? res.Code.ToString("X8"));
            return false;
        }
        _luidDevice = luid;
        _logger.LogInformation("Capture DXGI Desktop Duplication initialisée sur « {Carte} ».",
            adaptateur.Description1.Description);
        return true;
    }

    /// <summary>
    /// Voie détaillée de la capture, journalisée seulement quand elle change.
    /// </summary>
    private void JournaliserVoie(string voie)
    {
        if (voie == _derniereVoie)
            return;
        _derniereVoie = voie;
        _logger.LogInformation("Capture DXGI : {Voie}.", voie);
    }

    /// <summary>Espace couleur et profondeur de la sortie affichée (écran HDR vs SDR).</summary>
    private static string DecrireEspaceCouleur(IDXGIOutput sortie)
    {
        try
        {
            using var output6 = sortie.QueryInterfaceOrNull<IDXGIOutput6>();
            if (output6 == null)
                return "";
            var description = output6.Description1;
            var hdr = description.ColorSpace == ColorSpaceType.RgbFullG2084NoneP2020;
            return $", {(hdr ? "HDR" : "SDR")} {description.BitsPerColor} bits";
        }
        catch (Exception)
        {
            return "";
        }
    }

    private static RotationEcran Convertir(ModeRotation rotation) => rotation switch
    {
        ModeRotation.Rotate90 => RotationEcran.Quart,
        ModeRotation.Rotate180 => RotationEcran.Demi,
        ModeRotation.Rotate270 => RotationEcran.TroisQuarts,
        _ => RotationEcran.Aucune,
    };

    private static string Resumer(Exception ex) => ex is SharpGenException sgex
        ? $"{sgex.ResultCode.Code:X8} {sgex.ResultCode.ApiCode}"
        : ex.Message;

    /// <summary>
    /// La sortie DXGI est bien celle du moniteur demandé : attachée au bureau et au même
    /// rect bureau.
    /// </summary>
    private static bool Correspond(IDXGIOutput output, MonitorInfo moniteur)
    {
        var desc = output.Description;
        var rect = desc.DesktopCoordinates;
        return desc.AttachedToDesktop
            && rect.Left == moniteur.X
            && rect.Top == moniteur.Y
            && rect.Right - rect.Left == moniteur.Width
            && rect.Bottom - rect.Top == moniteur.Height;
    }

    private CapturedScreen? CopierFrame(Duplication dup)
    {
        var res = dup.Dup.AcquireNextFrame(0, out var info, out var source);
        if (res.Code == AttenteExpiree || res.Code == DonneesPerimees)
        {
            // Rien de neuf depuis la trame précédente : on resserve la même.
            return dup.Derniere ?? (dup.Staging != null ? LireStaging(dup) : null);
        }
        if (res.Failure)
        {
            Purger(dup);
            if (res.Code == AccesPerdu)
            {
                var maintenant = DateTime.UtcNow;
                if (maintenant - _dernierLogAccesPerdu >= TimeSpan.FromMinutes(1))
                {
                    _dernierLogAccesPerdu = maintenant;
                    _logger.LogInformation(
                        "Duplication DXGI : accès perdu (changement de bureau ou de mode d'affichage, UAC, plein écran) — recréée.");
                }
                return null; // transitoire : recréée à la trame suivante
            }
            throw new InvalidOperationException($"AcquireNextFrame {res.Code:X8}.");
        }

        // Trame sans image neuve (curseur seul, ou accumulée nulle) : la précédente vaut.
        if (info.LastPresentTime == 0 && info.AccumulatedFrames <= 0 && dup.Derniere != null)
        {
            source?.Dispose();
            dup.Dup.ReleaseFrame();
            return dup.Derniere;
        }

        try
        {
            using var image = source!.QueryInterfaceOrNull<ID3D11Texture2D>()
                ?? throw new InvalidOperationException("Ressource d'écran non TEXTURE2D.");
            EnsureStaging(dup, image); // recrée au changement de résolution
            _context!.CopyResource(dup.Staging!, image);
        }
        finally
        {
            source?.Dispose();
            dup.Dup.ReleaseFrame();
        }

        return LireStaging(dup);
    }

    /// <summary>Texture Staging (CPU_READ, BGRA, taille de l'image) — recréée si la
    /// taille a changé, l'ancienne étant libérée avant.</summary>
    private void EnsureStaging(Duplication dup, ID3D11Texture2D image)
    {
        var desc = image.Description;
        if (dup.Staging != null && dup.Largeur == (int)desc.Width && dup.Hauteur == (int)desc.Height)
            return;
        dup.Staging?.Dispose();
        dup.Staging = _device!.CreateTexture2D(new Texture2DDescription
        {
            Width = desc.Width,
            Height = desc.Height,
            MipLevels = 1,
            ArraySize = 1,
            Format = Format.B8G8R8A8_UNorm,
            SampleDescription = new SampleDescription(1, 0),
            Usage = ResourceUsage.Staging,
            BindFlags = BindFlags.None,
            CPUAccessFlags = CpuAccessFlags.Read,
            MiscFlags = ResourceOptionFlags.None,
        });
        dup.Largeur = (int)desc.Width;
        dup.Hauteur = (int)desc.Height;
    }

    /// <summary>Lit la texture Staging (Map) et empaquette la trame, réserve recyclée quand
    /// sa taille colle — une trame identique à la précédente rend la précédente telle quelle.</summary>
    private unsafe CapturedScreen LireStaging(Duplication dup)
    {
        var (width, height) = RotationCapture.Dimensions(dup.Largeur, dup.Hauteur, dup.Rotation);
        var tailleTrame = width * height * 4;
        var data = dup.Reserve is { Length: var taille } reserve && taille == tailleTrame
            ? reserve
            : new byte[tailleTrame];
        var mapped = _context!.Map(dup.Staging!, 0, MapMode.Read, Vortice.Direct3D11.MapFlags.None);
        try
        {
            if (dup.Rotation == RotationEcran.Aucune)
            {
                // Ligne par ligne : RowPitch du GPU peut dépasser la largeur.
                for (var y = 0; y < height; y++)
                    Marshal.Copy((IntPtr)((byte*)mapped.DataPointer + y * (int)mapped.RowPitch), data, y * width * 4, width * 4);
            }
            else
            {
                // Rotation logicielle : la trame sort déjà orientée.
                RotationCapture.Copier(
                    (byte*)mapped.DataPointer, (int)mapped.RowPitch,
                    dup.Largeur, dup.Hauteur, dup.Rotation, data);
            }
        }
        finally
        {
            _context!.Unmap(dup.Staging!, 0);
        }

        // Trame identique : la précédente est rendue, le tampon neuf retourne en réserve.
        if (dup.Derniere is { } precedente && precedente.Width == width && precedente.Height == height
            && precedente.Bgra.AsSpan().SequenceEqual(data))
        {
            dup.Reserve = data;
            return precedente;
        }
        dup.Reserve = dup.Derniere is { Bgra.Length: var libre } && libre == tailleTrame ? dup.Derniere.Bgra : null;
        return dup.Derniere = new CapturedScreen(width, height, data) { Version = VersionsCapture.Suivante() };
    }

    /// <summary>Jette la duplication de l'index (acquisition perdue, sortie disparue).</summary>
    private void Purger(int indexMoniteur)
    {
        if (_duplications.Remove(indexMoniteur, out var dup))
            dup.Nettoyer();
    }

    /// <summary>Jette la duplication d'une instance. Les autres sorties, du même adaptateur
    /// ou non, continuent leur vie.</summary>
    private void Purger(Duplication cible)
    {
        foreach (var index in _duplications.Keys.ToArray())
            if (ReferenceEquals(_duplications[index], cible))
            {
                Purger(index);
                break;
            }
    }

    /// <summary>Relâche les duplications et le périphérique D3D11.</summary>
    public void LibererDevice()
    {
        lock (_duplications)
        {
            Reinitialiser();
            _context?.Dispose();
            _device?.Dispose();
            _context = null;
            _device = null;
            _luidDevice = null;
        }
    }

    public void Dispose() => LibererDevice();

    private sealed class Duplication
    {
        public required IDXGIOutput Output;
        public required IDXGIOutputDuplication Dup;
        public ID3D11Texture2D? Staging;
        public int Largeur;
        public int Hauteur;
        public RotationEcran Rotation;
        public CapturedScreen? Derniere;
        public byte[]? Reserve;

        public void Nettoyer()
        {
            Staging?.Dispose();
            Dup.Dispose();
            Output.Dispose();
            Derniere = null;
            Reserve = null;
        }
    }
}
