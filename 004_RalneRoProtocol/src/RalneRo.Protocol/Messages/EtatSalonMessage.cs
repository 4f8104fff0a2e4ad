using System.Buffers.Binary;
using System.Diagnostics.CodeAnalysis;
using System.Text;

namespace RalneRo.Protocol;

/// <summary>Annonce de l'état d'un Salon pour son identifiant.</summary>
/// <remarks>
/// Le message porte la requête corrélée, l'état annoncé, l'identifiant concerné et un motif libre.
/// L'état <c>Pret</c> ne porte jamais d'identifiant ; les états <c>Refuse</c> et <c>Echec</c> en
/// portent un ou l'omettent ; les autres états exigent un identifiant valide. La syntaxe interne de
/// l'identifiant est assurée par <see cref="IdJeuSalon"/>.
/// </remarks>
/// <param name="Requete">Corrélation de la requête annoncée ; 0 pour une diffusion spontanée.</param>
/// <param name="Etat">État annoncé.</param>
/// <param name="Id">
/// Identifiant partagé : vide pour <c>Pret</c>, facultatif pour <c>Refuse</c> et <c>Echec</c>,
/// obligatoire dans les autres états.
/// </param>
/// <param name="Motif">
/// Commentaire court et libre, borné à 256 octets ; vide lorsqu'il n'y a rien à dire.
/// </param>
/// <exception cref="ArgumentException">État inconnu ou identifiant incohérent avec cet état.</exception>
public sealed record EtatSalonMessage(uint Requete, EtatJeuSalon Etat, string Id, string Motif)
    : DataMessage
{
    /// <summary>Nombre minimal d'octets du message, identifiant et motif vides compris.</summary>
    private const int Entete = 9;

    /// <summary>Requête nulle : l'annonce n'est pas la réponse à une action du pair.</summary>
    public const uint Diffusion = 0;

    /// <summary>Construit une annonce rendue sûre et livrable par un relais.</summary>
    /// <remarks>
    /// L'identifiant doit être cohérent avec l'état. Le motif est borné à 256 octets.
    /// </remarks>
    /// <exception cref="ArgumentException">État inconnu ou identifiant incohérent avec cet état.</exception>
    public static EtatSalonMessage Create(
        uint requete,
        EtatJeuSalon etat,
        string id = "",
        string motif = "")
    {
        ArgumentNullException.ThrowIfNull(id);
        ArgumentNullException.ThrowIfNull(motif);

        // The defined-state check runs first: an undefined value would fall to the last arm of
        // IdCoherent, and Write stores the state as a single byte.
        if (!Enum.IsDefined(etat) || !IdCoherent(etat, id))
        {
            throw new ArgumentException(
                $"État Salon {etat} incohérent avec l'identifiant « {id} ».", nameof(id));
        }
        // The motif is capped here with the same limit TryReadCore applies, so a peer decoding the
        // message does not reject it for length.
        return new EtatSalonMessage(requete, etat, id, CodecFichiers.Borner(motif, ProtocolLimits.MaxMotifSalonBytes));
    }

    /// <summary>
    /// Pret : jamais d'identifiant ; Refuse et Echec : identifiant facultatif ; autres états :
    /// identifiant valide obligatoire.
    /// </summary>
    private static bool IdCoherent(EtatJeuSalon etat, string id) => etat switch
    {
        EtatJeuSalon.Pret => id.Length is 0,
        EtatJeuSalon.Refuse or EtatJeuSalon.Echec
            => id.Length is 0 || IdJeuSalon.EstValide(id),
        _ => IdJeuSalon.EstValide(id),
    };

    /// <inheritdoc/>
    public override MessageType Type => MessageType.SalonEtat;

    /// <inheritdoc/>
    public override int ByteLength => Entete + Id.Length + Encoding.UTF8.GetByteCount(Motif);

    /// <inheritdoc/>
    /// <exception cref="ArgumentException"><paramref name="destination"/> inférieur à <see cref="ByteLength"/>.</exception>
    /// <remarks>
    /// Format d'un message d'annonce, blocs en ordre little-endian :
    /// <code>
    /// octet 0      MessageType.SalonEtat (46)
    /// octets 1-4   Requete (uint32)
    /// octet 5      Etat
    /// octets …     Id (CodecSalon), puis Motif (CodecFichiers)
    /// </code>
    /// </remarks>
    protected internal override void Write(Span<byte> destination)
    {
        // The length is checked before any byte is written, so a short buffer is left untouched.
        if (destination.Length < ByteLength)
        {
            throw new ArgumentException("Tampon trop petit.", nameof(destination));
        }

        destination[0] = (byte)Type;
        BinaryPrimitives.WriteUInt32LittleEndian(destination[1..5], Requete);
        destination[5] = (byte)Etat;
        // The body starts after the 6 fixed bytes: type, four bytes of Requete, then the state.
        int corps = 6;
        CodecSalon.EcrireId(destination, ref corps, Id);
        CodecFichiers.Ecrire(destination, ref corps, Motif);
    }

    /// <summary>
    /// Décode le corps d'un <see cref="MessageType.SalonEtat"/> passé par
    /// <see cref="DataMessage.TryRead"/>. Stricte : état inconnu, identifiant non canonique,
    /// identifiant incohérent avec l'état ou motif mal formé valent <c>false</c>.
    /// </summary>
    internal static bool TryReadCore(
        ReadOnlySpan<byte> source, [NotNullWhen(true)] out DataMessage? message)
    {
        message = null;
        // Entete counts the 6 fixed bytes plus the codec encodings of an empty Id and an empty
        // Motif. Anything shorter cannot be a valid message.
        if (source.Length < Entete)
        {
            return false;
        }
        uint requete = BinaryPrimitives.ReadUInt32LittleEndian(source[1..5]);
        // Any byte casts without error. Its validity is checked by Enum.IsDefined below.
        var etat = (EtatJeuSalon)source[5];
        int corps = 6;
        // The order matters. The Id is read with an empty value allowed, and only then does
        // IdCoherent decide by state. The final length test rejects trailing bytes.
        if (!Enum.IsDefined(etat)
            || !CodecSalon.LireId(source, ref corps, videPermis: true, out string id)
            || !IdCoherent(etat, id)
            || !CodecFichiers.LireTexte(source, ref corps, ProtocolLimits.MaxMotifSalonBytes, out string motif)
            || corps != source.Length)
        {
            return false;
        }
        message = new EtatSalonMessage(requete, etat, id, motif);
        return true;
    }
}
