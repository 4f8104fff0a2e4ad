/*
 * Encodes and decodes the reply to a file request as a fixed 7-byte header (type, request id,
 * status, flags), the listed path, a message text, a 16-bit entry count, and then, for each entry,
 * 18 fixed bytes followed by its name and label. TryReadCore parses that layout strictly, Write
 * emits the same layout, and ByteLength sizes the buffer between them, so the three must change
 * together. Factory helpers build failure and success acknowledgements and split a long listing
 * into pages, where only the last page carries the final-page flag. String fields go through
 * CodecFichiers, which receives each field's byte limit.
 */
using System.Buffers.Binary;
using System.Diagnostics.CodeAnalysis;
using System.Text;

namespace RalneRo.Protocol;

/// <summary>
/// Réponse à <see cref="RequeteFichiersMessage"/> : un état, une page d'entrées ou une progression.
/// <para>
/// Une liste de plus de 2 000 entrées est paginée (<see cref="DrapeauDernier"/>).
/// </para>
/// </summary>
/// <param name="Requete">Identifiant de la demande à laquelle répond ce message.</param>
/// <param name="Statut">Résultat de l'opération.</param>
/// <param name="Drapeaux">Bits de <see cref="DrapeauDernier"/> et <see cref="DrapeauTronque"/>.</param>
/// <param name="Chemin">Répertoire listé, en forme demandée.</param>
/// <param name="Message">Motif lisible en cas d'échec, ou détail en clair. ≤ 1024 octets UTF-8.</param>
/// <param name="Entrees">Page d'une liste.</param>
public sealed record ReponseFichiersMessage(
    uint Requete,
    StatutFichiers Statut,
    byte Drapeaux,
    string Chemin,
    string Message,
    IReadOnlyList<EntreeFichier> Entrees) : DataMessage
{
    /// <summary>
    /// Returns false on any malformed input instead of throwing; message is non-null only when it
    /// returns true.
    /// </summary>
    internal static bool TryReadCore(ReadOnlySpan<byte> source, [NotNullWhen(true)] out DataMessage? message)
    {
        message = null;
        // 13 bytes covers the 7-byte header, the smallest encodings of path and message, and the
        // 2-byte count; shorter input cannot hold a valid reply.
        if (source.Length < 13)
        {
            return false;
        }

        // Byte 0, the message type, is not re-read or checked here.
        var requete = BinaryPrimitives.ReadUInt32LittleEndian(source.Slice(1, 4));
        var statut = (StatutFichiers)source[5];
        var drapeaux = source[6];
        // Unknown status values are rejected, while the flag byte is kept as is, including any
        // undefined bits.
        if (!Enum.IsDefined(statut))
        {
            return false;
        }

        var position = 7;
        // The path may be empty, as in the replies built by Echec and by Reussite with its default
        // argument.
        if (!CodecFichiers.Lire(source, ref position, CodecFichiers.LimiteChemin, videPermis: true, out var chemin))
        {
            return false;
        }

        if (!CodecFichiers.LireTexte(source, ref position, CodecFichiers.LimiteMessage, out var texte))
        {
            return false;
        }

        if (source.Length - position < 2)
        {
            return false;
        }

        var compte = BinaryPrimitives.ReadUInt16LittleEndian(source.Slice(position));
        position += 2;

        // The count is bounded before it sizes the list, so a forged count cannot make the list
        // reserve a large buffer.
        if (compte > ProtocolLimits.MaxEntreesParPage)
        {
            return false;
        }

        var entrees = new List<EntreeFichier>(compte);
        for (var i = 0; i < compte; i++)
        {
            // Each entry needs 18 fixed bytes: genre, entry flags, the size at offset 2 and the
            // modification time at offset 10.
            if (source.Length - position < 18)
            {
                return false;
            }

            var genre = (GenreEntreeFichier)source[position];
            var drapeauxEntree = (DrapeauxEntreeFichier)source[position + 1];
            var taille = BinaryPrimitives.ReadInt64LittleEndian(source.Slice(position + 2));
            var modifie = BinaryPrimitives.ReadInt64LittleEndian(source.Slice(position + 10));
            position += 18;

            // Sizes below TailleInconnue are rejected; the modification time and the entry flags
            // are not range-checked.
            if (!Enum.IsDefined(genre) || taille < CodecFichiers.TailleInconnue)
            {
                return false;
            }

            // An entry name must be non-empty; its label, read next with the message limit, may be
            // empty.
            if (!CodecFichiers.Lire(source, ref position, CodecFichiers.LimiteChemin, videPermis: false, out var nom))
            {
                return false;
            }

            if (!CodecFichiers.Lire(source, ref position, CodecFichiers.LimiteMessage, videPermis: true, out var libelle))
            {
                return false;
            }

            entrees.Add(new EntreeFichier(nom, genre, drapeauxEntree, taille, modifie, libelle));
        }

        // Trailing bytes after the last entry make the whole message invalid.
        if (position != source.Length)
        {
            return false;
        }

        message = new ReponseFichiersMessage(requete, statut, drapeaux, chemin, texte, entrees);
        return true;
    }

    /// <summary>Dernière page d'une liste : aucune entrée ne suit.</summary>
    public const byte DrapeauDernier = 0b_0000_0001;

    /// <summary>Le côté distant a tronqué la liste.</summary>
    public const byte DrapeauTronque = 0b_0000_0010;

    /// <summary>
    /// True when the final-page bit is set, whether or not the truncation bit is also set.
    /// </summary>
    public bool Derniere => (Drapeaux & DrapeauDernier) != 0;

    /// <summary>Réponse d'échec bornée au seul motif : pas de page d'entrées, accusé seul.</summary>
    public static ReponseFichiersMessage Echec(uint requete, StatutFichiers statut, string message) =>
        new(requete, statut, DrapeauDernier, "", CodecFichiers.Borner(message, CodecFichiers.LimiteMessage), Array.Empty<EntreeFichier>());

    /// <summary>Accusé d'une opération sans entrée.</summary>
    public static ReponseFichiersMessage Reussite(uint requete, string chemin = "") =>
        new(requete, StatutFichiers.Ok, DrapeauDernier, chemin, "", Array.Empty<EntreeFichier>());

    /// <summary>Découpe une liste en pages dont aucune ne dépasse 2 000 entrées.</summary>
    public static IReadOnlyList<ReponseFichiersMessage> Pages(uint requete, string chemin, IReadOnlyList<EntreeFichier> entrees, bool tronque)
    {
        var pages = new List<ReponseFichiersMessage>();
        var debut = 0;
        // The do-while means an empty list still yields one page, with zero entries and the final
        // flag set. With a 2,000 page limit, 4,500 entries give pages of 2,000, 2,000 and 500;
        // only the third gets DrapeauDernier, plus DrapeauTronque when tronque is true.
        do
        {
            var taille = Math.Min(ProtocolLimits.MaxEntreesParPage, entrees.Count - debut);
            var derniere = debut + taille >= entrees.Count;
            var drapeaux = (byte)((derniere ? DrapeauDernier : 0) | (derniere && tronque ? DrapeauTronque : 0));
            pages.Add(new ReponseFichiersMessage(requete, StatutFichiers.Ok, drapeaux, chemin, "", entrees.Skip(debut).Take(taille).ToArray()));
            debut += taille;
        } while (debut < entrees.Count);
        return pages;
    }

    /// <summary>Vrai si l'entrée respecte les mêmes limites qu'à la lecture.</summary>
    public static bool EntreeValide(EntreeFichier entree)
    {
        // Applies the reader's limits on name, label, genre and size, and also refuses control
        // characters; entry flags and ModifieMs are not checked.
        var octets = Encoding.UTF8.GetByteCount(entree.Nom);
        return octets is >= 1 and <= CodecFichiers.LimiteChemin &&
            Encoding.UTF8.GetByteCount(entree.Libelle) <= CodecFichiers.LimiteMessage &&
            !CodecFichiers.ContientControle(entree.Nom) &&
            !CodecFichiers.ContientControle(entree.Libelle) &&
            Enum.IsDefined(entree.Genre) &&
            entree.Taille >= CodecFichiers.TailleInconnue;
    }

    public override MessageType Type => MessageType.FichiersReponse;

    /// <summary>
    /// 7 header bytes and 2 count bytes, then 18 fixed bytes per entry plus its encoded name and
    /// label; this must match what Write emits exactly.
    /// </summary>
    public override int ByteLength => 7 + 2 + CodecFichiers.Taille(Chemin) + CodecFichiers.Taille(Message) + Entrees.Sum(static e => 18 + CodecFichiers.Taille(e.Nom) + CodecFichiers.Taille(e.Libelle));

    protected internal override void Write(Span<byte> destination)
    {
        // A larger buffer is accepted; only the first ByteLength bytes are written.
        if (destination.Length < ByteLength)
        {
            throw new ArgumentException("Tampon trop petit.", nameof(destination));
        }

        destination[0] = (byte)MessageType.FichiersReponse;
        BinaryPrimitives.WriteUInt32LittleEndian(destination.Slice(1, 4), Requete);
        destination[5] = (byte)Statut;
        destination[6] = Drapeaux;

        var position = 7;
        // Fields are written in the same order that TryReadCore reads them.
        CodecFichiers.Ecrire(destination, ref position, Chemin);
        CodecFichiers.Ecrire(destination, ref position, Message);
        BinaryPrimitives.WriteUInt16LittleEndian(destination[position..], (ushort)Entrees.Count);
        position += 2;

        foreach (var entree in Entrees)
        {
            // Offsets 0, 1, 2 and 10 within the entry match the ones TryReadCore decodes.
            destination[position] = (byte)entree.Genre;
            destination[position + 1] = (byte)entree.Drapeaux;
            BinaryPrimitives.WriteInt64LittleEndian(destination.Slice(position + 2), entree.Taille);
            BinaryPrimitives.WriteInt64LittleEndian(destination.Slice(position + 10), entree.ModifieMs);
            position += 18;
            CodecFichiers.Ecrire(destination, ref position, entree.Nom);
            CodecFichiers.Ecrire(destination, ref position, entree.Libelle);
        }
    }
}
