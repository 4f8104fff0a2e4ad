using System.Runtime.InteropServices;
using System.Text;
using FFmpeg.AutoGen;

namespace RalneRo.Media;

/// <summary>
/// Décodeur vidéo (H.264, HEVC, AV1) par libavcodec, avec conversion en BGRA par
/// libswscale. Utilise le décodage matériel Direct3D 11 quand il est disponible.
/// </summary>
public sealed unsafe partial class DecodeurH264 : IDecodeurVideo
{
    private nint _ctx, _paquet, _frame, _derniere, _transfert, _sws;
    private int _swsLargeur, _swsHauteur, _swsFormat = -1;
    private bool _dispose;
    public FamilleVideo Famille { get; }

    /// <summary>Nom FFmpeg du décodeur AV1 utilisé avec l'accélération matérielle.</summary>
    private const string DecodeurAv1Materiel = "av1";

    /// <summary>Résultat d'une sonde <c>avcodec_find_decoder</c> ; <c>null</c> tant que non faite.</summary>
    private static (bool Ok, string Motif)? _sondeH265, _sondeAv1;

    /// <summary>
    /// Construit le décodeur. Tente le décodage matériel Direct3D 11 par défaut, sauf si
    /// RALNERO_DECODAGE vaut « logiciel ». Le logiciel reste le repli.
    /// </summary>
    public DecodeurH264(bool autoriserMateriel = true, FamilleVideo famille = FamilleVideo.H264,
                        int? adaptateurD3D11 = null)
    {
        Famille = famille;
        if (!FFmpegChargement.TenterChargement())
        {
            throw new InvalidOperationException(
                "FFmpeg indisponible : " + FFmpegChargement.DernierEchec);
        }

        AVBufferRef* materielBuffer = null;
        if (autoriserMateriel && OperatingSystem.IsWindows()
            && !string.Equals(Environment.GetEnvironmentVariable("RALNERO_DECODAGE"),
                              "logiciel", StringComparison.OrdinalIgnoreCase))
        {
            var source = adaptateurD3D11?.ToString(System.Globalization.CultureInfo.InvariantCulture);
            if (ffmpeg.av_hwdevice_ctx_create(&materielBuffer, AVHWDeviceType.AV_HWDEVICE_TYPE_D3D11VA,
                                              source, null, 0) < 0)
            {
                materielBuffer = null;
            }
        }

        var codec = TrouverDecodeur(famille, materielBuffer != null);
        if (codec == null)
        {
            ffmpeg.av_buffer_unref(&materielBuffer);
            throw new InvalidOperationException($"Cette build FFmpeg ne connaît pas le décodeur {famille}.");
        }
        var ctx = ffmpeg.avcodec_alloc_context3(codec);
        if (ctx == null)
        {
            ffmpeg.av_buffer_unref(&materielBuffer);
            throw new InvalidOperationException("Allocation du contexte décodeur impossible.");
        }
        ctx->thread_count = 1;
        if (materielBuffer != null)
        {
            // Ownership transféré au contexte.
            ctx->hw_device_ctx = materielBuffer;
        }
        var rc = ffmpeg.avcodec_open2(ctx, codec, null);
        if (rc < 0)
        {
            ffmpeg.avcodec_free_context(&ctx);
            throw new InvalidOperationException($"Ouverture du décodeur {famille} : {Erreur(rc)}");
        }
        _ctx = (nint)ctx;
        _paquet = (nint)ffmpeg.av_packet_alloc();
        _frame = (nint)ffmpeg.av_frame_alloc();
        _derniere = (nint)ffmpeg.av_frame_alloc();
        _transfert = (nint)ffmpeg.av_frame_alloc();
    }

    /// <summary>
    /// Choisit le décodeur FFmpeg de la famille vidéo ; H.264 pour toute autre famille.
    /// </summary>
    private static AVCodec* TrouverDecodeur(FamilleVideo famille, bool materiel) => famille switch
    {
        FamilleVideo.H265 => ffmpeg.avcodec_find_decoder(AVCodecID.AV_CODEC_ID_HEVC),
        FamilleVideo.Av1 when materiel => ffmpeg.avcodec_find_decoder_by_name(DecodeurAv1Materiel),
        FamilleVideo.Av1 => DecodeurAv1Logiciel(),
        _ => ffmpeg.avcodec_find_decoder(AVCodecID.AV_CODEC_ID_H264),
    };

    /// <summary>Décodeur AV1 logiciel : écarte le décodeur « av1 », réservé au chemin matériel.</summary>
    private static AVCodec* DecodeurAv1Logiciel()
    {
        var codec = ffmpeg.avcodec_find_decoder(AVCodecID.AV_CODEC_ID_AV1);
        return codec is not null
            && Marshal.PtrToStringUTF8((nint)codec->name) == DecodeurAv1Materiel
                ? null : codec;
    }

    /// <summary>
    /// Vrai si ce poste sait décoder l'HEVC en matériel. Sondé une fois puis mémorisé.
    /// </summary>
    public static bool H265MaterielDisponible() => SondeH265().Ok;

    /// <summary>Pourquoi <see cref="H265MaterielDisponible"/> vaut ce qu'il vaut.</summary>
    public static string MotifH265Materiel => SondeH265().Motif;

    /// <summary>Vrai si ce poste sait décoder l'AV1 en matériel.</summary>
    public static bool Av1MaterielDisponible() => SondeAv1().Ok;

    /// <summary>Pourquoi <see cref="Av1MaterielDisponible"/> vaut ce qu'il vaut.</summary>
    public static string MotifAv1Materiel => SondeAv1().Motif;

    private static nint DecodeurHevc() =>
        (nint)ffmpeg.avcodec_find_decoder(AVCodecID.AV_CODEC_ID_HEVC);

    /// <summary>Sonde le décodeur AV1 du chemin matériel.</summary>
    private static nint DecodeurAv1() => (nint)ffmpeg.avcodec_find_decoder_by_name(DecodeurAv1Materiel);

    private static (bool Ok, string Motif) SondeH265() =>
        _sondeH265 ??= Sonder("HEVC", DecodeurHevc, ProfilsDecodageD3D11.HevcMain, "HEVC Main");

    private static (bool Ok, string Motif) SondeAv1()
    {
        if (_sondeAv1 is { } memo) return memo;

        var resultat = Av1Desactive
            ? (false, "RALNERO_AV1=non : AV1 désactivé sur ce poste")
            : Sonder("AV1", DecodeurAv1, ProfilsDecodageD3D11.Av1Profil0, "AV1");
        _sondeAv1 = resultat;
        return resultat;
    }

    /// <summary>Vrai si l'AV1 est désactivé sur ce poste par la variable RALNERO_AV1.</summary>
    public static bool Av1Desactive =>
        Environment.GetEnvironmentVariable("RALNERO_AV1")?.Trim().ToLowerInvariant()
            is "non" or "0" or "false" or "off";

    /// <summary>Vrai si la dernière image décodée est une surface Direct3D 11.</summary>
    public bool Materiel { get; private set; }

    /// <summary>
    /// Espace couleur de la dernière image décodée : BT.709 et plage pleine (JPEG).
    /// Vaut <c>(false, false)</c> une fois le décodeur libéré.
    /// </summary>
    public (bool Bt709, bool Plein) EspaceCouleurs
    {
        get
        {
            if (_dispose || _derniere == 0) return (false, false);
            var frame = (AVFrame*)_derniere;
            return (frame->colorspace == AVColorSpace.AVCOL_SPC_BT709,
                    frame->color_range == AVColorRange.AVCOL_RANGE_JPEG);
        }
    }

    /// <summary>Dimensions de la dernière image décodée.</summary>
    public int LargeurDerniere { get; private set; }
    public int HauteurDerniere { get; private set; }

    /// <summary>
    /// Décode une unité d'accès et retourne la dernière image obtenue, copiée en BGRA ;
    /// aucune si le décodeur n'a rien livré.
    /// </summary>
    public IReadOnlyList<ImageH264> Decoder(ReadOnlySpan<byte> paquetAnnexB)
    {
        var nourries = Nourrir(paquetAnnexB);
        if (nourries == 0) return [];
        var octets = new byte[LargeurDerniere * HauteurDerniere * 4];
        fixed (byte* destination = octets)
            CopierDerniere((nint)destination, LargeurDerniere * 4);
        return [new ImageH264(LargeurDerniere, HauteurDerniere, octets)];
    }

    /// <summary>
    /// Pousse une unité d'accès dans le décodeur sans copier d'image et retourne le nombre
    /// d'images reçues. L'appelant lit ensuite la dernière par <see cref="CopierDerniere"/>.
    /// </summary>
    public int Nourrir(ReadOnlySpan<byte> paquetAnnexB)
    {
        ObjectDisposedException.ThrowIf(_dispose, this);
        if (paquetAnnexB.IsEmpty) return 0;
        var paquet = (AVPacket*)_paquet;
        var rc = ffmpeg.av_new_packet(paquet, paquetAnnexB.Length);
        if (rc < 0) throw new InvalidOperationException("av_new_packet : " + Erreur(rc));
        paquetAnnexB.CopyTo(new Span<byte>((void*)paquet->data, paquet->size));
        try
        {
            rc = ffmpeg.avcodec_send_packet((AVCodecContext*)_ctx, paquet);
        }
        finally
        {
            ffmpeg.av_packet_unref(paquet);
        }
        if (rc < 0 && rc != ffmpeg.AVERROR(ffmpeg.EAGAIN))
            throw new InvalidOperationException("avcodec_send_packet : " + Erreur(rc));

        var nourries = 0;
        while (true)
        {
            var frame = (AVFrame*)_frame;
            rc = ffmpeg.avcodec_receive_frame((AVCodecContext*)_ctx, frame);
            if (rc == ffmpeg.AVERROR(ffmpeg.EAGAIN) || rc == ffmpeg.AVERROR_EOF) break;
            if (rc < 0) throw new InvalidOperationException("avcodec_receive_frame : " + Erreur(rc));
            var derniere = (AVFrame*)_derniere;
            ffmpeg.av_frame_unref(derniere);
            ffmpeg.av_frame_move_ref(derniere, frame);
            LargeurDerniere = derniere->width;
            HauteurDerniere = derniere->height;
            Materiel = derniere->format == (int)AVPixelFormat.AV_PIX_FMT_D3D11;
            nourries++;
        }
        return nourries;
    }

    /// <summary>
    /// Copie la dernière image décodée en BGRA dans <paramref name="destination"/> avec un
    /// pas de ligne arbitraire.
    /// </summary>
    public void CopierDerniere(nint destination, int pas)
    {
        ObjectDisposedException.ThrowIf(_dispose, this);
        var derniere = (AVFrame*)_derniere;
        if (derniere->data[0] == null)
            throw new InvalidOperationException("Aucune image décodée à copier.");
        if (pas < derniere->width * 4)
            throw new ArgumentOutOfRangeException(nameof(pas), "Pas de ligne plus court que la largeur × 4.");
        var source = derniere;
        if (derniere->format == (int)AVPixelFormat.AV_PIX_FMT_D3D11)
        {
            // L'image vit dans la mémoire vidéo du GPU : on la ramène en RAM dans le
            // cadre de transfert puis on la convertit.
            source = (AVFrame*)_transfert;
            ffmpeg.av_frame_unref(source);
            var rc = ffmpeg.av_hwframe_transfer_data(source, derniere, 0);
            if (rc < 0) throw new InvalidOperationException("av_hwframe_transfer_data : " + Erreur(rc));
        }
        try
        {
            PreparerConvertisseur(source);
            var cible = new byte_ptrArray4();
            var pasCible = new int_array4();
            cible[0] = (byte*)destination;
            pasCible[0] = pas;
            ffmpeg.sws_scale((SwsContext*)_sws, source->data, source->linesize, 0, derniere->height, cible, pasCible);
        }
        finally
        {
            if (source != derniere)
                ffmpeg.av_frame_unref(source);
        }
    }

    private void PreparerConvertisseur(AVFrame* frame)
    {
        var largeur = frame->width;
        var hauteur = frame->height;
        var format = frame->format;
        if (_sws != 0 && _swsFormat == format && _swsLargeur == largeur && _swsHauteur == hauteur)
            return; // contexte réutilisable
        if (_sws != 0) ffmpeg.sws_freeContext((SwsContext*)_sws);
        _sws = (nint)ffmpeg.sws_getContext(largeur, hauteur, (AVPixelFormat)format,
                                           largeur, hauteur, AVPixelFormat.AV_PIX_FMT_BGRA,
                                           1 /* SWS_FAST_BILINEAR */,
                                           null, null, null);
        if (_sws == 0) throw new InvalidOperationException($"sws_getContext {format}→BGRA impossible.");
        _swsFormat = format;
        _swsLargeur = largeur;
        _swsHauteur = hauteur;
    }

    /// <summary>Décrit un code FFmpeg retourné par une fonction native.</summary>
    internal static string Erreur(int rc)
    {
        Span<byte> tampon = stackalloc byte[256];
        fixed (byte* p = tampon)
            ffmpeg.av_strerror(rc, p, (ulong)tampon.Length);
        return $"{rc} {Encoding.UTF8.GetString(tampon).TrimEnd('\0')}";
    }

    /// <summary>Libère les ressources natives du décodeur.</summary>
    public void Dispose()
    {
        if (_dispose) return;
        _dispose = true;
        if (_sws != 0)
        {
            ffmpeg.sws_freeContext((SwsContext*)_sws);
            _sws = 0;
        }
        if (_paquet != 0)
        {
            var p = (AVPacket*)_paquet;
            ffmpeg.av_packet_free(&p);
            _paquet = 0;
        }
        if (_frame != 0)
        {
            var f = (AVFrame*)_frame;
            ffmpeg.av_frame_free(&f);
            _frame = 0;
        }
        if (_derniere != 0)
        {
            var f = (AVFrame*)_derniere;
            ffmpeg.av_frame_free(&f);
            _derniere = 0;
        }
        if (_transfert != 0)
        {
            var f = (AVFrame*)_transfert;
            ffmpeg.av_frame_free(&f);
            _transfert = 0;
        }
        if (_ctx != 0)
        {
            var c = (AVCodecContext*)_ctx;
            ffmpeg.avcodec_free_context(&c);
            _ctx = 0;
        }
    }
}
