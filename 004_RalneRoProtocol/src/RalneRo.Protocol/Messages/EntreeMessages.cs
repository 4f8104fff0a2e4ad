using System;
using System.Buffers.Binary;
using System.Diagnostics.CodeAnalysis;

namespace RalneRo.Protocol;

/// <summary>Touche clavier, en code virtuel Windows.</summary>
public sealed record KeyMessage(int VirtualKey, bool Pressed) : DataMessage
{
    public override MessageType Type => MessageType.Key;
    public override int ByteLength => 6;

    protected internal override void Write(Span<byte> destination)
    {
        if (destination.Length < ByteLength) throw new ArgumentException("Tampon trop petit.", nameof(destination));
        destination[0] = (byte)Type;
        BinaryPrimitives.WriteInt32LittleEndian(destination.Slice(1, 4), VirtualKey);
        destination[5] = Pressed ? (byte)1 : (byte)0;
    }

    internal static bool TryReadCore(ReadOnlySpan<byte> source, [NotNullWhen(true)] out DataMessage? message)
    {
        message = null;
        if (source.Length != 6 || source[5] > 1) return false;
        var vk = BinaryPrimitives.ReadInt32LittleEndian(source.Slice(1, 4));
        if (vk is < 0 or > 255) return false;
        message = new KeyMessage(vk, source[5] != 0);
        return true;
    }
}

/// <summary>Etat complet d'une manette.</summary>
public sealed record ManetteMessage(
    byte Index,
    bool Connectee,
    BoutonManette Boutons,
    byte GachetteGauche,
    byte GachetteDroite,
    short StickGaucheX,
    short StickGaucheY,
    short StickDroitX,
    short StickDroitY) : DataMessage
{
    public const int Taille = 15;
    public const ushort MasqueBoutons = 0xF7FF;

    public static ManetteMessage Debranchee(byte index) =>
        new(index, false, (BoutonManette)0, 0, 0, 0, 0, 0, 0);

    public override MessageType Type => MessageType.Manette;
    public override int ByteLength => Taille;

    protected internal override void Write(Span<byte> destination)
    {
        if (destination.Length < Taille) throw new ArgumentException("Tampon trop petit.", nameof(destination));
        destination[0] = (byte)Type;
        destination[1] = Index;
        destination[2] = Connectee ? (byte)1 : (byte)0;
        BinaryPrimitives.WriteUInt16LittleEndian(destination.Slice(3), (ushort)Boutons);
        destination[5] = GachetteGauche;
        destination[6] = GachetteDroite;
        BinaryPrimitives.WriteInt16LittleEndian(destination.Slice(7), StickGaucheX);
        BinaryPrimitives.WriteInt16LittleEndian(destination.Slice(9), StickGaucheY);
        BinaryPrimitives.WriteInt16LittleEndian(destination.Slice(11), StickDroitX);
        BinaryPrimitives.WriteInt16LittleEndian(destination.Slice(13), StickDroitY);
    }

    internal static bool TryReadCore(ReadOnlySpan<byte> source, [NotNullWhen(true)] out DataMessage? message)
    {
        message = null;
        if (source.Length != Taille || source[1] >= ProtocolLimits.MaxManettes || source[2] > 1) return false;
        var boutons = BinaryPrimitives.ReadUInt16LittleEndian(source.Slice(3));
        if ((boutons & ~MasqueBoutons) != 0) return false;
        // Manette debranchee : le reste de l'etat doit etre nul
        var connectee = source[2] == 1;
        if (!connectee && source.Slice(3).ContainsAnyExcept((byte)0)) return false;
        message = new ManetteMessage(
            source[1],
            connectee,
            (BoutonManette)boutons,
            source[5],
            source[6],
            BinaryPrimitives.ReadInt16LittleEndian(source.Slice(7)),
            BinaryPrimitives.ReadInt16LittleEndian(source.Slice(9)),
            BinaryPrimitives.ReadInt16LittleEndian(source.Slice(11)),
            BinaryPrimitives.ReadInt16LittleEndian(source.Slice(13)));
        return true;
    }
}

/// <summary>Vibrations recues du jeu, envoyees a la manette distante.</summary>
public sealed record VibrationManetteMessage(byte Index, byte GrosMoteur, byte PetitMoteur) : DataMessage
{
    public const int Taille = 4;
    public override MessageType Type => MessageType.VibrationManette;
    public override int ByteLength => Taille;

    protected internal override void Write(Span<byte> destination)
    {
        if (destination.Length < Taille) throw new ArgumentException("Tampon trop petit.", nameof(destination));
        destination[0] = (byte)Type;
        destination[1] = Index;
        destination[2] = GrosMoteur;
        destination[3] = PetitMoteur;
    }

    internal static bool TryReadCore(ReadOnlySpan<byte> source, [NotNullWhen(true)] out DataMessage? message)
    {
        message = null;
        if (source.Length != Taille || source[1] >= ProtocolLimits.MaxManettes) return false;
        message = new VibrationManetteMessage(source[1], source[2], source[3]);
        return true;
    }
}
