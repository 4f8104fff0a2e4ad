using RalneRo.Protocol;
using RalneRo.Protocol.Control;

namespace RalneRo.Host.Session.Streaming;

/// <summary>
/// Version du démon, relue de son propre assemblage.
/// </summary>
internal static class VersionAgent
{
    /// <summary>Majeur.mineur.build ; le build n'est jamais inférieur à 0.</summary>
    private static string Lire()
    {
        var v = typeof(VersionAgent).Assembly.GetName().Version;
        // Version.Build is -1 when not set, hence the floor at 0.
        return v is null ? "0.0.0" : $"{v.Major}.{v.Minor}.{Math.Max(0, v.Build)}";
    }

    /// <summary>
    /// Computed once, when the type is first used.
    /// </summary>
    public static string Courante { get; } = Lire();
}

/// <summary>
/// État de régulation vidéo côté démon.
/// </summary>
public sealed class VideoRegulation
{
    private const double AlphaEma = 0.3;
    private const double RatioSurcharge = 1.0;
    private const double RatioMarge = 0.5;
    private const int PlancherQualite = 30;
    private const int PlancherFps = 4;

    public const int DefautQualite = 90;
    public const int DefautFps = 60;
    public const int PlafondFps = 120;
    /// <summary>Plancher de l'adaptation au débit effectif.</summary>
    public const long PlancherDebitAdapte = 300_000;

    /// <summary>
    /// Débit pour un réglage brut (qualité bornée), selon le mode et le codec.
    /// </summary>
    public static long DebitPourQualite(ModeVideo mode, int qualite, string? codec = null)
    {
        long bits = DebitPourQualiteH264(mode, qualite);
        return codec switch
        {
            "h265" => Math.Max(200_000, bits * 7 / 10),
            "av1" => Math.Max(200_000, bits * 6 / 10),
            _ => bits,
        };
    }

    private static long DebitPourQualiteH264(ModeVideo mode, int qualite)
    {
        // Quality is clamped to 1..100 here, so any input yields a rate within the mode's range.
        long q = Math.Clamp(qualite, 1, 100);
        return mode switch
        {
            ModeVideo.Gris => 200_000 + q * 6_000,
            ModeVideo.Ultra => 1_000_000 + q * 100_000,
            _ => 1_000_000 + q * 120_000,
        };
    }

    private readonly object _verrou = new();
    private int _plafondEcran;
    private double _emaMs;
    private double _emaKoParSeconde;
    private long _horodatageFrameMs;
    private double _facteurAdaptation = 1.0;
    private int _fpsExplicite = DefautFps;

    public int QualiteConfig { get; private set; } = DefautQualite;
    public int FpsConfig { get; private set; } = DefautFps;
    public ModeVideo Mode { get; private set; } = ModeVideo.Fluide;
    public int Qualite { get; private set; } = DefautQualite;
    public int Fps { get; private set; } = DefautFps;
    public int Scale { get; private set; } = 100;
    public bool QualiteAuto { get; private set; } = true;
    public bool FpsAuto { get; private set; } = true;

    /// <summary>Cible de débit du lien en Ko/s (0 = aucune).</summary>
    public int CibleDebitKoParSeconde { get; private set; }

    /// <summary>Débit explicite demandé par l'hôte en bits/s (0 = aucun).</summary>
    public long DebitExpliciteBits { get; private set; }

    /// <summary>Le codec courant est un codec vidéo (et non jpeg).</summary>
    public bool EstVideo => CodecsVideo.EstVideo(Codec);

    /// <summary>Mode 35 en codec vidéo : cadence constante.</summary>
    public bool CadenceConstante => Mode == ModeVideo.Ultra && EstVideo;

    /// <summary>Mode 34 : niveaux de gris.</summary>
    public bool NiveauxDeGris => Mode == ModeVideo.Gris;

    /// <summary>Mode 35 : priorité à la netteté.</summary>
    public bool PrioriteNettete => Mode == ModeVideo.Ultra;

    /// <summary>Codec courant : jpeg (défaut et repli).</summary>
    public string Codec { get; private set; } = "jpeg";
    /// <summary>
    /// Débit vidéo réel en bits/s : explicite (champ DebitBits) sinon dérivé du réglage
    /// effectif et de l'adaptation.
    /// </summary>
    public long DebitVideoBits
    {
        // Public entry takes the lock. Code already holding it uses DebitVideoBitsSansVerrou.
        get { lock (_verrou) return DebitVideoBitsSansVerrou; }
    }

    /// <summary>
    /// Lecture du débit vidéo sous le verrou déjà tenu par l'appelant. Lecture pure.
    /// </summary>
    private long DebitVideoBitsSansVerrou
    {
        get
        {
            if (DebitExpliciteBits > 0) return DebitExpliciteBits;
            if (!AdaptationApplicableSansVerrou) return DebitPourQualite(Mode, Qualite, Codec);
            // Adapted rate example: Fluide mode, quality 90, h264 gives 1 000 000 + 90 × 120 000 =
            // 11 800 000 bit/s. At factor 0.15 that is 1 770 000; the result never goes below 300
            // 000.
            return Math.Max(PlancherDebitAdapte, (long)(DebitPourQualite(Mode, Qualite, Codec) * _facteurAdaptation));
        }
    }

    /// <summary>Voie vidéo sans débit explicite, en mode 32 ou 34 : l'adaptation s'applique au débit.</summary>
    private bool AdaptationApplicableSansVerrou =>
        EstVideo && DebitExpliciteBits == 0 && Mode is ModeVideo.Fluide or ModeVideo.Gris;
    /// <summary>
    /// Adaptation appliquée au débit effectif, exposée dans l'accusé (AdaptationPct).
    /// </summary>
    public bool AdaptationApplicable { get { lock (_verrou) return AdaptationApplicableSansVerrou; } }

    /// <summary>Pose le facteur d'adaptation (borné à [0,15 ; 1]). Renvoie l'accusé si l'adaptation s'applique.</summary>
    public VideoSettingsAckMessage? DefinirFacteurAdaptation(double facteur)
    {
        lock (_verrou)
        {
            // When adaptation does not apply, the factor resets to 1.0, so a later switch to a
            // video codec starts unreduced.
            if (!AdaptationApplicableSansVerrou) { _facteurAdaptation = 1.0; return null; }
            _facteurAdaptation = Math.Clamp(facteur, 0.15, 1.0);
            return ConstruireAccuse();
        }
    }

    /// <summary>
    /// Plafonds bornés du processus : fps [4;PlafondFps], qualité [PlancherQualite;100].
    /// </summary>
    public void DefinirPlafonds(int fps, int qualite)
    {
        lock (_verrou)
        {
            FpsConfig = Math.Clamp(fps, PlancherFps, PlafondFps);
            QualiteConfig = Math.Clamp(qualite, PlancherQualite, 100);
            // In auto, a lower ceiling pulls quality down but a higher one does not raise it;
            // MesurerFrame climbs back in steps of 5.
            if (QualiteAuto) Qualite = Math.Min(Qualite, QualiteConfig);
            else Qualite = Math.Clamp(Qualite, 1, QualiteConfig);
            // Auto fps restarts from the configured value, bounded by the screen.
            if (FpsAuto) Fps = FpsDepartAuto;
            else Fps = FpsExpliciteBorne;
        }
    }

    /// <summary>
    /// Plafond de cadence de l'écran courant (0 = aucun).
    /// </summary>
    public int PlafondEcran { get { lock (_verrou) return _plafondEcran; } }
    public VideoSettingsAckMessage? DefinirPlafondEcran(int fps)
    {
        lock (_verrou)
        {
            var plafond = Math.Max(0, fps);
            // An unchanged ceiling sends no acknowledgement.
            if (plafond == _plafondEcran) return null;
            _plafondEcran = plafond;
            var avant = Fps;
            // Fps is recomputed from the stored request, so lowering the screen ceiling is undone
            // once the ceiling rises again.
            Fps = FpsAuto ? FpsDepartAuto : FpsExpliciteBorne;
            return Fps != avant ? ConstruireAccuse() : null;
        }
    }

    /// <summary>Plafond dur d'un réglage manuel : mode 35 peut monter à 120 ; tout autre mode retombe à FpsConfig.</summary>
    private int PlafondCadenceExplicite => Mode == ModeVideo.Ultra ? PlafondFps : FpsConfig;

    /// <summary>
    /// Fps du départ auto borné au plafond écran.
    /// </summary>
    private int FpsDepartAuto => BorneEcran(FpsConfig);

    /// <summary>
    /// Fps explicite borné au plafond écran. BorneEcran est un MIN non
    /// destructif : la valeur demandée est restituée quand l'écran le permet.
    /// </summary>
    private int FpsExpliciteBorne => Math.Clamp(_fpsExplicite, 1, BorneEcran(PlafondCadenceExplicite));

    /// <summary>
    /// A ceiling of 0 means no screen limit.
    /// </summary>
    private int BorneEcran(int fps)
        => _plafondEcran > 0 ? Math.Min(fps, _plafondEcran) : fps;
    public void DefinirCibleDebit(int koParSeconde)
    {
        // Remet à zéro l'historique des mesures.
        lock (_verrou)
        {
            // A negative target is treated as 0, which means no target.
            CibleDebitKoParSeconde = Math.Max(0, koParSeconde);
            _emaMs = 0;
            _emaKoParSeconde = 0;
        }
    }

    public VideoSettingsAckMessage? AppliquerReglage(VideoSettingsMessage reglage)
    {
        ArgumentNullException.ThrowIfNull(reglage);
        lock (_verrou)
        {
            // An invalid or auto mode leaves the current mode in place.
            if (reglage.Mode != ProtocolLimits.Auto && FrameFormats.EstModeValide(reglage.Mode))
                Mode = (ModeVideo)reglage.Mode;

            if (reglage.Quality == ProtocolLimits.Auto)
            {
                QualiteAuto = true;
                Qualite = Math.Min(Qualite, QualiteConfig);
            }
            else
            {
                QualiteAuto = false;
                // Manual quality is only floored at 1 here; DefinirPlafonds is what clamps it to
                // QualiteConfig.
                Qualite = Math.Max(1, (int)reglage.Quality);
            }

            if (reglage.Fps == ProtocolLimits.Auto)
            {
                FpsAuto = true;
                Fps = FpsDepartAuto;
            }
            else
            {
                FpsAuto = false;
                // The raw request is kept so it can be restored when the screen ceiling allows;
                // only the effective Fps is bounded.
                _fpsExplicite = reglage.Fps;
                Fps = FpsExpliciteBorne;
            }

            // A non-zero DebitBits overrides the derived rate and disables adaptation.
            DebitExpliciteBits = reglage.DebitBits;

            if (reglage.Scale == ProtocolLimits.Auto)
            {
                Scale = 100;
            }
            else
            {
                Scale = Math.Clamp((int)reglage.Scale, 10, 100);
            }

            // Le réglage manuel relance la convergence sur une base propre.
            _emaMs = 0;
            _emaKoParSeconde = 0;
            return ConstruireAccuse();
        }
    }

    /// <summary>Codec vidéo demandé par l'hôte : inconnu = jpeg.</summary>
    public VideoSettingsAckMessage? DefinirCodec(string codec)
    {
        lock (_verrou)
        {
            // An unknown codec falls back to jpeg rather than being rejected.
            Codec = CodecsVideo.EstConnu(codec) ? codec : "jpeg";
            _emaMs = 0;
            _emaKoParSeconde = 0;
            return ConstruireAccuse();
        }
    }

    /// <summary>Accusé courant.</summary>
    public VideoSettingsAckMessage AccuseCourant() { lock (_verrou) return ConstruireAccuse(); }

    /// <summary>
    /// Retour d'une frame émise avec son coût d'encodage et la taille de sa charge utile.
    /// Fait évoluer l'état effectif ; renvoie un accusé uniquement s'il a changé.
    /// </summary>
    public VideoSettingsAckMessage? MesurerFrame(TimeSpan duree, long octets = 0)
    {
        lock (_verrou)
        {
            // Negative durations count as zero so they cannot pull the EMA below zero.
            if (duree < TimeSpan.Zero) duree = TimeSpan.Zero;
            var mesureMs = duree.TotalMilliseconds;
            // Débit mesuré sur l'écart réel entre frames, au moins la période nominale.
            var tick = Environment.TickCount64;
            // A timestamp of 0 marks that no frame has been measured yet.
            var ecartMs = _horodatageFrameMs == 0 ? 0 : tick - _horodatageFrameMs;
            _horodatageFrameMs = tick;
            // The rate divides by the real gap since the previous frame, but never by less than
            // the nominal period. The first frame has no gap, so it falls back to the nominal
            // period. Example: at 60 fps, a 30 Ko frame gives 30 × 1000 / 16.67 ≈ 1800 Ko/s.
            var periodeMs = Math.Max(ecartMs, 1000.0 / Math.Max(1, Fps));
            var mesureKo = octets > 0 ? octets / 1024.0 * 1000.0 / periodeMs : 0;
            // Exponential moving average with weight 0.3; zero means no history, so the first
            // sample seeds it. Example: EMA 10 ms and a 20 ms sample give 10 × 0.7 + 20 × 0.3 = 13
            // ms.
            _emaMs = _emaMs == 0 ? mesureMs : _emaMs * (1 - AlphaEma) + mesureMs * AlphaEma;
            if (mesureKo > 0)
                _emaKoParSeconde = _emaKoParSeconde == 0 ? mesureKo : _emaKoParSeconde * (1 - AlphaEma) + mesureKo * AlphaEma;

            // Un réglage manuel est autoritaire : on ne bouge pas tant qu'il n'y a pas "auto".
            if (!QualiteAuto && !FpsAuto) return null;
            // En codec vidéo, le codec fixe son propre débit.
            if (EstVideo) return null;
            // Amortisseur entre deux ajustements.
            if (DateTime.UtcNow - _dernierAjustement < DureeCooldown) return null;
            var periodeCibleMs = 1000.0 / Math.Max(1, Fps);
            // Seuil 100 % de la période.
            var depasseFrame = _emaMs >= periodeCibleMs * 1.0;
            // Le débit mesuré dépasse la cible du lien.
            var depasseFil = CibleDebitKoParSeconde > 0 && _emaKoParSeconde > CibleDebitKoParSeconde;

            if (depasseFrame || depasseFil)
            {
                // Degradation order: quality drops first, by 10, down to 30; only then does fps
                // drop, by 2, down to 4. With both at their floors nothing changes and no
                // acknowledgement is sent.
                if (QualiteAuto && Qualite > PlancherQualite) Qualite = Math.Max(PlancherQualite, Qualite - 10);
                else if (FpsAuto && Fps > PlancherFps) Fps = Math.Max(PlancherFps, Fps - 2);
                else return null;
                _dernierAjustement = DateTime.UtcNow;
                return ConstruireAccuse();
            }

            // Relâche : l'encodage tient dans la moitié de la période et le débit mesuré
            // reste sous la cible du lien.
            var ficelleTenue = CibleDebitKoParSeconde == 0 || _emaKoParSeconde <= CibleDebitKoParSeconde;
            // Relaxing needs the EMA at or below half the period, and degrading needs it at or
            // above the full period. Between the two nothing moves. Example: at 60 fps, degrade at
            // ≥ 16.67 ms and relax at ≤ 8.33 ms.
            if (_emaMs <= periodeCibleMs * 0.5 && ficelleTenue)
            {
                if (QualiteAuto && Qualite < QualiteConfig)
                {
                    Qualite = Math.Min(QualiteConfig, Qualite + 5);
                    _dernierAjustement = DateTime.UtcNow;
                    return ConstruireAccuse();
                }
                // Fps climbs only once quality has reached its ceiling or is manual, so quality is
                // always restored before cadence.
                if (FpsAuto && (!QualiteAuto || Qualite >= QualiteConfig) && Fps < FpsDepartAuto)
                {
                    Fps = Math.Min(FpsDepartAuto, Fps + 2);
                    _dernierAjustement = DateTime.UtcNow;
                    return ConstruireAccuse();
                }
            }
            return null;
        }
    }

    /// <summary>
    /// Construit toujours sous le verrou.
    /// </summary>
    private VideoSettingsAckMessage ConstruireAccuse() => new()
    {
        Codec = Codec,
        Mode = FrameFormats.NomMode(Mode),
        Quality = Qualite, Fps = Fps, Scale = Scale, Ultra = true, DebitReglable = true,
        DebitKbits = EstVideo ? (int?)(DebitVideoBitsSansVerrou / 1000) : null,
        Son = SonPartage,
        Tunnels = TunnelsAutorises,
        Fichiers = FichiersAutorises,
        Salon = SalonActif ? true : null,
        Direct = DirectAutorise,
        Manette = ManetteDisponible,
        Micro = MicroDisponible,
        Texte = true,
        CollageDiffere = CollageDiffereDisponible ? true : null,
        TexteDiffere = CollageDiffereDisponible ? true : null,
        PressePapiersImages = ImagesPressePapiersDisponibles ? true : null,
        SourisRelative = true,
        Mesure = true,
        Adaptation = true,
        Sessions = SessionsAnnoncees ? true : null,
        AdaptationPct = AdaptationApplicableSansVerrou ? (int?)Math.Round(_facteurAdaptation * 100) : null,
    };

    /// <summary>Micro annoncé par l'hôte.</summary>
    public bool MicroDisponible { get => _microDisponible; set => _microDisponible = value; }
    /// <summary>
    /// These flags are written outside the lock and read in ConstruireAccuse under it; volatile
    /// makes each read see the latest write.
    /// </summary>
    private volatile bool _microDisponible;

    /// <summary>Manette annoncée.</summary>
    public bool ManetteDisponible { get => _manetteDisponible; set => _manetteDisponible = value; }
    private volatile bool _manetteDisponible;

    /// <summary>Tunnels autorisés.</summary>
    public bool TunnelsAutorises { get => _tunnelsAutorises; set => _tunnelsAutorises = value; }
    private volatile bool _tunnelsAutorises;

    /// <summary>Annonce des fichiers autorisée par la stratégie de l'hôte.</summary>
    public bool FichiersAutorises { get => _fichiersAutorises; set => _fichiersAutorises = value; }
    private volatile bool _fichiersAutorises;
    /// <summary>Salon actif.</summary>
    public bool SalonActif { get => _salonActif; set => _salonActif = value; }
    private volatile bool _salonActif;

    /// <summary>
    /// Collage différé disponible : annonce aussi le texte différé.
    /// </summary>
    public bool CollageDiffereDisponible { get => _collageDiffereDisponible; set => _collageDiffereDisponible = value; }
    private volatile bool _collageDiffereDisponible;

    /// <summary>
    /// Images au presse-papiers disponibles.
    /// </summary>
    public bool ImagesPressePapiersDisponibles { get => _imagesPressePapiersDisponibles; set => _imagesPressePapiersDisponibles = value; }
    private volatile bool _imagesPressePapiersDisponibles;

    /// <summary>
    /// Connexion directe autorisée (Direct).
    /// </summary>
    public bool DirectAutorise { get => _directAutorise; set => _directAutorise = value; }
    private volatile bool _directAutorise;

    /// <summary>
    /// Sessions annoncées dans l'accusé.
    /// </summary>
    public bool SessionsAnnoncees { get; set; }

    /// <summary>
    /// Son partagé.
    /// </summary>
    public bool SonPartage { get => _sonPartage; set => _sonPartage = value; }
    private volatile bool _sonPartage;

    /// <summary>
    /// Default 2 s between two automatic adjustments.
    /// </summary>
    internal TimeSpan DureeCooldown = TimeSpan.FromMilliseconds(2000); // amortisseur par défaut, configurable (tests)

    private DateTime _dernierAjustement = DateTime.MinValue;
}
