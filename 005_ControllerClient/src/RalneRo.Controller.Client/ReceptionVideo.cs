using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using RalneRo.Media;
using RalneRo.Protocol;

namespace RalneRo.Controller.Client;

/// <summary>
/// Image produite par le décodeur vidéo, lue depuis le décodeur qui l'a produite.
/// </summary>
public sealed class ImageDecodee
{
    private readonly IDecodeurVideo _decodeur;

    internal ImageDecodee(IDecodeurVideo decodeur)
    {
        _decodeur = decodeur;
        Largeur = decodeur.LargeurDerniere;
        Hauteur = decodeur.HauteurDerniere;
        Materiel = decodeur.Materiel;
        RenduDirect = decodeur.RenduDirect;
        ImageDirecte = RenduDirect ? decodeur.ImageDirecte : null;
    }

    /// <summary>Surface déjà décodée par un chemin matériel, sans ses pixels copiés dans un autre tampon.</summary>
    public object? ImageDirecte { get; }

    /// <summary>Vrai si l'image est une surface matérielle affichée telle quelle.</summary>
    public bool RenduDirect { get; }

    /// <summary>Vrai si l'image a été décodée par le matériel.</summary>
    public bool Materiel { get; }
    public int Largeur { get; }
    public int Hauteur { get; }

    /// <summary>Copie le décodage courant au format BGRA.</summary>
    public void CopierVers(IntPtr destination, int pas) => _decodeur.CopierDerniere(destination, pas);
}

/// <summary>
/// Ouvre le décodeur vidéo du codec choisi et gère les demandes d'image clé.
/// </summary>
public sealed class ReceptionVideo : IDisposable
{
    private readonly Func<string, IDecodeurVideo>? _fabrique;
    private IDecodeurVideo? _decodeur;
    private string? _codec;
    private int _echecsDecodage;
    private bool _attendImageCle;
    private bool _echecOuverture;
    private bool _dispose;

    internal const int EchecsAvantRefus = 3;

    /// <summary>Crée la chaîne vidéo, éventuellement avec une fabrique de décodeur.</summary>
    public ReceptionVideo(Func<string, IDecodeurVideo>? fabriqueDecodeur = null)
    {
        _fabrique = fabriqueDecodeur;
    }

    /// <summary>Image courante.</summary>
    public event Action<ImageDecodee>? ImagePrete;

    /// <summary>Une image de référence est nécessaire.</summary>
    public event Action? ImageCleDemandee;

    /// <summary>Le décodeur vidéo local n'a pas pu être ouvert.</summary>
    public event Action<Exception>? DecodeurImpossible;

    private readonly HashSet<string> _logicielSignale = new(StringComparer.Ordinal);

    /// <summary>Le poste décode en logiciel un codec qui exigeait le matériel. Une fois par codec.</summary>
    public event Action<string>? DecodageLogiciel;

    /// <summary>
    /// Vrai si le codec exige un décodage matériel.
    /// </summary>
    public static bool MaterielExige(string codec) => codec is "h265" or "av1";

    /// <summary>Vrai si un décodeur vidéo est ouvert.</summary>
    public bool ModeVideo { get; private set; }

    /// <summary>
    /// Paquets jetés faute d'image de référence décodable.
    /// </summary>
    public int PaquetsJetesAvantCle { get; private set; }

    /// <summary>
    /// Demandes de clé renvoyées après expiration du délai d'attente.
    /// </summary>
    public int DemandesCleRelancees { get; private set; }

    /// <summary>
    /// Délai au-delà duquel une demande de clé sans réponse est renvoyée.
    /// </summary>
    internal TimeSpan DureeEntreDemandes = TimeSpan.FromSeconds(1);

    /// <summary>Codec actif en mode vidéo, vide dans les autres cas.</summary>
    public string? Codec => ModeVideo ? _codec : null;

    /// <summary>
    /// Filtre optionnel des codecs vidéo acceptés ; un refus ignore le réglage.
    /// </summary>
    public Func<string, bool>? CodecAccepte { get; set; }

    /// <summary>Applique le codec sélectionné dans un réglage d'affichage.</summary>
    public void SurReglage(string codec)
    {
        if (string.IsNullOrEmpty(codec))
        {
            return;
        }
        bool video = CodecsVideo.EstVideo(codec);
        if (video && CodecAccepte?.Invoke(codec) == false)
        {
            return;
        }
        if (video == ModeVideo && (!video || codec == _codec))
        {
            return;
        }
        if (video)
        {
            OuvrirDecodeur(codec);
        }
        else
        {
            ModeVideo = false;
            RelacherDecodeur();
        }
    }

    /// <summary>Un trou de séquence entraîne une nouvelle demande d'image clé.</summary>
    public void SurTrousE2E(int framesPerdues)
    {
        if (framesPerdues <= 0 || !ModeVideo)
        {
            return;
        }
        ExigerImageCle();
    }

    /// <summary>
    /// Décode une trame vidéo. Tant qu'aucune image clé n'est arrivée, les paquets sont jetés et la
    /// demande de clé relancée ; après <see cref="EchecsAvantRefus"/> échecs de suite, le décodeur
    /// est déclaré impossible.
    /// </summary>
    public void SurTrameVideo(FrameMessage frame)
    {
        if (!ModeVideo || _decodeur is not { } decodeur || _codec is not { } codec)
        {
            return;
        }
        if (_attendImageCle)
        {
            if (!H265.EstImageCle(Famille(codec), frame.Image))
            {
                PaquetsJetesAvantCle++;
                RelancerDemandeCle();
                return;
            }
            _attendImageCle = false;
        }
        int images;
        try
        {
            images = decodeur.Nourrir(frame.Image);
        }
        catch (Exception exception) when (exception is not OutOfMemoryException)
        {
            if (++_echecsDecodage >= EchecsAvantRefus)
            {
                _echecOuverture = true;
                ModeVideo = false;
                RelacherDecodeur();
                DecodeurImpossible?.Invoke(exception);
                return;
            }
            ExigerImageCle();
            return;
        }
        _echecsDecodage = 0;
        if (images == 0)
        {
            return;
        }
        if (MaterielExige(codec) && !decodeur.Materiel)
        {
            SignalerLogiciel(codec);
        }
        ImagePrete?.Invoke(new ImageDecodee(decodeur));
    }

    /// <summary>Remet la réception vidéo à zéro.</summary>
    public void Reset()
    {
        ModeVideo = false;
        _attendImageCle = false;
        _echecOuverture = false;
        _logicielSignale.Clear();
        _echecsDecodage = 0;
        PaquetsJetesAvantCle = 0;
        RelacherDecodeur();
    }

    private void ExigerImageCle(bool aLouverture = false)
    {
        _attendImageCle = true;
        // Ce garde-fou concerne seulement les rafales produites par les trous du flux lui-même.
        long maintenantMs = Environment.TickCount64;
        if (!aLouverture)
        {
            if (_derniereDemandeCleMs != long.MinValue
                    && maintenantMs - _derniereDemandeCleMs < DureeEntreDemandes.TotalMilliseconds)
            {
                return;
            }
            _derniereDemandeCleMs = maintenantMs;
            _derniereDemandeEmiseMs = maintenantMs;
            ImageCleDemandee?.Invoke();
            return;
        }
        // À l'ouverture, la demande part sans délai et n'arme pas l'anti-rafale des trous.
        _derniereDemandeEmiseMs = maintenantMs;
        ImageCleDemandee?.Invoke();
    }

    // Renvoie la demande de clé restée sans réponse au-delà du délai.
    private void RelancerDemandeCle()
    {
        long maintenantMs = Environment.TickCount64;
        if (maintenantMs - _derniereDemandeEmiseMs < DureeEntreDemandes.TotalMilliseconds)
        {
            return;
        }
        _derniereDemandeCleMs = maintenantMs;
        _derniereDemandeEmiseMs = maintenantMs;
        DemandesCleRelancees++;
        ImageCleDemandee?.Invoke();
    }

    private long _derniereDemandeCleMs = long.MinValue;
    private long _derniereDemandeEmiseMs = long.MinValue / 2;

    private void OuvrirDecodeur(string codec)
    {
        RelacherDecodeur();
        _codec = codec;
        if (_echecOuverture)
        {
            ModeVideo = false;
            return;
        }
        try
        {
            _decodeur = _fabrique?.Invoke(codec) ?? PlateformeControleur.FabriqueDecodeurVideo(codec);
        }
        catch (Exception exception)
        {
            _echecOuverture = true;
            ModeVideo = false;
            DecodeurImpossible?.Invoke(exception);
            return;
        }
        ModeVideo = true;
        ExigerImageCle(aLouverture: true);
    }

    private void SignalerLogiciel(string codec)
    {
        if (_logicielSignale.Add(codec))
        {
            DecodageLogiciel?.Invoke(codec);
        }
    }

    private static FamilleVideo Famille(string codec) => codec switch
    {
        "av1" => FamilleVideo.Av1,
        "h265" => FamilleVideo.H265,
        _ => FamilleVideo.H264,
    };

    private void RelacherDecodeur()
    {
        _echecsDecodage = 0;
        _decodeur?.Dispose();
        _decodeur = null;
    }

    /// <summary>Referme le canal vidéo.</summary>
    public void Dispose()
    {
        if (_dispose)
        {
            return;
        }
        _dispose = true;
        RelacherDecodeur();
    }
}
