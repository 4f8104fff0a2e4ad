namespace RalneRo.Media;

/// <summary>
/// Format d'entrée de l'encodage audio : 48 kHz, stéréo, trames de 20 ms.
/// </summary>
public static class FormatAudio
{
    public const int Frequence = 48000;
    public const int Canaux = 2;
    /// <summary>
    /// 960 / 48000 = 0.02 s, which gives DureeTrameMs.
    /// </summary>
    public const int EchantillonsParTrame = 960;

    /// <summary>960 / 48000.</summary>
    public const int DureeTrameMs = 20;
    /// <summary>
    /// 960 samples × 2 channels = 1920 interleaved floats per frame.
    /// </summary>
    public const int FloatsParTrame = EchantillonsParTrame * Canaux;

    /// <summary>Débit par défaut (b/s).</summary>
    public const int DebitParDefaut = 320_000;
    public const int DebitMax = 510_000;

    public const int BandePassante = 20_000;
}
