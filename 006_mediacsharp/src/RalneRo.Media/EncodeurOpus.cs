using FFmpeg.AutoGen;

namespace RalneRo.Media;

/// <summary>
/// Encodeur Opus sur FFmpeg/libavcodec (<c>libopus</c>) en basse latence : trames
/// entrelacées de 20 ms à 48 kHz stéréo (<see cref="FormatAudio"/>) en entrée, un paquet
/// Opus par trame en sortie.
/// </summary>
public sealed class EncodeurOpus : IEncodeurOpus
{
    private const string NomEncodeur = "libopus";

    private nint _ctx;
    private nint _frame;
    private nint _paquet;
    private long _pts;
    private bool _dispose;

    /// <summary>Essai à blanc de l'encodeur : retourne <c>null</c> s'il s'ouvre, sinon le
    /// motif du refus.</summary>
    public static string? Tester()
    {
        try
        {
            using var encodeur = new EncodeurOpus(FormatAudio.DebitParDefaut);
            return null;
        }
        catch (Exception ex) { return ex.Message; }
    }

    public unsafe EncodeurOpus(int debitBits)
    {
        ArgumentOutOfRangeException.ThrowIfGreaterThan(debitBits, FormatAudio.DebitMax);
        if (!FFmpegChargement.TenterChargement())
            throw new InvalidOperationException("FFmpeg indisponible : " + FFmpegChargement.DernierEchec);

        var codec = ffmpeg.avcodec_find_encoder_by_name(NomEncodeur);
        if (codec == null)
            throw new InvalidOperationException($"Cette build FFmpeg ne connaît pas l'encodeur {NomEncodeur}.");
        var ctx = ffmpeg.avcodec_alloc_context3(codec);
        if (ctx == null)
            throw new InvalidOperationException("Allocation du contexte encodeur Opus impossible.");
        _ctx = (nint)ctx;
        ctx->sample_fmt = AVSampleFormat.AV_SAMPLE_FMT_FLT;
        ctx->sample_rate = FormatAudio.Frequence;
        ffmpeg.av_channel_layout_default(&ctx->ch_layout, FormatAudio.Canaux);
        ctx->bit_rate = debitBits;
        ctx->cutoff = FormatAudio.BandePassante;
        ffmpeg.av_opt_set(ctx->priv_data, "application", "lowdelay", 0);
        var rc = ffmpeg.avcodec_open2(ctx, codec, null);
        if (rc < 0)
        {
            Liberer();
            throw new InvalidOperationException("Ouverture de l'encodeur Opus : " + DecodeurH264.Erreur(rc));
        }

        var frame = ffmpeg.av_frame_alloc();
        _frame = (nint)frame;
        _paquet = (nint)ffmpeg.av_packet_alloc();
        frame->format = (int)AVSampleFormat.AV_SAMPLE_FMT_FLT;
        frame->sample_rate = FormatAudio.Frequence;
        frame->nb_samples = FormatAudio.EchantillonsParTrame;
        ffmpeg.av_channel_layout_default(&frame->ch_layout, FormatAudio.Canaux);
        rc = ffmpeg.av_frame_get_buffer(frame, 0);
        if (rc < 0)
        {
            Liberer();
            throw new InvalidOperationException("Allocation de la trame Opus : " + DecodeurH264.Erreur(rc));
        }
    }

    /// <summary>Encode une trame entrelacée de <see cref="FormatAudio.FloatsParTrame"/> valeurs.</summary>
    public unsafe IReadOnlyList<byte[]> Encoder(ReadOnlySpan<float> trameEntrelacee)
    {
        ObjectDisposedException.ThrowIf(_dispose, this);
        if (trameEntrelacee.Length != FormatAudio.FloatsParTrame)
            throw new ArgumentException($"Trame de {trameEntrelacee.Length} valeurs, {FormatAudio.FloatsParTrame} attendues.",
                                        nameof(trameEntrelacee));
        var ctx = (AVCodecContext*)_ctx;
        var frame = (AVFrame*)_frame;
        var paquet = (AVPacket*)_paquet;

        var rc = ffmpeg.av_frame_make_writable(frame);
        if (rc < 0) throw new InvalidOperationException("av_frame_make_writable : " + DecodeurH264.Erreur(rc));
        trameEntrelacee.CopyTo(new Span<float>(frame->data[0], FormatAudio.FloatsParTrame));
        frame->pts = _pts;
        _pts += FormatAudio.EchantillonsParTrame;

        rc = ffmpeg.avcodec_send_frame(ctx, frame);
        if (rc < 0) throw new InvalidOperationException("avcodec_send_frame : " + DecodeurH264.Erreur(rc));

        var paquets = new List<byte[]>();
        while (true)
        {
            rc = ffmpeg.avcodec_receive_packet(ctx, paquet);
            if (rc == ffmpeg.AVERROR(ffmpeg.EAGAIN)) break;
            if (rc < 0) throw new InvalidOperationException("avcodec_receive_packet : " + DecodeurH264.Erreur(rc));
            paquets.Add(new ReadOnlySpan<byte>(paquet->data, paquet->size).ToArray());
            ffmpeg.av_packet_unref(paquet);
        }
        return paquets;
    }


    public void Dispose()
    {
        if (_dispose) return;
        _dispose = true;
        Liberer();
    }

    /// <summary>Libération idempotente, appelée aussi depuis le chemin d'échec du constructeur.</summary>
    private unsafe void Liberer()
    {
        if (_paquet != 0) { var p = (AVPacket*)_paquet; ffmpeg.av_packet_free(&p); _paquet = 0; }
        if (_frame != 0) { var f = (AVFrame*)_frame; ffmpeg.av_frame_free(&f); _frame = 0; }
        if (_ctx != 0) { var c = (AVCodecContext*)_ctx; ffmpeg.avcodec_free_context(&c); _ctx = 0; }
    }
}
