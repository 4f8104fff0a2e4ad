using System.Runtime.InteropServices;
using FFmpeg.AutoGen;

namespace RalneRo.Media;

/// <summary>
/// Encodeur vidéo temps réel (H.264, H.265 ou AV1) sur FFmpeg/libavcodec —
/// <c>h264_nvenc</c>/<c>hevc_nvenc</c>/<c>av1_nvenc</c> (NVIDIA), <c>h264_qsv</c>/<c>hevc_qsv</c>/<c>av1_qsv</c> (Intel),
/// <c>h264_amf</c>/<c>hevc_amf</c>/<c>av1_amf</c> (AMD),
/// <c>h264_mf</c> (<i>Media Foundation</i>, multiconstructeur Windows) et <c>libx264</c> (logiciel).
/// <para>
/// Alimenté en <b>BGRA</b> : selon l'encodeur, la trame est copiée telle quelle en BGR0 ou
/// convertie vers NV12 par le scaler logiciel de FFmpeg.
/// Si aucun encodeur ne s'initialise, l'exception explique pourquoi chaque candidat a été
/// écarté ; <see cref="CandidatsEcartes"/> garde les motifs des candidats écartés avant le retenu.
/// </para>
/// </summary>
public sealed class EncodeurH264 : IEncodeurVideo, IDisposable
{
    public const long MaxDebitBits = 100_000_000;
    public const int QpMaxNettete = 24;
    public const int QpMaxNetteteAv1 = 120;
    public const int FacteurPicNettete = 3;
    public const string Auto = "auto";

    /// <summary>Codecs H.264 essayés dans cet ordre quand aucun n'est imposé : d'abord le matériel (GPU),
    /// puis Media Foundation, enfin le logiciel 100 % CPU quand rien d'accéléré ne s'ouvre.</summary>
    public static readonly string[] CodecsParPreference =
        ["h264_nvenc", "h264_qsv", "h264_amf", "h264_mf", "libx264"];

    /// <summary>Codecs H.265 essayés dans cet ordre quand la famille H.265 est demandée.</summary>
    public static readonly string[] CodecsH265ParPreference =
        ["hevc_nvenc", "hevc_qsv", "hevc_amf"];

    /// <summary>Codecs AV1 essayés dans cet ordre quand la famille AV1 est demandée.</summary>
    public static readonly string[] CodecsAv1ParPreference =
        ["av1_nvenc", "av1_qsv", "av1_amf"];

    private nint _ctx;
    private nint _sws;
    private int _swsSrcLargeur, _swsSrcHauteur;
    private nint _frame;
    /// <summary>Format réel de la frame alimentée ; détermine le contexte libavcodec.</summary>
    private AVPixelFormat _formatEntree;
    private nint _paquet;
    private int _forceIdr;
    private long _pts;
    private bool _dispose;

    /// <summary>Nom normalisé de la préférence matérielle ; toute valeur inconnue ou vide
    /// devient "auto" pour garder l'ordre de repli complet.</summary>
    public static string NormaliserPreference(string preference)
    {
        // A null or blank preference becomes an empty string, and therefore "auto". Only H.264
        // names are recognized, so "hevc_nvenc" as a preference also means "auto".
        var choix = preference?.Trim().ToLowerInvariant() ?? "";
        return Array.IndexOf(CodecsParPreference, choix) < 0 ? Auto : choix;
    }

    /// <summary>Ordre des candidats : le codec préféré en premier s'il existe, puis le repli normal.</summary>
    public static string[] OrdreCandidats(string preference)
    {
        string choisi = NormaliserPreference(preference);
        if (choisi == Auto) return CodecsParPreference.ToArray();
        return [choisi, .. CodecsParPreference.Where(c => c != choisi)];
    }

    /// <summary>Même préférence appliquée à l'équivalent h265 (h264_nvenc→hevc_nvenc…) ;
    /// une préférence sans équivalent h265 retombe simplement sur l'ordre h265 normal.</summary>
    public static string[] OrdreCandidatsH265(string preference)
    {
        // "h264_mf" becomes "hevc_mf" and "libx264" stays as it is. Neither is in the H.265 list,
        // so both give the default order.
        string equivalent = NormaliserPreference(preference).Replace("h264_", "hevc_", StringComparison.Ordinal);
        if (Array.IndexOf(CodecsH265ParPreference, equivalent) < 0) return CodecsH265ParPreference.ToArray();
        return [equivalent, .. CodecsH265ParPreference.Where(c => c != equivalent)];
    }

    public static string[] OrdreCandidatsAv1(string preference)
    {
        string equivalent = NormaliserPreference(preference).Replace("h264_", "av1_", StringComparison.Ordinal);
        if (Array.IndexOf(CodecsAv1ParPreference, equivalent) < 0) return CodecsAv1ParPreference.ToArray();
        return [equivalent, .. CodecsAv1ParPreference.Where(c => c != equivalent)];
    }

    /// <summary>Voie matérielle H.265 disponible ?</summary>
    public static bool H265MaterielDisponible(string? preference = null)
        => H265MaterielDisponible(preference, out _);

    /// <summary>Version diagnostic : outre le verdict, retourne le motif du refus.</summary>
    public static bool H265MaterielDisponible(string? preference, out string? motif)
        => SonderFamille(preference, FamilleVideo.H265, out motif);

    public static bool Av1MaterielDisponible(string? preference = null)
        => Av1MaterielDisponible(preference, out _);

    public static bool Av1MaterielDisponible(string? preference, out string? motif)
    {
        // The check is done before the probe, so no encoder is opened when AV1 is disabled.
        if (DecodeurH264.Av1Desactive)
        {
            motif = "désactivé par RALNERO_AV1=non";
            return false;
        }
        return SonderFamille(preference, FamilleVideo.Av1, out motif);
    }

    /// <summary>
    /// This opens and immediately releases a 320×240, 30 fps, 1 Mb/s encoder of the given family.
    /// The verdict covers the whole fallback order, not one codec alone.
    /// </summary>
    private static bool SonderFamille(string? preference, FamilleVideo famille, out string? motif)
    {
        try
        {
            using var encodeur = new EncodeurH264(320, 240, 30, 1_000_000,
                codecPrefere: preference, famille: famille);
            motif = null;
            return true;
        }
        catch (Exception ex)
        {
            motif = ex.Message;
            return false;
        }
    }

    /// <summary>Essai à blanc d'un encodeur explicite : retourne <c>null</c> s'il s'ouvre,
    /// sinon le motif du refus.</summary>
    public static string? Tester(string codec)
    {
        try
        {
            // The family is deduced from the prefix; any other name is tried as H.264.
            var famille = codec.StartsWith("hevc_", StringComparison.Ordinal)
                ? FamilleVideo.H265
                : codec.StartsWith("av1_", StringComparison.Ordinal)
                    ? FamilleVideo.Av1
                    : FamilleVideo.H264;
            using var encodeur = new EncodeurH264(
                320,
                240,
                30,
                1_000_000,
                codecImpose: codec,
                famille: famille);
            return null;
        }
        catch (Exception ex) { return ex.Message; }
    }

    public string Codec { get; }

    /// <summary>Codecs essayés puis écartés (avec le motif) ;
    /// vide quand le premier candidat a fonctionné.</summary>
    public IReadOnlyList<string> CandidatsEcartes { get; private set; } = Array.Empty<string>();

    public FamilleVideo Famille { get; }

    public bool NiveauxDeGris { get; }

    public bool PrioriteNettete { get; }

    public int Largeur { get; }
    public int Hauteur { get; }
    public int Fps { get; }
    public long DebitBits { get; private set; }
    public long TamponBits { get; private set; }

    public unsafe EncodeurH264(int largeur, int hauteur, int fps, long debitBits,
                               string? codecImpose = null, string? codecPrefere = null, bool niveauxDeGris = false,
                               long? tamponBits = null, FamilleVideo famille = FamilleVideo.H264,
                               bool prioriteNettete = false)
    {
        NiveauxDeGris = niveauxDeGris;
        PrioriteNettete = prioriteNettete;
        Famille = famille;
        ArgumentOutOfRangeException.ThrowIfLessThan(largeur, 16);
        ArgumentOutOfRangeException.ThrowIfLessThan(hauteur, 16);
        ArgumentOutOfRangeException.ThrowIfGreaterThan(largeur, 8192);
        // Arguments are checked before FFmpeg is loaded, so an invalid value fails even without
        // the native libraries.
        ArgumentOutOfRangeException.ThrowIfGreaterThan(hauteur, 8192);
        ArgumentOutOfRangeException.ThrowIfLessThan(fps, 1);
        ArgumentOutOfRangeException.ThrowIfGreaterThan(fps, 120);
        ArgumentOutOfRangeException.ThrowIfLessThan(debitBits, 200_000);
        ArgumentOutOfRangeException.ThrowIfGreaterThan(debitBits, MaxDebitBits);
        if (!FFmpegChargement.TenterChargement())
            throw new InvalidOperationException("FFmpeg indisponible : " + FFmpegChargement.DernierEchec);

        // Dimensions are rounded down to even values because NV12 subsamples chroma by 2 in each
        // direction. For example, 1921×1081 becomes 1920×1080.
        Largeur = largeur & ~1;
        Hauteur = hauteur & ~1;
        Fps = fps;
        DebitBits = debitBits;
        // The VBV buffer is clamped between one frame's share of the bitrate and one full second.
        // For example, at 6_000_000 b/s and 60 fps the allowed range is 100_000 to 6_000_000, and
        // a null buffer defaults to 6_000_000.
        TamponBits = Math.Clamp(tamponBits ?? debitBits, Math.Max(1, debitBits / fps), debitBits);

        var refus = new List<string>();
        string? retenu = null;
        var journal = JournalFFmpeg.Capturer();

        // Chaque refus emporte ce que FFmpeg a écrit depuis la dernière relève du journal.
        void AjouterRefus(string motif)
        {
            string sortie = journal.Prendre();
            string ligne = sortie.Length == 0 ? motif : motif + " — FFmpeg : " + sortie;
            // Identical lines are kept only once, for example the same failure seen with both
            // input formats of one codec.
            if (!refus.Contains(ligne)) refus.Add(ligne);
        }

        try
        {
            _paquet = (nint)ffmpeg.av_packet_alloc();

            string[] candidats = codecImpose is not null ? [codecImpose]
                : famille == FamilleVideo.Av1 ? OrdreCandidatsAv1(codecPrefere)
                : famille == FamilleVideo.H265 ? OrdreCandidatsH265(codecPrefere)
                : OrdreCandidats(codecPrefere);
            foreach (var nom in candidats)
            {
                var codecLib = ffmpeg.avcodec_find_encoder_by_name(nom);
                if (codecLib == null)
                {
                    AjouterRefus(nom + " : inconnu de cette build FFmpeg");
                    continue;
                }
                // For NVENC and AMF, BGR0 is tried first to avoid conversion, and NV12 is the
                // fallback if the context refuses it.
                foreach (var format in FormatsEntree(nom, niveauxDeGris))
                {
                    if (!PreparerFrame(format))
                    {
                        AjouterRefus(nom + " : allocation de la frame " + format + " impossible");
                        continue;
                    }
                    var contexte = ffmpeg.avcodec_alloc_context3(codecLib);
                    if (contexte == null)
                    {
                        AjouterRefus(nom + " : échec d'allocation du contexte");
                        continue;
                    }
                    Configurer(contexte, format);
                    ConfigurerCodec(contexte, nom, PrioriteNettete);
                    // Vide le journal : seul ce que l'ouverture écrit accompagnera un refus.
                    journal.Prendre();
                    int rc = ffmpeg.avcodec_open2(contexte, codecLib, null);
                    if (rc < 0)
                    {
                        ffmpeg.avcodec_free_context(&contexte);
                        AjouterRefus(nom + " : erreur " + rc + " à l'ouverture (" + Erreur(rc) + ")");
                        continue;
                    }
                    // The probe uses the still-blank frame, which becomes a black image once the
                    // buffer is allocated.
                    if (!Sonde(contexte, (AVFrame*)_frame, (AVPacket*)_paquet, out var refusSortie))
                    {
                        ffmpeg.avcodec_free_context(&contexte);
                        AjouterRefus(nom + " : ouvert mais " + refusSortie);
                        continue;
                    }
                    // La sonde a consommé une trame : on repart d'un contexte neuf,
                    // configuré à l'identique.
                    ffmpeg.avcodec_free_context(&contexte);
                    contexte = ffmpeg.avcodec_alloc_context3(codecLib);
                    if (contexte == null)
                    {
                        AjouterRefus(nom + " : échec d'allocation du contexte de service");
                        continue;
                    }
                    Configurer(contexte, format);
                    ConfigurerCodec(contexte, nom, PrioriteNettete);
                    rc = ffmpeg.avcodec_open2(contexte, codecLib, null);
                    if (rc < 0)
                    {
                        ffmpeg.avcodec_free_context(&contexte);
                        // The same configuration can still fail the second time; the codec is then
                        // rejected like any other.
                        AjouterRefus(nom + " : ouvert à la sonde mais refusé à la réouverture");
                        continue;
                    }
                    retenu = nom;
                    _ctx = (nint)contexte;
                    break;
                }
                if (retenu is not null) break;
            }
            // The exception lists every rejection reason, in the order the candidates were tried.
            if (retenu is null || _ctx == 0)
            {
                // A constructor that throws leaves no object to dispose, so the packet and frame
                // are freed here.
                DisposeNonManage();
                throw new InvalidOperationException("Aucun encodeur " + (famille == FamilleVideo.H265 ? "H.265 matériel" : famille == FamilleVideo.Av1 ? "AV1 matériel" : "H.264") + " ne s'ouvre (" + string.Join(" ; ", refus) + ").");
            }
            Codec = retenu;
            CandidatsEcartes = refus;
            // The very first encoded frame is forced to be an intra image.
            Volatile.Write(ref _forceIdr, 1);
            _pts = 0;
        }
        finally { journal.Dispose(); }
    }

    private static AVPixelFormat[] FormatsEntree(string codec, bool niveauxDeGris)
    {
        bool entreeBgr0 = !niveauxDeGris
            && (codec == "h264_nvenc" || codec == "hevc_nvenc" || codec == "av1_nvenc" ||
                codec == "h264_amf" || codec == "hevc_amf" || codec == "av1_amf");
        return entreeBgr0
            ? [AVPixelFormat.AV_PIX_FMT_BGR0, AVPixelFormat.AV_PIX_FMT_NV12]
            : [AVPixelFormat.AV_PIX_FMT_NV12];
    }

    /// <summary>
    /// Every format other than BGR0 is reported as "nv12", the only other one FormatsEntree offers.
    /// </summary>
    public string FormatEntree => _formatEntree == AVPixelFormat.AV_PIX_FMT_BGR0 ? "bgr0" : "nv12";

    private unsafe bool PreparerFrame(AVPixelFormat format)
    {
        // The frame is reused when the format doesn't change. Otherwise it is reallocated, and the
        // converter is freed because its destination format depends on _formatEntree.
        if (_frame != 0 && _formatEntree == format) return true;
        if (_frame != 0)
        {
            var ancienne = (AVFrame*)_frame;
            ffmpeg.av_frame_free(&ancienne);
            _frame = 0;
        }
        var neuve = ffmpeg.av_frame_alloc();
        neuve->format = (int)format;
        neuve->width = Largeur;
        neuve->height = Hauteur;
        if (ffmpeg.av_frame_get_buffer(neuve, 0) < 0)
        {
            ffmpeg.av_frame_free(&neuve);
            return false;
        }
        _frame = (nint)neuve;
        _formatEntree = format;
        if (_sws != 0)
        {
            ffmpeg.sws_freeContext((SwsContext*)_sws);
            _sws = 0;
        }
        return true;
    }

    /// <summary>Encode une trame noire et relit ce qui sort : un encodeur capable de s'ouvrir
    /// mais pas de produire immédiatement une trame est écarté tout de suite.</summary>
    private static unsafe bool Sonde(AVCodecContext* ctx, AVFrame* frame, AVPacket* paquet, out string refus)
    {
        // This value is returned only together with true and should not be read in that case.
        refus = null!;
        frame->pict_type = AVPictureType.AV_PICTURE_TYPE_I;
        frame->pts = 0;
        int rc = ffmpeg.avcodec_send_frame(ctx, frame);
        if (rc < 0) { refus = "sonde refusée à l'envoi (" + Erreur(rc) + ")"; return false; }
        rc = ffmpeg.avcodec_receive_packet(ctx, paquet);
        if (rc < 0)
        {
            // EAGAIN after a single frame means an encoder that holds frames back, which is
            // rejected here.
            refus = rc == ffmpeg.AVERROR(ffmpeg.EAGAIN)
                ? "sonde muette (encodeur à tampon, inacceptable en prise en main)"
                : "sonde refusée à la réception (" + Erreur(rc) + ")";
            return false;
        }
        ffmpeg.av_packet_unref(paquet);
        frame->pict_type = AVPictureType.AV_PICTURE_TYPE_NONE;
        return true;
    }

    public void DemanderImageCle() => Volatile.Write(ref _forceIdr, 1);

    /// <summary>
    /// Only these encoders have their bitrate changed in place. ModifierDebit returns false for the
    /// others and leaves the context untouched.
    /// </summary>
    public static bool DebitModifiableAChaud(string codec)
        => codec is "h264_nvenc" or "hevc_nvenc" or "av1_nvenc" or "libx264";

    public bool DebitReglableAChaud => DebitModifiableAChaud(Codec);

    /// <summary>Applique un nouveau débit et un tampon VBV proportionnel, pour les seuls
    /// encodeurs qui acceptent ce réglage à chaud.</summary>
    public unsafe bool ModifierDebit(long debitBits)
    {
        if (_ctx == 0 || !DebitReglableAChaud) return false;
        // The new bitrate is forced into the same range as the constructor's instead of throwing.
        debitBits = Math.Clamp(debitBits, 200_000, MaxDebitBits);
        // This keeps the buffer-to-bitrate ratio it had before the change. For example, a 3 Mb
        // buffer at 6 Mb/s moved to 4 Mb/s becomes 2 Mb, then is clamped to [4 Mb/fps, 4 Mb] as in
        // the constructor.
        long tamponBits = Math.Clamp((long)((double)TamponBits / DebitBits * debitBits),
                                     Math.Max(1, debitBits / Fps), debitBits);
        var ctx = (AVCodecContext*)_ctx;
        ctx->bit_rate = debitBits;
        ctx->rc_max_rate = DebitPic(debitBits);
        // The cast stays within int: without sharpness priority the buffer never exceeds
        // MaxDebitBits, and with it TamponEffectif caps at int.MaxValue.
        ctx->rc_buffer_size = (int)TamponEffectif(debitBits, tamponBits);
        DebitBits = debitBits;
        TamponBits = tamponBits;
        return true;
    }

    /// <summary>Encode une trame BGRA. Retourne <c>null</c> si l'encodeur n'a encore rien
    /// produit : la trame sera restituée par un appel suivant.</summary>
    public unsafe TrameH264? Encoder(ReadOnlySpan<byte> bgra, int stride)
    {
        if (_dispose) throw new ObjectDisposedException(nameof(EncodeurH264));
        if (stride < 16 || bgra.Length < stride)
            throw new ArgumentException($"Pas de ligne invalide ({stride}) pour {bgra.Length} octets.", nameof(stride));

        // The source width comes from the stride, so padding bytes at the end of each line count
        // as pixels. For example, a stride of 7680 gives 1920 columns, and 8_294_400 bytes give
        // 1080 lines.
        int sourceLargeur = stride / 4;
        int sourceHauteur = bgra.Length / stride;
        if (sourceLargeur * sourceHauteur * 4 > bgra.Length)
            throw new ArgumentException($"Buffer BGRA ({bgra.Length} o) trop court pour {sourceLargeur}×{sourceHauteur} annoncé par le pas de ligne.", nameof(bgra));

        var ctx = (AVCodecContext*)_ctx;
        var frame = (AVFrame*)_frame;
        var paquet = (AVPacket*)_paquet;

        fixed (byte* src = &bgra.GetPinnableReference())
        {
            int rcw = ffmpeg.av_frame_make_writable(frame);
            if (rcw < 0) throw new InvalidOperationException("av_frame_make_writable : " + Erreur(rcw));
            // The direct copy needs the exact target width; extra source lines below Hauteur are
            // ignored. Any other geometry, or NV12, goes through the scaler.
            if (_formatEntree == AVPixelFormat.AV_PIX_FMT_BGR0
                && sourceLargeur == Largeur && sourceHauteur >= Hauteur)
            {
                // Même géométrie : copie ligne à ligne sans conversion ni mise à l'échelle,
                // le plan de la frame gardant son propre pas de ligne.
                int utile = Largeur * 4;
                byte* dst = frame->data[0];
                int planStride = frame->linesize[0];
                for (int y = 0; y < Hauteur; y++)
                    Buffer.MemoryCopy(src + (long)y * stride, dst + (long)y * planStride,
                                      planStride, utile);
            }
            else
            {
                PreparerConvertisseur(sourceLargeur, sourceHauteur);
                byte*[] srcData = [src];
                int[] srcStride = [stride];
                ffmpeg.sws_scale((SwsContext*)_sws, srcData, srcStride, 0, sourceHauteur,
                                 frame->data, frame->linesize);
            }
        }
        // Only NV12 is possible here, since FormatsEntree never offers BGR0 in grayscale mode.
        // This makes data[1] the interleaved UV plane.
        if (NiveauxDeGris)
        {
            // NV12 : le plan UV entrelacé mis à 128 donne une image sans chroma.
            int moitieHauteur = Hauteur / 2;
            var uv = new Span<byte>(frame->data[1], frame->linesize[1] * moitieHauteur);
            uv.Fill(128);
        }

        // Reading and clearing in one atomic step means a request posted by DemanderImageCle from
        // another thread is never lost. It is either consumed by this frame or kept for the next
        // one.
        int idr = Interlocked.Exchange(ref _forceIdr, 0);
        frame->pict_type = idr == 1 ? AVPictureType.AV_PICTURE_TYPE_I : AVPictureType.AV_PICTURE_TYPE_NONE;
        frame->pts = _pts++;

        int rc = ffmpeg.avcodec_send_frame(ctx, frame);
        if (rc < 0) throw new InvalidOperationException("avcodec_send_frame : " + Erreur(rc));

        // One call can release several packets, which are returned concatenated. The frame counts
        // as a key frame if at least one packet is marked key.
        var morceaux = new List<(byte[] Octets, bool Idr)>();
        while (true)
        {
            rc = ffmpeg.avcodec_receive_packet(ctx, paquet);
            // EAGAIN only means the encoder is waiting for more input. Any other negative code,
            // including end of stream, is fatal to this call.
            if (rc == ffmpeg.AVERROR(ffmpeg.EAGAIN)) break;
            if (rc < 0) throw new InvalidOperationException("avcodec_receive_packet : " + Erreur(rc));
            var octets = new byte[paquet->size];
            new ReadOnlySpan<byte>(paquet->data, paquet->size).CopyTo(octets);
            morceaux.Add((octets, (paquet->flags & ffmpeg.AV_PKT_FLAG_KEY) != 0));
            ffmpeg.av_packet_unref(paquet);
        }
        // This is reached when the encoder keeps the frame internally; it comes out on a later
        // call.
        if (morceaux.Count == 0) return null;
        if (morceaux.Count == 1) return new TrameH264(morceaux[0].Octets, morceaux[0].Idr);

        int total = 0;
        bool anyIdr = false;
        foreach (var m in morceaux) { total += m.Octets.Length; anyIdr |= m.Idr; }
        var tout = new byte[total];
        int curseur = 0;
        foreach (var m in morceaux) { m.Octets.CopyTo(tout, curseur); curseur += m.Octets.Length; }
        return new TrameH264(tout, anyIdr);
    }

    private unsafe void PreparerConvertisseur(int sourceLargeur, int sourceHauteur)
    {
        // The converter is rebuilt only when the source geometry changes; the destination always
        // follows Largeur, Hauteur and _formatEntree.
        if (_sws != 0 && _swsSrcLargeur == sourceLargeur && _swsSrcHauteur == sourceHauteur) return;
        if (_sws != 0) ffmpeg.sws_freeContext((SwsContext*)_sws);
        _sws = (nint)ffmpeg.sws_getContext(
            sourceLargeur, sourceHauteur, AVPixelFormat.AV_PIX_FMT_BGRA,
            Largeur, Hauteur, _formatEntree,
            ffmpeg.SWS_BILINEAR, null, null, null);
        // The source and target sizes are in the message, so a failure from an unexpected stride
        // can be diagnosed.
        if (_sws == 0) throw new InvalidOperationException($"sws_getContext {sourceLargeur}×{sourceHauteur}→{Largeur}×{Hauteur} BGRA→{FormatEntree} a échoué.");
        _swsSrcLargeur = sourceLargeur;
        _swsSrcHauteur = sourceHauteur;
    }

    private unsafe void Configurer(AVCodecContext* ctx, AVPixelFormat format)
    {
        ctx->width = Largeur;
        ctx->height = Hauteur;
        ctx->time_base = new AVRational { num = 1, den = Fps };
        ctx->framerate = new AVRational { num = Fps, den = 1 };
        ctx->pix_fmt = format;
        ctx->bit_rate = DebitBits;
        // Le tampon HRD borne la taille des trames clés, pas seulement la moyenne.
        ctx->rc_max_rate = DebitPic(DebitBits);
        ctx->rc_buffer_size = (int)TamponEffectif(DebitBits, TamponBits);
        // Priorité à la netteté : qp plafonné par image.
        if (PrioriteNettete)
        {
            ctx->qmin = 0;
            ctx->qmax = Famille == FamilleVideo.Av1 ? QpMaxNetteteAv1 : QpMaxNettete;
        }
        // This gives one natural key frame every five seconds, for example 300 frames at 60 fps.
        // Other key frames come from DemanderImageCle.
        ctx->gop_size = Fps * 5;
        // Without B-frames, packets come out in input order, with no reordering delay.
        ctx->max_b_frames = 0;
        ctx->refs = 1;
        ctx->thread_count = 0; // laisse libavcodec dimensionner ses threads
        ctx->flags |= ffmpeg.AV_CODEC_FLAG_LOW_DELAY;
    }

    /// <summary>Débit de pointe : <see cref="FacteurPicNettete"/> fois le débit nominal en priorité nette.</summary>
    private long DebitPic(long debitBits) => PrioriteNettete ? debitBits * FacteurPicNettete : debitBits;

    /// <summary>Tampon effectif : en priorité nette, au moins le quart du débit de pointe
    /// (jusqu'à <c>int.MaxValue</c>) ; sinon le tampon demandé.</summary>
    private long TamponEffectif(long debitBits, long tamponBits)
        => PrioriteNettete
            ? Math.Min(int.MaxValue, Math.Max(tamponBits, DebitPic(debitBits) / 4))
            : tamponBits;

    /// <summary>Options propres à chaque encodeur, en basse latence sans B-frames. Chaque
    /// option est essayée sans échec bloquant : une option refusée n'écarte pas l'encodeur
    /// (la sonde de sortie tranche de toute façon).</summary>
    private static unsafe void ConfigurerCodec(AVCodecContext* ctx, string codec, bool prioriteNettete)
    {
        switch (codec)
        {
            case "libx264":
                EssaiOption(ctx, "preset", "veryfast");
                EssaiOption(ctx, "tune", "zerolatency");
                EssaiOption(ctx, "repeat_headers", "1");
                break;
            case "h264_nvenc":
                EssaiOption(ctx, "preset", "p3");
                EssaiOption(ctx, "tune", "ll");
                EssaiOption(ctx, "rc", "cbr");
                EssaiOption(ctx, "delay", "0");
                EssaiOption(ctx, "forced-idr", "1");
                EssaiOption(ctx, "dpb_size", "1"); // un cadre de référence suffit au P séquentiel
                break;
            case "h264_qsv":
                EssaiOption(ctx, "preset", "veryfast");
                EssaiOption(ctx, "async_depth", "1");
                EssaiOption(ctx, "forced_idr", "1");
                break;
            case "h264_amf":
                EssaiOption(ctx, "usage", "low_latency");
                break;
            case "h264_mf":
                EssaiOption(ctx, "rate_control", "cbr");
                break;
            case "hevc_nvenc":
                EssaiOption(ctx, "preset", "p3");
                EssaiOption(ctx, "tune", "ll");
                EssaiOption(ctx, "rc", "cbr");
                EssaiOption(ctx, "delay", "0");
                EssaiOption(ctx, "forced-idr", "1");
                EssaiOption(ctx, "dpb_size", "1");
                break;
            case "hevc_qsv":
                EssaiOption(ctx, "preset", "veryfast");
                EssaiOption(ctx, "async_depth", "1");
                EssaiOption(ctx, "idr_interval", "0");
                EssaiOption(ctx, "forced_idr", "1");
                // hevc_qsv gets a buffer of at least one second of bitrate, capped at
                // int.MaxValue.
                if (ctx->rc_buffer_size < ctx->bit_rate) ctx->rc_buffer_size = (int)Math.Min(int.MaxValue, ctx->bit_rate);
                break;
            case "hevc_amf":
                EssaiOption(ctx, "usage", "lowlatency");
                EssaiOption(ctx, "rc", "cbr");
                EssaiOption(ctx, "header_insertion_mode", "idr");
                break;
            case "av1_nvenc":
                EssaiOption(ctx, "preset", "p3");
                EssaiOption(ctx, "tune", "ll");
                EssaiOption(ctx, "rc", "cbr");
                EssaiOption(ctx, "delay", "0");
                EssaiOption(ctx, "forced-idr", "1");
                EssaiOption(ctx, "rc-lookahead", "0");
                break;
            case "av1_qsv":
                EssaiOption(ctx, "preset", "veryfast");
                EssaiOption(ctx, "async_depth", "1");
                EssaiOption(ctx, "look_ahead_depth", "0");
                if (ctx->rc_buffer_size < ctx->bit_rate) ctx->rc_buffer_size = (int)Math.Min(int.MaxValue, ctx->bit_rate);
                break;
            case "av1_amf":
                EssaiOption(ctx, "usage", "lowlatency");
                EssaiOption(ctx, "rc", "cbr");
                EssaiOption(ctx, "header_insertion_mode", "frame");
                break;
        }
        if (prioriteNettete) ConfigurerNettete(ctx, codec);
    }

    /// <summary>Priorité à la netteté : débit variable et qp bornés par image à la place
    /// du CBR, selon ce que chaque encodeur accepte.</summary>
    private static unsafe void ConfigurerNettete(AVCodecContext* ctx, string codec)
    {
        // AV1 uses a wider quantizer scale, hence its own cap, written in the invariant culture so
        // the option stays parseable.
        string borne = (codec.StartsWith("av1_", StringComparison.Ordinal)
            ? QpMaxNetteteAv1 : QpMaxNettete)
            .ToString(System.Globalization.CultureInfo.InvariantCulture);
        switch (codec)
        {
            case "h264_nvenc":
            case "hevc_nvenc":
            case "av1_nvenc":
                // With NVENC, sharpness priority switches to VBR and leaves qmin/qmax from
                // Configurer as the bounds.
                EssaiOption(ctx, "preset", "p2");
                EssaiOption(ctx, "rc", "vbr");
                break;
            case "h264_qsv":
            case "hevc_qsv":
            case "av1_qsv":
                EssaiOption(ctx, "max_qp_i", borne);
                EssaiOption(ctx, "max_qp_p", borne);
                break;
            case "h264_amf":
            case "hevc_amf":
            case "av1_amf":
                EssaiOption(ctx, "rc", "vbr_peak");
                EssaiOption(ctx, "max_qp_i", borne);
                EssaiOption(ctx, "max_qp_p", borne);
                break;
            case "h264_mf":
                EssaiOption(ctx, "rate_control", "pc_vbr");
                break;
        }
    }

    /// <summary>Pose une option privée de l'encodeur (instance, nom, valeur) sans vérifier le résultat.</summary>
    private static unsafe void EssaiOption(AVCodecContext* ctx, string nom, string valeur)
        => ffmpeg.av_opt_set(ctx->priv_data, nom, valeur, 0);

    /// <summary>
    /// Trailing NUL bytes from the fixed 256-byte buffer are removed. The numeric code stays at the
    /// start of the message.
    /// </summary>
    private static unsafe string Erreur(int rc)
    {
        Span<byte> buf = stackalloc byte[256];
        fixed (byte* p = &buf.GetPinnableReference())
            ffmpeg.av_strerror(rc, p, (ulong)buf.Length);
        return rc + " " + System.Text.Encoding.UTF8.GetString(buf).TrimEnd('\0');
    }

    public void Dispose()
    {
        // A second call does nothing; Encoder then throws ObjectDisposedException.
        if (_dispose) return;
        _dispose = true;
        DisposeNonManage();
    }

    /// <summary>Libération idempotente, appelée aussi depuis le chemin d'échec du constructeur.</summary>
    private unsafe void DisposeNonManage()
    {
        // Each handle is reset to zero after it is freed, so a repeated call skips it.
        if (_paquet != 0) { var p = (AVPacket*)_paquet; ffmpeg.av_packet_free(&p); _paquet = 0; }
        if (_frame != 0) { var f = (AVFrame*)_frame; ffmpeg.av_frame_free(&f); _frame = 0; }
        if (_sws != 0) { ffmpeg.sws_freeContext((SwsContext*)_sws); _sws = 0; }
        if (_ctx != 0) { var c = (AVCodecContext*)_ctx; ffmpeg.avcodec_free_context(&c); _ctx = 0; }
    }
}
