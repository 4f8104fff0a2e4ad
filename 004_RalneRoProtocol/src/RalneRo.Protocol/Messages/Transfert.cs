using System.Buffers.Binary;
using System.Diagnostics.CodeAnalysis;
using System.Text;

namespace RalneRo.Protocol;

/// <summary>
/// Annonce un transfert de fichiers vers le côté distant : une liste de fichiers à plat, dont l'arborescence
/// voyage dans chaque chemin.
/// </summary>
/// <param name="Transfert">Identifiant du transfert.</param>
/// <param name="Conflit">Conduite en cas de conflit (voir <see cref="ConflitFichier"/>).</param>
/// <param name="Options">Bits réservés.</param>
/// <param name="Destination">Répertoire de dépôt, borné à 4096 octets UTF-8.</param>
/// <param name="Entrees">Entre 1 et 10 000 entrées.</param>
public sealed record AnnonceTransfertMessage(
    uint Transfert,
    ConflitFichier Conflit,
    byte Options,
    string Destination,
    IReadOnlyList<FichierTransfere> Entrees) : DataMessage
{
    /// <summary>
    /// Construit une annonce en reprenant les bornes du lecteur : un volume inutilisable naît en émetteur, pas chez
    /// l'autre côté qui ferme alors la session par violation de protocole.
    /// </summary>
    /// <exception cref="ArgumentException">
    /// Le volume hors bornes, une entrée invalide (chemin de 1 à 1024 octets UTF-8, taille ≥ -1), le conflit hors plage
    /// ou une destination invalide.
    /// </exception>
    public static AnnonceTransfertMessage Create(uint transfert, ConflitFichier conflit, string destination, IReadOnlyList<FichierTransfere> entrees)
    {
        // These bounds mirror TryReadCore. An empty destination passes here just as the reader
        // accepts it.
        ArgumentNullException.ThrowIfNull(entrees);
        ArgumentNullException.ThrowIfNull(destination);
        if (entrees.Count is < 1 or > ProtocolLimits.MaxFichiersParTransfert || !Enum.IsDefined(conflit) || Encoding.UTF8.GetByteCount(destination) > CodecFichiers.LimiteChemin || CodecFichiers.ContientControle(destination))
        {
            throw new ArgumentException("Annonce de transfert hors bornes.", nameof(entrees));
        }

        foreach (var entree in entrees)
        {
            if (!EntreeValide(entree.Chemin, Encoding.UTF8.GetByteCount(entree.Chemin), entree.Taille))
            {
                throw new ArgumentException($"Entrée invalide : « {entree.Chemin} » ({entree.Taille} o).", nameof(entrees));
            }
        }

        // Options is always 0 when built here. The reader keeps whatever byte it receives.
        return new AnnonceTransfertMessage(transfert, conflit, 0, destination, entrees);
    }

    /// <summary>Invariants communs à l'émission et à la lecture.</summary>
    private static bool EntreeValide(string chemin, int octets, long taille) =>
        octets is >= 1 and <= ProtocolLimits.MaxCheminFichierBytes && taille >= CodecFichiers.TailleInconnue && FichierAnnonce.EstCheminSur(chemin);

    internal static bool TryReadCore(ReadOnlySpan<byte> source, [NotNullWhen(true)] out DataMessage? message)
    {
        message = null;
        // 7 header bytes, the destination length prefix and the entry count. Even at this size the
        // message fails unless the count is at least 1.
        if (source.Length < 7 + 2 + 2)
        {
            return false;
        }

        var transfert = BinaryPrimitives.ReadUInt32LittleEndian(source.Slice(1, 4));
        var conflit = (ConflitFichier)source[5];
        var options = source[6];
        if (!Enum.IsDefined(conflit))
        {
            return false;
        }

        var position = 7;
        if (!CodecFichiers.Lire(source, ref position, CodecFichiers.LimiteChemin, videPermis: true, out var destination))
        {
            return false;
        }

        if (source.Length - position < 2)
        {
            return false;
        }

        var compteur = BinaryPrimitives.ReadUInt16LittleEndian(source.Slice(position));
        position += 2;
        // An announcement with no entries is rejected, as in Create.
        if (compteur is < 1 or > ProtocolLimits.MaxFichiersParTransfert)
        {
            return false;
        }

        var entrees = new List<FichierTransfere>(compteur);
        for (var i = 0; i < compteur; i++)
        {
            // Each entry starts with 16 fixed bytes: size (8) and modified time (8).
            if (source.Length - position < 16)
            {
                return false;
            }

            var taille = BinaryPrimitives.ReadInt64LittleEndian(source.Slice(position));
            var modifie = BinaryPrimitives.ReadInt64LittleEndian(source.Slice(position + 8));
            position += 16;
            if (taille < CodecFichiers.TailleInconnue)
            {
                return false;
            }

            var debut = position;
            // Lire moves past a 2-byte length prefix and the path, so position - debut - 2 is the
            // path's byte length. For example, a 10-byte path moves position by 12, giving 10.
            if (!CodecFichiers.Lire(source, ref position, ProtocolLimits.MaxCheminFichierBytes, videPermis: false, out var chemin) ||
                !EntreeValide(chemin, position - debut - 2, taille))
            {
                return false;
            }

            entrees.Add(new FichierTransfere(chemin, taille, modifie));
        }

        // Trailing bytes after the last entry make the message invalid.
        if (position != source.Length)
        {
            return false;
        }

        message = new AnnonceTransfertMessage(transfert, conflit, options, destination, entrees);
        return true;
    }

    public override MessageType Type => MessageType.FichiersAnnonce;

    /// <summary>
    /// Header of 7, count of 2, the destination, then 16 fixed bytes plus the path for each entry.
    /// This must match Write.
    /// </summary>
    public override int ByteLength => 7 + 2 + CodecFichiers.Taille(Destination) + Entrees.Sum(static e => 16 + CodecFichiers.Taille(e.Chemin));

    /// <summary>Somme des tailles des entrées qui ne sont pas des dossiers.</summary>
    public long TailleTotale => Entrees.Where(static e => !e.EstDossier).Sum(static e => e.Taille);

    protected internal override void Write(Span<byte> destination)
    {
        if (destination.Length < ByteLength)
        {
            throw new ArgumentException("Tampon trop petit.", nameof(destination));
        }

        destination[0] = (byte)MessageType.FichiersAnnonce;
        BinaryPrimitives.WriteUInt32LittleEndian(destination.Slice(1, 4), Transfert);
        destination[5] = (byte)Conflit;
        destination[6] = Options;

        var position = 7;
        CodecFichiers.Ecrire(destination, ref position, Destination);
        BinaryPrimitives.WriteUInt16LittleEndian(destination[position..], (ushort)Entrees.Count);
        position += 2;
        foreach (var entree in Entrees)
        {
            BinaryPrimitives.WriteInt64LittleEndian(destination.Slice(position), entree.Taille);
            BinaryPrimitives.WriteInt64LittleEndian(destination.Slice(position + 8), entree.ModifieMs);
            position += 16;
            CodecFichiers.Ecrire(destination, ref position, entree.Chemin);
        }
    }
}

/// <summary>
/// Un morceau d'un fichier en cours de transfert : un couple <c>(offset, length)</c> et ses octets.
/// </summary>
/// <param name="Transfert">Identifiant du transfert.</param>
/// <param name="Index">Index de l'entrée dans l'annonce.</param>
/// <param name="Position">Offset du premier octet du morceau dans le fichier.</param>
/// <param name="Codage">Codage des <paramref name="Donnees"/>.</param>
/// <param name="TailleBrute">Taille des octets avant codage.</param>
/// <param name="Donnees">Octets du morceau.</param>
public sealed record MorceauTransfertMessage(
    uint Transfert,
    ushort Index,
    long Position,
    CodageMorceau Codage,
    int TailleBrute,
    ReadOnlyMemory<byte> Donnees) : DataMessage
{
    internal static bool TryReadCore(ReadOnlySpan<byte> source, [NotNullWhen(true)] out DataMessage? message)
    {
        message = null;
        // At least one data byte must follow the 20-byte header, and no more than LimiteMorceau.
        if (source.Length <= TailleEnTete || source.Length > TailleEnTete + CodecFichiers.LimiteMorceau)
        {
            return false;
        }

        var position = BinaryPrimitives.ReadInt64LittleEndian(source.Slice(7, 8));
        var codage = (CodageMorceau)source[15];
        var tailleBrute = BinaryPrimitives.ReadInt32LittleEndian(source.Slice(16, 4));
        var reste = source.Length - TailleEnTete;
        // The encoded data is never longer than the raw size, and raw data must match it exactly.
        // Example: tailleBrute 4 096 with 1 000 encoded bytes passes for a coded chunk but fails
        // for Brut.
        if (position < 0 || !Enum.IsDefined(codage) || tailleBrute is < 1 or > CodecFichiers.LimiteMorceau || reste > tailleBrute || (codage == CodageMorceau.Brut && reste != tailleBrute))
        {
            return false;
        }

        message = new MorceauTransfertMessage(
            BinaryPrimitives.ReadUInt32LittleEndian(source.Slice(1, 4)),
            BinaryPrimitives.ReadUInt16LittleEndian(source.Slice(5, 2)),
            position,
            codage,
            tailleBrute,
            source[TailleEnTete..].ToArray());
        return true;
    }

    /// <summary>En-tête fixe : type, identifiant, index, position, codage, taille brute.</summary>
    public const int TailleEnTete = 1 + 4 + 2 + 8 + 1 + 4;

    public override MessageType Type => MessageType.FichiersMorceau;

    public override int ByteLength => TailleEnTete + Donnees.Length;

    protected internal override void Write(Span<byte> destination)
    {
        if (destination.Length < ByteLength)
        {
            throw new ArgumentException("Tampon trop petit.", nameof(destination));
        }

        destination[0] = (byte)MessageType.FichiersMorceau;
        BinaryPrimitives.WriteUInt32LittleEndian(destination.Slice(1, 4), Transfert);
        BinaryPrimitives.WriteUInt16LittleEndian(destination.Slice(5, 2), Index);
        BinaryPrimitives.WriteInt64LittleEndian(destination.Slice(7, 8), Position);
        destination[15] = (byte)Codage;
        BinaryPrimitives.WriteInt32LittleEndian(destination.Slice(16, 4), TailleBrute);
        // Write does not check the reader's rules on position, codage or TailleBrute, so a chunk
        // built directly can still be rejected by the other side.
        Donnees.Span.CopyTo(destination[TailleEnTete..]);
    }
}
