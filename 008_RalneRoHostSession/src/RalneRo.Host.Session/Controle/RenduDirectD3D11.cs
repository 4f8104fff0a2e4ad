using System;
using System.Linq;
using System.Runtime.Versioning;
using System.Threading;
using Avalonia.Rendering.Composition;
using Microsoft.Extensions.Logging;
using RalneRo.Host.Session.Diagnostic;
using RalneRo.Media;
using SharpGen.Runtime;
using Vortice.Direct3D11;
using Vortice.DXGI;

namespace RalneRo.Host.Session.Controle;

/// <summary>
/// Décodage matériel présenté directement par le GPU au compositeur Avalonia : les
/// images restent dans la texture vidéo du décodeur et sont prêtées telles quelles par
/// mutex à clé D3D11. Active seulement si le compositeur annonce l'interop GPU ; sinon
/// l'affichage bitmap de repli prend le relais.
/// </summary>
[SupportedOSPlatform("windows")]
public static class RenduDirectD3D11
{
    private static volatile bool _actif;
    private static string _nomAdaptateur = "par défaut";
    private static int? _adaptateur;
    private static bool _annonceJournalisee;
    private static int _motifsCodecsJournalises;
    private static string _typePoignee = "D3D11TextureGlobalSharedHandle";

    internal static ILogger Journal
    {
        get => JournalAgent.Courant;
        set => JournalAgent.Courant = value;
    }

    /// <summary>Le rendu matériel direct est retenu pour cette session.</summary>
    public static bool Actif => _actif;

    /// <summary>Variante de test uniquement.</summary>
    internal static void ActiverPourTests(string typePoignee)
    {
        _typePoignee = typePoignee;
        _actif = true;
    }

    /// <summary>Type de poignée réellement retenu.</summary>
    internal static string TypePoignee => _typePoignee;

    /// <summary>Poignée NT (CreateSharedHandle), l'autre type de partage accepté.</summary>
    internal const string TypePoigneeNt = "D3D11TextureNtHandle";

    /// <summary><c>RALNERO_RENDU=bitmap</c> : recours immédiat à l'affichage bitmap.</summary>
    public static bool DesactiveParEnvironnement =>
        string.Equals(Environment.GetEnvironmentVariable("RALNERO_RENDU"), "bitmap",
            StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Active ou non le rendu direct selon ce que le compositeur de cette session annonce,
    /// puis journalise le verdict (l'indisponibilité n'est consignée qu'une seule fois).
    /// </summary>
    public static void Annoncer(ICompositionGpuInterop? interop)
    {
        if (_actif || DesactiveParEnvironnement) return;
        string? raison = Evaluer(interop);
        if (raison != null)
        {
            if (!_annonceJournalisee)
            {
                _annonceJournalisee = true;
                Journal.LogWarning("Rendu GPU direct indisponible : {Raison} — affichage par bitmap.", raison);
            }
            return;
        }
        _actif = true;
        Journal.LogInformation(
            "Rendu GPU direct retenu : poignées {Type}, adaptateur DXGI {Adaptateur} « {Nom} » (types offerts : {Types}).",
            _typePoignee, _adaptateur.HasValue ? $"{_adaptateur}" : "par défaut", _nomAdaptateur,
            string.Join(", ", interop!.SupportedImageHandleTypes));
    }

    /// <summary>
    /// <c>null</c> si le rendu direct peut s'activer, sinon la raison consignée au journal.
    /// Le rendu direct est aussi refusé lorsque l'adaptateur DXGI correspondant au LUID du
    /// compositeur est un adaptateur logiciel.
    /// </summary>
    private static string? Evaluer(ICompositionGpuInterop? interop)
    {
        if (interop == null)
            return "le compositeur n'offre pas d'interop GPU (rendu logiciel ?)";
        if (interop.IsLost)
            return "interop GPU du compositeur perdue";
        string? poignee = null;
        foreach (var type in new[] { "D3D11TextureGlobalSharedHandle", "D3D11TextureNtHandle" })
        {
            if (interop.SupportedImageHandleTypes.Contains(type) &&
                interop.GetSynchronizationCapabilities(type)
                    .HasFlag(CompositionGpuImportedImageSynchronizationCapabilities.KeyedMutex))
            {
                poignee = type;
                break;
            }
        }
        if (poignee == null)
            return "aucune texture D3D11 partagée à mutex à clé importable " +
                   $"(types offerts : {string.Join(", ", interop.SupportedImageHandleTypes)})";
        var adaptateur = Adaptateur(interop.DeviceLuid);
        if (adaptateur is { logiciel: true })
            return $"le compositeur Avalonia rend sur l'adaptateur logiciel « {adaptateur.Value.nom} » " +
                   "(liste de blocage Adreno d'Avalonia sur ARM64 ; " +
                   (AdaptateurInterface.MaterielImpose
                       ? "aucun adaptateur matériel retenu malgré le choix imposé)"
                       : "RALNERO_GPU_INTERFACE=logiciel posé : retirer la variable pour composer sur le GPU)");
        _typePoignee = poignee;
        _adaptateur = adaptateur?.index;
        _nomAdaptateur = adaptateur?.nom ?? "par défaut";
        if (adaptateur == null)
            Journal.LogInformation(
                "Rendu GPU direct : LUID du compositeur introuvable parmi les adaptateurs DXGI, adaptateur par défaut.");
        return null;
    }

    public static IDecodeurVideo Fabriquer(string codec)
    {
        var famille = Controller.Client.PlateformeControleur.FamillePour(codec);
        if (Interlocked.Exchange(ref _motifsCodecsJournalises, 1) == 0)
        {
            if (!DecodeurH264.Av1MaterielDisponible())
                Journal.LogInformation("AV1 matériel non annoncé par ce poste : {Motif}.",
                    DecodeurH264.MotifAv1Materiel);
            if (!DecodeurH264.H265MaterielDisponible())
                Journal.LogInformation("H.265 matériel non annoncé par ce poste : {Motif}.",
                    DecodeurH264.MotifH265Materiel);
        }
        if (DesactiveParEnvironnement)
            return new DecodeurH264(true, famille, null);
        return new DecodeurVideoDirect(new DecodeurH264(true, famille, _adaptateur));
    }

    /// <summary>Adaptateur DXGI d'un LUID : index dans l'énumération, nom, et drapeau de
    /// rendu logiciel. <c>null</c> si aucun adaptateur ne porte ce LUID ou si DXGI échoue.</summary>
    private static (int index, string nom, bool logiciel)? Adaptateur(byte[]? luid)
    {
        if (luid == null || luid.Length != 8) return null;
        uint low = BitConverter.ToUInt32(luid, 0);
        int high = BitConverter.ToInt32(luid, 4);
        try
        {
            using IDXGIFactory1 usine = DXGI.CreateDXGIFactory1<IDXGIFactory1>();
            for (uint i = 0; usine.EnumAdapters1(i, out IDXGIAdapter1? adaptateur).Success; i++)
            {
                using (adaptateur)
                {
                    var desc = adaptateur!.Description1;
                    if (desc.Luid.LowPart == low && desc.Luid.HighPart == high)
                    {
                        bool logiciel = desc.Flags.HasFlag(AdapterFlags.Software) ||
                                        // Basic Render Driver de Microsoft (WARP)
                                        desc.VendorId == 0x1414 && desc.DeviceId == 0x8C;
                        if (AdaptateurInterface.EstLogiciel(desc.Description))
                            logiciel = true;
                        return ((int)i, desc.Description, logiciel);
                    }
                }
            }
        }
        catch (SharpGenException)
        {
        }
        return null;
    }
}

/// <summary>
/// Image déposée par le décodeur matériel dans une texture D3D11 partagée : génération,
/// poignée de partage, type de poignée et dimensions, à importer par le compositeur.
/// </summary>
[SupportedOSPlatform("windows")]
public sealed class ImageVideoPartagee
{
    private readonly DecodeurVideoDirect _source;

    internal ImageVideoPartagee(DecodeurVideoDirect source, long generation, IntPtr poignee,
        string typePoignee, int largeur, int hauteur)
    {
        _source = source;
        Generation = generation;
        Poignee = poignee;
        TypePoignee = typePoignee;
        Largeur = largeur;
        Hauteur = hauteur;
    }

    public long Generation { get; }
    public IntPtr Poignee { get; }
    public string TypePoignee { get; }
    public int Largeur { get; }
    public int Hauteur { get; }

    /// <summary>L'image a été présentée : libère la présentation en cours.</summary>
    public void Presentee() => _source.LibererPresentation();

    /// <summary>L'import ou la composition par Avalonia a échoué : désactive le rendu direct.</summary>
    public void Echec(Exception erreur) => _source.Desactiver(erreur, "import ou composition par Avalonia");
}
