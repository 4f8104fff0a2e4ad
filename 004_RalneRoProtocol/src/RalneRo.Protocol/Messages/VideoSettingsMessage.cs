using System.Buffers.Binary;
using System.Diagnostics.CodeAnalysis;

namespace RalneRo.Protocol;

/// <summary>
/// Paramètres vidéo.
/// </summary>
/// <param name="Mode">Mode pouvant être <see cref="ModeVideo"/> ou auto (255).</param>
/// <param name="Quality">Qualité de compression.</param>
/// <param name="Fps">Images par seconde cible.</param>
/// <param name="Scale">Facteur d'échelle.</param>
/// <param name="Debit">Plafond de débit vidéo en centaines de kbit/s (0 = pas de plafond, 5 à 1000 = plafond imposé par le Contrôleur).</param>
public sealed record VideoSettingsMessage(
    byte Mode,
    byte Quality,
    byte Fps,
    byte Scale,
    ushort Debit = 0)
    : DataMessage
{
    /// <summary>
    /// Configuration tout-auto, sans plafond de débit.
    /// </summary>
    public static readonly VideoSettingsMessage FullAuto = new(ProtocolLimits.Auto, ProtocolLimits.Auto, ProtocolLimits.Auto, ProtocolLimits.Auto);

    /// <summary>
    /// Type du message.
    /// </summary>
    public override MessageType Type => MessageType.VideoSettings;

    /// <summary>
    /// Longueur du message avec le type.
    /// </summary>
    public override int ByteLength => Debit == 0 ? 5 : 7;

    /// <summary>
    /// Mode demandé si le Contrôleur n'a pas choisi l'automatique.
    /// </summary>
    public ModeVideo? ModeDemande => Mode == ProtocolLimits.Auto ? null : (ModeVideo)Mode;

    /// <summary>
    /// Indique si le mode vidéo est choisi par l'Agent.
    /// </summary>
    public bool IsModeAuto => Mode == ProtocolLimits.Auto;

    /// <summary>
    /// Indique si la qualité est choisie par l'Agent.
    /// </summary>
    public bool IsQualityAuto
    {
        get { return Quality == ProtocolLimits.Auto; }
    }

    /// <summary>
    /// Indique si les FPS sont choisis par l'Agent.
    /// </summary>
    public bool IsFpsAuto
    {
        get { return Fps == ProtocolLimits.Auto; }
    }

    /// <summary>
    /// Indique si l'échelle est choisie par l'Agent.
    /// </summary>
    public bool IsScaleAuto
    {
        get { return Scale == ProtocolLimits.Auto; }
    }

    /// <summary>
    /// Plafond de débit en bits par seconde (0 = pas de plafond imposé).
    /// </summary>
    public long DebitBits => Debit * 100000L;

    /// <summary>
    /// Valide une valeur de plafond de débit (0 ou plage 5..1000 = 0,5..100 Mbit/s).
    /// </summary>
    public static bool EstDebitValide(ushort debit)
    {
        return debit == 0 || (debit >= ProtocolLimits.DebitVideoMin && debit <= ProtocolLimits.DebitVideoMax);
    }

    /// <summary>
    /// Écrit le message.
    /// </summary>
    /// <param name="destination">Destination.</param>
    protected internal override void Write(Span<byte> destination)
    {
        if (destination.Length < ByteLength) throw new ArgumentException("Tampon trop petit.", nameof(destination));
        destination[0] = (byte)Type;
        destination[1] = Mode;
        destination[2] = Quality;
        destination[3] = Fps;
        destination[4] = Scale;
        if (Debit != 0)
        {
            if (!EstDebitValide(Debit))
                throw new ArgumentOutOfRangeException(nameof(Debit), Debit, "Débit vidéo hors bornes.");
            BinaryPrimitives.WriteUInt16LittleEndian(destination[5..], Debit);
        }
    }

    internal static bool TryReadCore(ReadOnlySpan<byte> source, [NotNullWhen(true)] out DataMessage? message)
    {
        message = null;
        if (source.Length is not (5 or 7)) return false;
        byte mode = source[1];
        if (mode != ProtocolLimits.Auto && !FrameFormats.EstModeValide(mode)) return false;
        ushort debit = source.Length == 7 ? BinaryPrimitives.ReadUInt16LittleEndian(source[5..]) : (ushort)0;
        if (!EstDebitValide(debit)) return false;
        message = new VideoSettingsMessage(
            mode,
            source[2],
            source[3],
            source[4],
            debit);
        return true;
    }
}
