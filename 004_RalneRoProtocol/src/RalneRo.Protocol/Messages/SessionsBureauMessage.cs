using System.Buffers.Binary;
using System.Diagnostics.CodeAnalysis;
using System.Text;

namespace RalneRo.Protocol;

/// <summary>État d'une session Windows tel que relevé localement.</summary>
/// <param name="Id">Identifiant de session.</param>
/// <param name="Active">Session active.</param>
/// <param name="Utilisateur">Utilisateur ouvert de la session, vide ou nul sans utilisateur.</param>
public readonly record struct EtatSessionWindows(
    int Id, bool Active, string Utilisateur);

/// <summary>Session Windows du pair telle qu'annoncée : genre, éventuel utilisateur, état.</summary>
/// <param name="Id">Identifiant de session.</param>
/// <param name="Genre">Genre de la session.</param>
/// <param name="Utilisateur">
/// Utilisateur ouvert de la session, vide sans utilisateur ; borné à
/// <see cref="SessionsBureauMessage.MaxOctetsUtilisateur"/> octets UTF-8 dans le message.
/// </param>
/// <param name="Courante">Session courante.</param>
/// <param name="Deconnectee">Session déconnectée.</param>
public sealed record SessionBureau(
    uint Id, GenreSession Genre, string Utilisateur, bool Courante, bool Deconnectee = false);

/// <summary>Proposition bâtie par le code neutre pour le panneau ou le tray de l'hôte.</summary>
public static class SessionsBureau
{
    /// <summary>
    /// Sessions proposables : d'abord la session console, marquée quand elle est connue et inactive,
    /// puis les sessions actives à utilisateur ouvert, d'identifiant positif, autres que la console,
    /// sans doublon et par identifiant croissant.
    /// </summary>
    public static IReadOnlyList<(int Id, GenreSession Genre, string Utilisateur, bool Actuelle)> Proposables(
        int sessionConsole, IEnumerable<EtatSessionWindows> sessions)
    {
        ArgumentNullException.ThrowIfNull(sessions);
        // The input is enumerated once here, because FirstOrDefault and the filter below both walk
        // the list.
        var liste = sessions.ToList();
        var resultat = new List<(int, GenreSession, string, bool)>();
        // A negative console id means no console is known, so no console entry is added.
        if (sessionConsole >= 0)
        {
            // An absent id yields the default struct, whose Utilisateur is null. This is why ?? ""
            // is used below.
            EtatSessionWindows courante = liste.FirstOrDefault(s => s.Id == sessionConsole);
            bool presente = courante.Id == sessionConsole;
            resultat.Add((sessionConsole, GenreSession.Console, courante.Utilisateur ?? "",
                presente && !courante.Active));
        }
        // Session 0 and the console are excluded. DistinctBy keeps the first entry for each id,
        // and ordering comes after.
        resultat.AddRange(liste
            .Where(s => s.Active && !string.IsNullOrEmpty(s.Utilisateur)
                && s.Id > 0 && s.Id != sessionConsole)
            .DistinctBy(s => s.Id).OrderBy(s => s.Id)
            .Select(s => (s.Id, GenreSession.BureauADistance, s.Utilisateur!, false)));
        return resultat;
    }
}

/// <summary>Liste des sessions du bureau du pair telle qu'il l'annonce.</summary>
public sealed record SessionsBureauMessage : DataMessage
{
    /// <summary>Bornes d'une annonce valide.</summary>
    public const int MaxSessions = 32, MaxOctetsUtilisateur = 64;

    private readonly IReadOnlyList<SessionBureau> sessions;

    /// <param name="sessions">Sessions retranscrites ; bornées à <see cref="MaxSessions"/>.</param>
    public SessionsBureauMessage(IReadOnlyList<SessionBureau> sessions)
    {
        ArgumentNullException.ThrowIfNull(sessions);
        // The bounds are applied at construction, so Write always fits: the count stays at 32 or
        // below within one byte, and each user name stays at 64 bytes or below within the length
        // byte.
        this.sessions =
            [.. sessions.Take(MaxSessions).Select(s => s with { Utilisateur = Tronquer(s.Utilisateur ?? "") })];
    }

    /// <summary>Sessions annoncées, dans l'ordre où elles ont été retranscrites.</summary>
    public IReadOnlyList<SessionBureau> Sessions => this.sessions;

    /// <inheritdoc/>
    public override MessageType Type => MessageType.SessionsBureau;

    /// <inheritdoc/>
    public override int ByteLength => 2 + this.Sessions.Sum(s => 7 + Encoding.UTF8.GetByteCount(s.Utilisateur));

    /// <inheritdoc/>
    protected internal override void Write(Span<byte> destination)
    {
        if (destination.Length < this.ByteLength)
        {
            throw new ArgumentException("Tampon trop petit.", nameof(destination));
        }
        destination[0] = (byte)this.Type;
        destination[1] = (byte)this.Sessions.Count;
        int corps = 2;
        foreach (SessionBureau session in this.Sessions)
        {
            BinaryPrimitives.WriteUInt32LittleEndian(destination[corps..], session.Id);
            destination[corps + 4] = (byte)session.Genre;
            // Bit 0 is Courante and bit 1 is Deconnectee. The reader refuses any other bit.
            destination[corps + 5] = (byte)((session.Courante ? 1 : 0) | (session.Deconnectee ? 2 : 0));
            // The name is encoded first and its byte count is stored at offset 6 afterwards. The
            // count fits a byte because Tronquer caps it at 64.
            int octetsUtilisateur = Encoding.UTF8.GetBytes(
                session.Utilisateur.AsSpan(), destination[(corps + 7)..]);
            destination[corps + 6] = (byte)octetsUtilisateur;
            corps += 7 + octetsUtilisateur;
        }
    }

    /// <summary>
    /// Invalid UTF-8 throws here instead of being replaced. The exception is caught below and
    /// turned into false.
    /// </summary>
    private static readonly UTF8Encoding Utf8Strict = new(false, throwOnInvalidBytes: true);

    /// <summary>
    /// Lecture stricte : décompte, genres, drapeaux et longueur d'utilisateur bornés, UTF-8 valide
    /// sans caractère de commande, aucun octet en trop.
    /// </summary>
    internal static bool TryReadCore(
        ReadOnlySpan<byte> source, [NotNullWhen(true)] out DataMessage? message)
    {
        message = null;
        // A count above 32 is refused before anything is allocated from it.
        if (source.Length < 2 || source[1] > MaxSessions)
        {
            return false;
        }
        int decompte = source[1];
        var sessions = new List<SessionBureau>(decompte);
        int corps = 2;
        for (int i = 0; i < decompte; i++)
        {
            // Each entry has 7 fixed bytes: 4 for the id, then genre, flags and name length. An
            // entry named "abc" takes 10 bytes.
            if (source.Length - corps < 7)
            {
                return false;
            }
            uint id = BinaryPrimitives.ReadUInt32LittleEndian(source[corps..]);
            byte genre = source[corps + 4], drapeaux = source[corps + 5];
            int longueur = source[corps + 6];
            if (genre > (byte)GenreSession.BureauADistance || (drapeaux & ~3) is not 0 || longueur > MaxOctetsUtilisateur
                || source.Length - corps - 7 < longueur)
            {
                return false;
            }
            string utilisateur;
            try
            {
                utilisateur = Utf8Strict.GetString(source[(corps + 7)..(corps + 7 + longueur)]);
            }
            catch (DecoderFallbackException)
            {
                return false;
            }
            // Control characters are refused so that a decoded name is the same as the one
            // Tronquer would keep when rebuilding the message.
            if (utilisateur.Any(char.IsControl))
            {
                return false;
            }
            sessions.Add(new SessionBureau(id, (GenreSession)genre, utilisateur, (drapeaux & 1) is not 0,
                (drapeaux & 2) is not 0));
            corps += 7 + longueur;
        }
        if (corps != source.Length)
        {
            return false;
        }
        // The constructor reapplies Take and Tronquer. Data already within the bounds passes
        // through unchanged.
        message = new SessionsBureauMessage(sessions);
        return true;
    }

    /// <summary>Retire les caractères de commande et coupe à 64 octets UTF-8 sur une limite de point de code.</summary>
    private static string Tronquer(string utilisateur)
    {
        // Control characters are removed before measuring, so the 64-byte limit counts only the
        // kept text.
        string nettoye = new(utilisateur.Where(c => !char.IsControl(c)).ToArray()!);
        if (Encoding.UTF8.GetByteCount(nettoye) <= MaxOctetsUtilisateur)
        {
            return nettoye;
        }
        var tampon = new StringBuilder();
        int octets = 0;
        foreach (Rune rune in nettoye.EnumerateRunes())
        {
            // The loop stops at the first rune that would overflow, never splitting a sequence.
            // For example, 63 bytes followed by a 2-byte rune leaves 63.
            if (octets + rune.Utf8SequenceLength > MaxOctetsUtilisateur)
            {
                break;
            }
            tampon.Append(rune.ToString());
            octets += rune.Utf8SequenceLength;
        }
        return tampon.ToString();
    }

    /// <inheritdoc/>
    public bool Equals(SessionsBureauMessage? autre) =>
        autre is not null && this.Sessions.SequenceEqual(autre.Sessions);

    /// <inheritdoc/>
    public override int GetHashCode() => this.Sessions.Count;
}
