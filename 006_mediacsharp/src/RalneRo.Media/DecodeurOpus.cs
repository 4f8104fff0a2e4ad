using FFmpeg.AutoGen;

namespace RalneRo.Media;

/// <summary>
/// Décodeur Opus sur FFmpeg/libavcodec : chaque paquet rend ses trames en PCM float
/// entrelacé, 48 kHz stéréo (<see cref="FormatAudio"/>), déposées avec la séquence du paquet.
/// </summary>
public sealed class DecodeurOpus : IDecodeurOpus
{
    private nint _ctx;
    private nint _paquet;
    private nint _frame;
    private bool _dispose;

    public unsafe DecodeurOpus()
    {
        if (!FFmpegChargement.TenterChargement())
            throw new InvalidOperationException("FFmpeg indisponible : " + FFmpegChargement.DernierEchec);

        var codec = ffmpeg.avcodec_find_decoder(AVCodecID.AV_CODEC_ID_OPUS);
        if (codec == null)
            throw new InvalidOperationException("Cette build FFmpeg ne connaît pas le décodeur Opus.");
        var ctx = ffmpeg.avcodec_alloc_context3(codec);
        if (ctx == null)
            throw new InvalidOperationException("Allocation du contexte décodeur Opus impossible.");
        ctx->sample_rate = FormatAudio.Frequence;
        ffmpeg.av_channel_layout_default(&ctx->ch_layout, FormatAudio.Canaux);
        ctx->request_sample_fmt = AVSampleFormat.AV_SAMPLE_FMT_FLT;
        var rc = ffmpeg.avcodec_open2(ctx, codec, null);
        if (rc < 0)
        {
            ffmpeg.avcodec_free_context(&ctx);
            throw new InvalidOperationException("Ouverture du décodeur Opus : " + DecodeurH264.Erreur(rc));
        }
        _ctx = (nint)ctx;
        _paquet = (nint)ffmpeg.av_packet_alloc();
        _frame = (nint)ffmpeg.av_frame_alloc();
    }

    /// <summary>Décode un paquet Opus et dépose chaque trame obtenue.</summary>
    public unsafe void Decoder(uint sequence, ReadOnlySpan<byte> paquet, Action<uint, float[]> deposer)
    {
        ObjectDisposedException.ThrowIf(_dispose, this);
        if (paquet.IsEmpty) return;
        var ctx = (AVCodecContext*)_ctx;
        var p = (AVPacket*)_paquet;
        var rc = ffmpeg.av_new_packet(p, paquet.Length);
        if (rc < 0) throw new InvalidOperationException("av_new_packet : " + DecodeurH264.Erreur(rc));
        paquet.CopyTo(new Span<byte>(p->data, p->size));
        try
        {
            rc = ffmpeg.avcodec_send_packet(ctx, p);
        }
        finally
        {
            ffmpeg.av_packet_unref(p);
        }
        if (rc < 0 && rc != ffmpeg.AVERROR(ffmpeg.EAGAIN))
            throw new InvalidOperationException("avcodec_send_packet : " + DecodeurH264.Erreur(rc));

        var frame = (AVFrame*)_frame;
        while (true)
        {
            rc = ffmpeg.avcodec_receive_frame(ctx, frame);
            if (rc == ffmpeg.AVERROR(ffmpeg.EAGAIN) || rc == ffmpeg.AVERROR_EOF) break;
            if (rc < 0) throw new InvalidOperationException("avcodec_receive_frame : " + DecodeurH264.Erreur(rc));
            float[] echantillons;
            try
            {
                echantillons = Entrelacer(frame);
            }
            finally
            {
                ffmpeg.av_frame_unref(frame);
            }
            deposer(sequence, echantillons);
        }
    }

    /// <summary>
    /// Trame décodée en float entrelacé stéréo, qu'elle sorte en plans séparés (FLTP, le
    /// décodeur natif) ou déjà entrelacée (FLT) ; une source mono est copiée sur les deux voies.
    /// </summary>
    private static unsafe float[] Entrelacer(AVFrame* frame)
    {
        var canaux = frame->ch_layout.nb_channels;
        var nombre = frame->nb_samples;
        var sortie = new float[nombre * FormatAudio.Canaux];
        var planaire = (AVSampleFormat)frame->format switch
        {
            AVSampleFormat.AV_SAMPLE_FMT_FLTP => true,
            AVSampleFormat.AV_SAMPLE_FMT_FLT => false,
            var format => throw new InvalidOperationException($"Format d'échantillons Opus inattendu : {format}."),
        };
        for (var voie = 0; voie < FormatAudio.Canaux; voie++)
        {
            var source = Math.Min(voie, canaux - 1);
            for (var i = 0; i < nombre; i++)
            {
                sortie[i * FormatAudio.Canaux + voie] = planaire
                    ? ((float*)frame->data[(uint)source])[i]
                    : ((float*)frame->data[0])[i * canaux + source];
            }
        }
        return sortie;
    }


    /// <summary>Libère les ressources natives du décodeur.</summary>
    public unsafe void Dispose()
    {
        if (_dispose) return;
        _dispose = true;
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
        if (_ctx != 0)
        {
            var c = (AVCodecContext*)_ctx;
            ffmpeg.avcodec_free_context(&c);
            _ctx = 0;
        }
    }
}
