/*
 * Defines three binary messages for a lobby exchange: a client request, a paged catalogue reply
 * and a chunked cover-image reply, all tagged with the same request number Requete so replies can
 * be matched. In each record, Write takes a caller buffer of at least ByteLength bytes and puts a
 * type byte first, then little-endian fields. TryReadCore parses a span back and returns false
 * instead of throwing on short, inconsistent or trailing bytes. Static factories build well-formed
 * instances, while Paginer and Decouper split large payloads so each message stays bounded. Ids
 * and short strings go through CodecSalon with a shared cursor p passed by ref.
 */
using System.Diagnostics.CodeAnalysis;

namespace RalneRo.Protocol;

/// <summary>Requête du client vers l'hôte, identifiée par <c>Requete</c> pour le suivi.</summary>
public sealed record RequeteSalonMessage(uint Requete, OperationSalon Operation, uint Valeur, string Id)
    : DataMessage
{
    /// <summary>
    /// Type byte, request, operation and value take offsets 0 to 9. The last 1 belongs to the id
    /// field, which both Write and TryReadCore start at Entete - 1 = 10, so ByteLength counts 11
    /// bytes for an empty id.
    /// </summary>
    private const int Entete = 1 + 4 + 1 + 4 + 1;

    /// <summary>Requête du catalogue avec la version déjà connue du client.</summary>
    public static RequeteSalonMessage Catalogue(uint requete, uint versionConnue = 0) =>
        new(requete, OperationSalon.Catalogue, versionConnue, string.Empty);

    /// <summary>
    /// Goes through AvecId, so a bad id throws here rather than later in Write.
    /// </summary>
    public static RequeteSalonMessage Jaquette(uint requete, string id) =>
        AvecId(requete, OperationSalon.Jaquette, id);

    public static RequeteSalonMessage Lancer(uint requete, string id) =>
        AvecId(requete, OperationSalon.Lancer, id);

    /// <summary>
    /// The flag is carried in Valeur as 0 or 1, the only two values Coherent accepts for Quitter.
    /// </summary>
    public static RequeteSalonMessage Quitter(uint requete, bool forcer = false) =>
        new(requete, OperationSalon.Quitter, forcer ? 1U : 0U, string.Empty);

    public static RequeteSalonMessage Etat(uint requete) =>
        new(requete, OperationSalon.Etat, 0, string.Empty);

    /// <summary>Vraie seulement pour une sortie forcée.</summary>
    public bool Forcer => Operation == OperationSalon.Quitter && Valeur == 1;

    /// <summary>
    /// Shared by Jaquette and Lancer, the two operations whose id must be non-empty and valid.
    /// </summary>
    private static RequeteSalonMessage AvecId(uint requete, OperationSalon operation, string id)
    {
        if (!IdJeuSalon.EstValide(id))
        {
            throw new ArgumentException("Identifiant de jeu invalide.", nameof(id));
        }
        return new RequeteSalonMessage(requete, operation, 0, id);
    }

    /// <summary>
    /// Write and TryReadCore both apply this rule set, so the encoder and decoder accept the same
    /// shapes. For example, Quitter with Valeur 2, or Etat with an id, is rejected on both sides.
    /// Catalogue leaves Valeur unchecked because it carries the known version, and any unknown
    /// operation is refused.
    /// </summary>
    private static bool Coherent(OperationSalon operation, uint valeur, string id) =>
        operation switch
        {
            OperationSalon.Catalogue => id.Length == 0,
            OperationSalon.Jaquette or OperationSalon.Lancer => valeur == 0 && IdJeuSalon.EstValide(id),
            OperationSalon.Quitter => valeur <= 1 && id.Length == 0,
            OperationSalon.Etat => valeur == 0 && id.Length == 0,
            _ => false,
        };

    public override MessageType Type => MessageType.SalonRequete;
    /// <summary>
    /// For a 5-character id this gives 11 + 5 = 16 bytes.
    /// </summary>
    public override int ByteLength => Entete + Id.Length;

    /// <exception cref="InvalidOperationException">Requête incohérente.</exception>
    protected internal override void Write(Span<byte> destination)
    {
        if (destination.Length < ByteLength)
        {
            throw new ArgumentException("Tampon trop petit.", nameof(destination));
        }
        // The public record constructor bypasses the factories, so consistency is checked again
        // before encoding.
        if (!Coherent(Operation, Valeur, Id))
        {
            throw new InvalidOperationException($"Requête Salon {Operation} incohérente.");
        }
        destination[0] = (byte)MessageType.SalonRequete;
        System.Buffers.Binary.BinaryPrimitives.WriteUInt32LittleEndian(destination.Slice(1, 4), Requete);
        destination[5] = (byte)Operation;
        System.Buffers.Binary.BinaryPrimitives.WriteUInt32LittleEndian(destination.Slice(6, 4), Valeur);
        // The id follows Valeur, which occupies offsets 6 to 9.
        var p = Entete - 1;
        CodecSalon.EcrireId(destination, ref p, Id);
    }

    internal static bool TryReadCore(ReadOnlySpan<byte> source, [NotNullWhen(true)] out DataMessage? message)
    {
        message = null;
        // Spans shorter than the fixed 11 bytes are refused before any Slice can go out of range.
        if (source.Length < Entete)
        {
            return false;
        }
        var requete = System.Buffers.Binary.BinaryPrimitives.ReadUInt32LittleEndian(source.Slice(1, 4));
        // Casting a raw byte can produce a value outside the enum, which the Enum.IsDefined test
        // below filters out.
        var operation = (OperationSalon)source[5];
        var valeur = System.Buffers.Binary.BinaryPrimitives.ReadUInt32LittleEndian(source.Slice(6, 4));
        var p = Entete - 1;
        // Empty ids are allowed at this step because Catalogue, Quitter and Etat carry none.
        // Coherent then rejects an empty id for Jaquette and Lancer, and p != source.Length
        // refuses trailing bytes.
        if (!Enum.IsDefined(operation) || !CodecSalon.LireId(source, ref p, videPermis: true, out var id)
            || p != source.Length || !Coherent(operation, valeur, id))
        {
            return false;
        }
        message = new RequeteSalonMessage(requete, operation, valeur, id);
        return true;
    }
}

/// <summary>
/// Page du catalogue : 250 jeux au plus par page et 4 pages au plus, soit 1000 jeux.
/// Le client rassemble les pages par <c>Requete</c>.
/// </summary>
public sealed record CatalogueSalonMessage(
    uint Requete, uint Version, ushort Page, ushort Pages, IReadOnlyList<JeuSalon> Jeux) : DataMessage
{
    /// <summary>
    /// 15-byte header: type, request, version, page index, page count and the number of games on
    /// this page.
    /// </summary>
    private const int Entete = 1 + 4 + 4 + 2 + 2 + 2;
    /// <summary>Garde-fou de décodage : couvre les 1000 jeux d'un catalogue.</summary>
    public const int MaxPages = 4;
    private const int JeuxParPage = 250;
    /// <summary>
    /// 250 games per page times MaxPages 4 gives this 1000-game limit.
    /// </summary>
    private const int MaxJeux = 1000;
    /// <summary>
    /// Enforced only when reading a title.
    /// </summary>
    private const int MaxTitre = 128;

    /// <summary>Catalogue non modifié : une seule page, sans jeu.</summary>
    public static CatalogueSalonMessage AJour(uint requete, uint version) =>
        new(requete, version, 0, 1, Array.Empty<JeuSalon>());

    /// <summary>Découpe un catalogue en pages bornées ; toujours au moins une page, même vide.</summary>
    /// <exception cref="ArgumentException">Catalogue au-delà de la limite ou jeu invalide.</exception>
    public static IReadOnlyList<CatalogueSalonMessage> Paginer(uint requete, uint version, IReadOnlyList<JeuSalon> jeux)
    {
        ArgumentNullException.ThrowIfNull(jeux);
        // Checked before validating each game, so an oversized list fails without scanning it.
        if (jeux.Count > MaxJeux)
        {
            throw new ArgumentException(
                $"Catalogue trop grand ({jeux.Count} jeux > {MaxJeux}).", nameof(jeux));
        }
        foreach (var jeu in jeux)
        {
            if (!jeu.Valide())
            {
                throw new ArgumentException($"Jeu invalide dans le catalogue : « {jeu.Id} ».", nameof(jeux));
            }
        }
        // Ceiling division with a minimum of 1. For example, 251 games give (251 + 249) / 250 = 2
        // pages, 0 games give one empty page, and 1000 games give 4 pages, which matches MaxPages
        // and fits the ushort casts.
        var nombre = Math.Max(1, (jeux.Count + JeuxParPage - 1) / JeuxParPage);
        var resultat = new List<CatalogueSalonMessage>(nombre);
        for (var page = 0; page < nombre; page++)
        {
            var depart = page * JeuxParPage;
            // Only the last page can be shorter; with 251 games it takes the remaining 1 game.
            var taille = Math.Min(JeuxParPage, jeux.Count - depart);
            // Each page gets its own array, so later changes to the input list do not alter pages
            // already built.
            var tranche = new JeuSalon[taille];
            for (var i = 0; i < taille; i++)
            {
                tranche[i] = jeux[depart + i];
            }
            resultat.Add(new CatalogueSalonMessage(requete, version, (ushort)page, (ushort)nombre, tranche));
        }
        return resultat;
    }

    /// <summary>
    /// Pages - 1 is computed as an int, so Pages = 0 gives -1 and never matches. An AJour reply
    /// (page 0 of 1) counts as the last page.
    /// </summary>
    public bool Derniere => Page == Pages - 1;

    public override MessageType Type => MessageType.SalonCatalogue;
    /// <summary>
    /// Each JeuSalon.Taille must equal what the loop in Write emits for that game: id, title, two
    /// single bytes, 8 bytes and 4 bytes.
    /// </summary>
    public override int ByteLength => Entete + Jeux.Sum(static j => j.Taille);

    protected internal override void Write(Span<byte> destination)
    {
        if (destination.Length < ByteLength)
        {
            throw new ArgumentException("Tampon trop petit.", nameof(destination));
        }
        destination[0] = (byte)MessageType.SalonCatalogue;
        System.Buffers.Binary.BinaryPrimitives.WriteUInt32LittleEndian(destination.Slice(1, 4), Requete);
        System.Buffers.Binary.BinaryPrimitives.WriteUInt32LittleEndian(destination.Slice(5, 4), Version);
        System.Buffers.Binary.BinaryPrimitives.WriteUInt16LittleEndian(destination.Slice(9, 2), Page);
        System.Buffers.Binary.BinaryPrimitives.WriteUInt16LittleEndian(destination.Slice(11, 2), Pages);
        // Paginer keeps this count at 250 or below, so the cast does not truncate.
        System.Buffers.Binary.BinaryPrimitives.WriteUInt16LittleEndian(destination.Slice(13, 2), (ushort)Jeux.Count);
        var p = Entete;
        foreach (var jeu in Jeux)
        {
            CodecSalon.EcrireId(destination, ref p, jeu.Id);
            CodecSalon.EcrireCourt(destination, ref p, jeu.Titre);
            destination[p++] = (byte)jeu.Source;
            destination[p++] = (byte)jeu.Drapeaux;
            System.Buffers.Binary.BinaryPrimitives.WriteInt64LittleEndian(destination[p..], jeu.DernierePartieUnix);
            p += 8;
            System.Buffers.Binary.BinaryPrimitives.WriteUInt32LittleEndian(destination[p..], jeu.EmpreinteJaquette);
            p += 4;
        }
    }

    internal static bool TryReadCore(ReadOnlySpan<byte> source, [NotNullWhen(true)] out DataMessage? message)
    {
        message = null;
        if (source.Length < Entete)
        {
            return false;
        }
        var requete = System.Buffers.Binary.BinaryPrimitives.ReadUInt32LittleEndian(source.Slice(1, 4));
        var version = System.Buffers.Binary.BinaryPrimitives.ReadUInt32LittleEndian(source.Slice(5, 4));
        var page = System.Buffers.Binary.BinaryPrimitives.ReadUInt16LittleEndian(source.Slice(9, 2));
        var pages = System.Buffers.Binary.BinaryPrimitives.ReadUInt16LittleEndian(source.Slice(11, 2));
        var nombre = System.Buffers.Binary.BinaryPrimitives.ReadUInt16LittleEndian(source.Slice(13, 2));
        // Page count must be 1 to 4 and the index inside it; for example, page 3 with pages 3 is
        // refused. The count limit caps the allocation below at 250 entries.
        if (pages is 0 or > MaxPages || page >= pages || nombre > JeuxParPage)
        {
            return false;
        }

        var jeux = new JeuSalon[nombre];
        var p = Entete;
        for (var i = 0; i < nombre; i++)
        {
            // Id and title must both be non-empty, and the title is at most 128. The 14 bytes are
            // the fixed tail: source 1, flags 1, timestamp 8 and cover fingerprint 4.
            if (!CodecSalon.LireId(source, ref p, videPermis: false, out var id)
                || !CodecSalon.LireCourt(source, ref p, MaxTitre, videPermis: false, out var titre)
                || source.Length - p < 14)
            {
                return false;
            }
            // Source and flags are cast from raw bytes without a range check.
            var sourceJeu = (SourceJeu)source[p++];
            var drapeaux = (DrapeauxJeu)source[p++];
            var recente = System.Buffers.Binary.BinaryPrimitives.ReadInt64LittleEndian(source[p..]);
            p += 8;
            var empreinte = System.Buffers.Binary.BinaryPrimitives.ReadUInt32LittleEndian(source[p..]);
            p += 4;
            jeux[i] = new JeuSalon(id, titre, sourceJeu, drapeaux, recente, empreinte);
        }
        // Every byte must be consumed; leftover bytes make the whole page invalid.
        if (p != source.Length)
        {
            return false;
        }
        message = new CatalogueSalonMessage(requete, version, page, pages, jeux);
        return true;
    }
}

/// <summary>
/// Un morceau de 64 Ko au plus d'une jaquette, en 16 morceaux au plus.
/// Le client trie par <c>Morceau</c>.
/// </summary>
public sealed record JaquetteSalonMessage(uint Requete, ushort Morceau, ushort Morceaux, byte[] Donnees)
    : DataMessage
{
    /// <summary>
    /// Type, request, chunk index and chunk count; the image bytes follow directly with no length
    /// field.
    /// </summary>
    private const int Entete = 1 + 4 + 2 + 2;

    /// <summary>« Pas de jaquette » : aucun morceau, aucune donnée.</summary>
    public static JaquetteSalonMessage Absente(uint requete) => new(requete, 0, 0, Array.Empty<byte>());

    /// <summary>
    /// Découpe l'image en morceaux contigus ; l'absence de jaquette devient un message vide.
    /// </summary>
    public static IReadOnlyList<JaquetteSalonMessage> Decouper(uint requete, ReadOnlySpan<byte> image)
    {
        // An empty image still yields one message, so the client always receives an answer it can
        // recognise as absent.
        if (image.IsEmpty)
        {
            return new[] { Absente(requete) };
        }
        // Ceiling division. For example, 100000 bytes give (100000 + 65535) / 65536 = 2 chunks of
        // 65536 and 34464 bytes, and the cap of 16 chunks limits an image to 1 MiB.
        var morceaux = (image.Length + MorceauFichier - 1) / MorceauFichier;
        if (morceaux > MaxMorceaux)
        {
            throw new ArgumentException(
                $"Jaquette trop grande ({image.Length} o).", nameof(image));
        }
        var resultat = new List<JaquetteSalonMessage>(morceaux);
        for (var m = 0; m < morceaux; m++)
        {
            var depart = m * MorceauFichier;
            var taille = Math.Min(MorceauFichier, image.Length - depart);
            // ToArray copies the slice, so each message owns its bytes independently of the
            // caller's span.
            resultat.Add(new JaquetteSalonMessage(requete, (ushort)m, (ushort)morceaux, image.Slice(depart, taille).ToArray()));
        }
        return resultat;
    }

    /// <summary>Taille maximale d'un morceau.</summary>
    private const int MorceauFichier = 64 * 1024;

    private const int MaxMorceaux = 16;

    /// <summary>
    /// Shared by Write and TryReadCore. An absent message must have index 0 and no data. Otherwise
    /// the count is 1 to 16, the index is below it, and the data is 1 to 65536 bytes, so an empty
    /// chunk inside a real image is refused.
    /// </summary>
    private static bool Coherent(ushort morceau, ushort morceaux, int octets) =>
        // Absente : aucun morceau, sans donnée.
        morceaux == 0
            ? morceau == 0 && octets == 0
            : morceaux <= MaxMorceaux && morceau < morceaux
                && octets is > 0 and <= MorceauFichier;

    public bool EstAbsente => Morceaux == 0;
    /// <summary>
    /// An absent message also counts as last, so a client that waits for the final chunk stops on
    /// it.
    /// </summary>
    public bool Dernier => Morceaux == 0 || Morceau == Morceaux - 1;

    public override MessageType Type => MessageType.SalonJaquette;
    public override int ByteLength => Entete + Donnees.Length;

    /// <exception cref="InvalidOperationException">Morceau incohérent.</exception>
    protected internal override void Write(Span<byte> destination)
    {
        if (destination.Length < ByteLength)
        {
            throw new ArgumentException("Tampon trop petit.", nameof(destination));
        }
        if (!Coherent(Morceau, Morceaux, Donnees.Length))
        {
            throw new InvalidOperationException("Morceau de jaquette incohérent.");
        }
        destination[0] = (byte)MessageType.SalonJaquette;
        System.Buffers.Binary.BinaryPrimitives.WriteUInt32LittleEndian(destination.Slice(1, 4), Requete);
        System.Buffers.Binary.BinaryPrimitives.WriteUInt16LittleEndian(destination.Slice(5, 2), Morceau);
        System.Buffers.Binary.BinaryPrimitives.WriteUInt16LittleEndian(destination.Slice(7, 2), Morceaux);
        Donnees.CopyTo(destination[Entete..]);
    }

    internal static bool TryReadCore(ReadOnlySpan<byte> source, [NotNullWhen(true)] out DataMessage? message)
    {
        message = null;
        if (source.Length < Entete)
        {
            return false;
        }
        var requete = System.Buffers.Binary.BinaryPrimitives.ReadUInt32LittleEndian(source.Slice(1, 4));
        var morceau = System.Buffers.Binary.BinaryPrimitives.ReadUInt16LittleEndian(source.Slice(5, 2));
        var morceaux = System.Buffers.Binary.BinaryPrimitives.ReadUInt16LittleEndian(source.Slice(7, 2));
        // The payload length is whatever remains after the header, so the caller's span must end
        // exactly at the message boundary.
        if (!Coherent(morceau, morceaux, source.Length - Entete))
        {
            return false;
        }
        message = new JaquetteSalonMessage(requete, morceau, morceaux, source[Entete..].ToArray());
        return true;
    }
}
