namespace RalneRo.Media;

/// <summary>Codecs vidéo exposés par l'encodeur.</summary>
public enum FamilleVideo { H264, H265, Av1 }

/// <summary>Encodage d'une trame plein format par le codec retenu.</summary>
public interface IEncodeurVideo : IDisposable
{
    /// <summary>Codec effectif : <c>h264</c>, <c>hevc</c> ou <c>av1</c>.</summary>
    string Codec { get; }
    /// <summary>
    /// The BGRA frame given to Encoder is Largeur × Hauteur. Each row is read at stride bytes, not
    /// Largeur × 4.
    /// </summary>
    int Largeur { get; }
    int Hauteur { get; }
    int Fps { get; }
    /// <summary>
    /// In bits per second, the same unit that ModifierDebit takes.
    /// </summary>
    long DebitBits { get; }

    /// <summary>Prochaine trame codée en image-clé (reprise d'une perte, nouveau client).</summary>
    void DemanderImageCle();

    /// <summary>
    /// Une image en Annex B. <paramref name="bgra"/> est l'image, ligne à <paramref name="stride"/> pas.
    /// Null : échec de l'encodage.
    /// </summary>
    TrameH264? Encoder(ReadOnlySpan<byte> bgra, int stride);

    /// <summary>
    /// Change le débit (bits/s) de l'encodeur en cours, sans le recréer.
    /// Faux par défaut : réglage à chaud non pris en charge.
    /// </summary>
    public bool ModifierDebit(long debitBits) => false;

    /// <summary>
    /// Vrai si <see cref="ModifierDebit"/> est pris en charge. Faux par défaut.
    /// </summary>
    public bool DebitReglableAChaud => false;
}
