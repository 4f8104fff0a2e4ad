using System.Buffers.Binary;
using System.Diagnostics.CodeAnalysis;

namespace RalneRo.Protocol;

/// <summary>
/// Image de l'écran <c>0x01</c> : 10 octets d'en-tête (type, <see cref="FrameFormat"/>,
/// largeur et hauteur en <c>Int32</c>) puis l'image encodée (un JPEG complet ou une AU
/// vidéo).
/// </summary>
public sealed record FrameMessage(FrameFormat Format, int Width, int Height, byte[] Image) : DataMessage
{
    /// <summary>Taille de l'en-tête : 1 + 1 + 4 + 4.</summary>
    public const int TailleEnTete = 1 + 1 + Int32Length + Int32Length;

    /// <summary>Construit une image validée, bornée comme son décodage.</summary>
    public static FrameMessage Create(FrameFormat format, int width, int height, byte[] image)
    {
        ArgumentNullException.ThrowIfNull(image);
        if (!Enum.IsDefined(format))
            throw new ArgumentException($"Format d'image inconnu : 0x{(byte)format:X2}.", nameof(format));
        if (!DimensionsValides(width, height))
            throw new ArgumentException($"Dimensions {width}x{height} hors bornes (1..{ProtocolLimits.MaxDimension}).", nameof(width));
        if (image.Length is < 1 or > ProtocolLimits.MaxFrameBytes)
            throw new ArgumentException($"Image de {image.Length} o hors bornes (1..{ProtocolLimits.MaxFrameBytes}).", nameof(image));
        return new FrameMessage(format, width, height, image);
    }

    private static bool DimensionsValides(int largeur, int hauteur) =>
        largeur is >= 1 and <= ProtocolLimits.MaxDimension && hauteur is >= 1 and <= ProtocolLimits.MaxDimension;

    public override MessageType Type => MessageType.Frame;
    public override int ByteLength => TailleEnTete + Image.Length;

    protected internal override void Write(Span<byte> destination)
    {
        if (destination.Length < ByteLength) throw new ArgumentException("Tampon trop petit.", nameof(destination));
        destination[0] = (byte)Type;
        destination[1] = (byte)Format;
        BinaryPrimitives.WriteInt32LittleEndian(destination.Slice(2, Int32Length), Width);
        BinaryPrimitives.WriteInt32LittleEndian(destination.Slice(6, Int32Length), Height);
        Image.CopyTo(destination.Slice(TailleEnTete));
    }

    internal static bool TryReadCore(ReadOnlySpan<byte> source, [NotNullWhen(true)] out DataMessage? message)
    {
        message = null;
        if (source.Length is < TailleEnTete + 1 or > TailleEnTete + ProtocolLimits.MaxFrameBytes) return false;
        var format = (FrameFormat)source[1];
        var largeur = BinaryPrimitives.ReadInt32LittleEndian(source.Slice(2, Int32Length));
        var hauteur = BinaryPrimitives.ReadInt32LittleEndian(source.Slice(6, Int32Length));
        if (!Enum.IsDefined(format) || !DimensionsValides(largeur, hauteur)) return false;
        message = new FrameMessage(format, largeur, hauteur, source.Slice(TailleEnTete).ToArray());
        return true;
    }
}
