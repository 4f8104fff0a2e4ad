/*
 * Validates tunnel addresses and builds and parses three tunnel frames: a listen request, the
 * opening of a stream to a host, and a data fragment for an open stream. Each frame starts with a
 * type byte followed by little-endian fields at fixed offsets. The listen and open frames end with
 * a one-byte length and the ASCII address, while the data frame carries raw bytes after a 5-byte
 * header. Create methods throw on invalid input, whereas TryReadCore methods return false and
 * leave message null. Each Create and TryReadCore shown rejects a zero tunnel or stream
 * identifier.
 */
using System.Diagnostics.CodeAnalysis;
using System.Text;

namespace RalneRo.Protocol;

/// <summary>Validation des adresses et hôtes d'un tunnel.</summary>
public static class AdresseTunnel
{
    /// <summary>
    /// Empty input returns videAutorisee, so the caller decides whether "no address" is acceptable.
    /// Otherwise the address may have at most 253 characters, drawn only from ASCII letters, digits
    /// and . - : % [ ] _. The cap also keeps the length within the single length byte that the
    /// frames write.
    /// </summary>
    public static bool EstValide(
        string adresse,
        bool videAutorisee)
    {
        if(adresse.Length == 0)
        {
            return videAutorisee;
        }

        if(adresse.Length > 253)
        {
            return false;
        }

        foreach(char ch in adresse)
        {
            bool autorise = (ch >= 'a' && ch <= 'z') ||
                (ch >= 'A' && ch <= 'Z') ||
                (ch >= '0' && ch <= '9') ||
                ch is '.' or '-' or ':' or '%' or '[' or ']' or '_';
            if(!autorise)
            {
                return false;
            }
        }

        return true;
    }

    internal static bool TryLire(
        ReadOnlySpan<byte> source,
        bool videAutorisee,
        out string adresse)
    {
        adresse = string.Empty;
        // Bytes above 0x7E are refused before decoding, so non-ASCII bytes never reach
        // Encoding.ASCII. Control bytes pass this loop but then fail the character check in
        // EstValide.
        foreach(byte octet in source)
        {
            if(octet > 0x7e)
            {
                return false;
            }
        }

        adresse = Encoding.ASCII.GetString(source);
        return EstValide(adresse, videAutorisee);
    }
}

/// <summary>Demande d'écoute d'un tunnel.</summary>
public sealed record TunnelEcouteMessage(
    uint Tunnel,
    ProtocoleTunnel Protocole,
    ushort Port,
    string Adresse) : DataMessage
{
    /// <summary>
    /// Type byte, 4-byte tunnel, protocol byte, 2-byte port and the address length byte.
    /// </summary>
    public const int TailleEnTete = 9;

    public static TunnelEcouteMessage Create(
        uint tunnel,
        ProtocoleTunnel protocole,
        ushort port,
        string adresse)
    {
        ArgumentNullException.ThrowIfNull(adresse);
        // An empty address is allowed here, unlike the host in TunnelOuvertureMessage.
        if(tunnel == 0 ||
            !Enum.IsDefined(protocole) ||
            !AdresseTunnel.EstValide(adresse, true))
        {
            throw new ArgumentException(
                $"Écoute de tunnel invalide : {protocole} « {adresse} ».",
                nameof(adresse));
        }

        return new TunnelEcouteMessage(
            tunnel,
            protocole,
            port,
            adresse);
    }

    public override MessageType Type => MessageType.TunnelEcoute;

    public override int ByteLength =>
            /* En-tête + adresse ASCII. */
        TailleEnTete + Adresse.Length;

    protected internal override void Write(
        Span<byte> destination)
    {
        if(destination.Length < ByteLength)
        {
            throw new ArgumentException(
                "Tampon trop petit.",
                nameof(destination));
        }

        destination[0] = (byte)Type;
        System.Buffers.Binary.BinaryPrimitives
            .WriteUInt32LittleEndian(
                destination.Slice(1, 4),
                Tunnel);
        destination[5] = (byte)Protocole;
        System.Buffers.Binary.BinaryPrimitives
            .WriteUInt16LittleEndian(
                destination.Slice(6, 2),
                Port);
        // The length fits in one byte because EstValide caps addresses at 253 characters. Each
        // character encodes to one ASCII byte, so the written size equals Adresse.Length.
        destination[8] = (byte)Adresse.Length;
        _ = Encoding.ASCII.GetBytes(
            Adresse.AsSpan(),
            destination.Slice(9));
    }

    internal static bool TryReadCore(
        ReadOnlySpan<byte> source,
        [NotNullWhen(true)] out DataMessage? message)
    {
        message = null;
        // The frame length must match the length byte exactly. For "localhost", source[8] is 9 and
        // the frame is 18 bytes. The || chain short-circuits, so source[8] is read only once at
        // least 9 bytes are known to exist.
        if(source.Length < TailleEnTete ||
            source.Length != TailleEnTete + source[8] ||
            !Enum.IsDefined((ProtocoleTunnel)source[5]) ||
            !AdresseTunnel.TryLire(
                source.Slice(TailleEnTete),
                true,
                out string adresse))
        {
            return false;
        }

        uint tunnel = System.Buffers.Binary.BinaryPrimitives
            .ReadUInt32LittleEndian(source.Slice(1, 4));
        if(tunnel == 0)
        {
            return false;
        }

        message = new TunnelEcouteMessage(
            tunnel,
            (ProtocoleTunnel)source[5],
            System.Buffers.Binary.BinaryPrimitives
                .ReadUInt16LittleEndian(source.Slice(6, 2)),
            adresse);
        return true;
    }
}

/// <summary>Ouverture d'un flux dans un tunnel.</summary>
public sealed record TunnelOuvertureMessage(
    uint Flux,
    uint Tunnel,
    ProtocoleTunnel Protocole,
    ushort Port,
    string Hote) : DataMessage
{
    /// <summary>
    /// Type byte, 4-byte stream, 4-byte tunnel, protocol byte, 2-byte port and the host length
    /// byte.
    /// </summary>
    public const int TailleEnTete = 13;

    public static TunnelOuvertureMessage Create(
        uint flux,
        uint tunnel,
        ProtocoleTunnel protocole,
        ushort port,
        string hote)
    {
        ArgumentNullException.ThrowIfNull(hote);
        // Unlike a listen address, the host must be non-empty, and both identifiers must be
        // non-zero.
        if(flux == 0 || tunnel == 0 ||
            !Enum.IsDefined(protocole) ||
            !AdresseTunnel.EstValide(hote, false))
        {
            throw new ArgumentException(
                $"Ouverture de flux invalide : {flux} {protocole} « {hote} ».",
                nameof(hote));
        }

        return new TunnelOuvertureMessage(
            flux,
            tunnel,
            protocole,
            port,
            hote);
    }

    public override MessageType Type => MessageType.TunnelOuverture;

    public override int ByteLength => TailleEnTete + Hote.Length;

    protected internal override void Write(
        Span<byte> destination)
    {
        if(destination.Length < ByteLength)
        {
            throw new ArgumentException(
                "Tampon trop petit.",
                nameof(destination));
        }

        destination[0] = (byte)Type;
        System.Buffers.Binary.BinaryPrimitives
            .WriteUInt32LittleEndian(
                destination.Slice(1, 4),
                Flux);
        System.Buffers.Binary.BinaryPrimitives
            .WriteUInt32LittleEndian(
                destination.Slice(5, 4),
                Tunnel);
        destination[9] = (byte)Protocole;
        System.Buffers.Binary.BinaryPrimitives
            .WriteUInt16LittleEndian(
                destination.Slice(10, 2),
                Port);
        destination[12] = (byte)Hote.Length;
        _ = Encoding.ASCII.GetBytes(
            Hote.AsSpan(),
            destination.Slice(TailleEnTete));
    }

    internal static bool TryReadCore(
        ReadOnlySpan<byte> source,
        [NotNullWhen(true)] out DataMessage? message)
    {
        message = null;
        // At least 14 bytes are required because the host cannot be empty, and TryLire is called
        // with videAutorisee false for the same reason.
        if(source.Length < TailleEnTete + 1 ||
            source.Length != TailleEnTete + source[12] ||
            !Enum.IsDefined((ProtocoleTunnel)source[9]) ||
            !AdresseTunnel.TryLire(
                source.Slice(TailleEnTete),
                false,
                out string hote))
        {
            return false;
        }

        uint flux = System.Buffers.Binary.BinaryPrimitives
            .ReadUInt32LittleEndian(source.Slice(1, 4));
        uint tunnel = System.Buffers.Binary.BinaryPrimitives
            .ReadUInt32LittleEndian(source.Slice(5, 4));
        // Both identifiers must be non-zero, matching the check in Create.
        if(flux == 0 || tunnel == 0)
        {
            return false;
        }

        message = new TunnelOuvertureMessage(
            flux,
            tunnel,
            (ProtocoleTunnel)source[9],
            System.Buffers.Binary.BinaryPrimitives
                .ReadUInt16LittleEndian(source.Slice(10, 2)),
            hote);
        return true;
    }
}

/// <summary>Fragment de données appartenant à un flux ouvert.</summary>
public sealed record TunnelDonneesMessage(
    uint Flux,
    byte[] Donnees) : DataMessage
{
    /// <summary>
    /// Type byte plus the 4-byte stream identifier. The payload follows with no length field, so
    /// its size comes from the frame length.
    /// </summary>
    public const int TailleEnTete = 5;

    public override MessageType Type => MessageType.TunnelDonnees;

    public override int ByteLength => TailleEnTete + Donnees.Length;

    protected internal override void Write(
        Span<byte> destination)
    {
        if(destination.Length < ByteLength)
        {
            throw new ArgumentException(
                "Tampon trop petit.",
                nameof(destination));
        }

        destination[0] = (byte)Type;
        System.Buffers.Binary.BinaryPrimitives
            .WriteUInt32LittleEndian(
                destination.Slice(1, 4),
                Flux);
        // Copies the whole payload after the header. Since there is no length prefix, the reader
        // takes everything after the header.
        Donnees.CopyTo(destination.Slice(TailleEnTete));
    }

    internal static bool TryReadCore(
        ReadOnlySpan<byte> source,
        [NotNullWhen(true)] out DataMessage? message)
    {
        message = null;
        const int TailleMaximaleFrame = 65512;
        // A frame needs at least one payload byte and at most 65512 bytes in total, which leaves
        // up to 65507 bytes of data.
        if(source.Length < TailleEnTete + 1 ||
            source.Length > TailleMaximaleFrame)
        {
            return false;
        }

        uint flux = System.Buffers.Binary.BinaryPrimitives
            .ReadUInt32LittleEndian(source.Slice(1, 4));
        if(flux == 0)
        {
            return false;
        }

        // ToArray copies the payload, so the message no longer depends on the source buffer once
        // this returns.
        message = new TunnelDonneesMessage(
            flux,
            source.Slice(TailleEnTete).ToArray());
        return true;
    }
}
