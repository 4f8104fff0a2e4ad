namespace RalneRo.Protocol;

using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Text;

/// <summary>
/// Défilement de la molette <c>0x12</c> : un <c>Int32</c> little-endian (5 octets),
/// signé car la molette défile dans les deux sens – vocabulaire Win32 (delta en
/// crans multiples de 120).
/// </summary>
public sealed record MouseWheelMessage(int Delta) : DataMessage
{
    /// <inheritdoc />
    public override MessageType Type => MessageType.MouseWheel;

    /// <inheritdoc />
    public override int ByteLength => 5;

    /// <inheritdoc />
    protected internal override void Write(Span<byte> destination)
    {
        if (destination.Length < ByteLength)
            throw new ArgumentException("Tampon trop petit.", nameof(destination));
        destination[0] = (byte)MessageType.MouseWheel;
        BinaryPrimitives.WriteInt32LittleEndian(destination.Slice(1, Int32Length), Delta);
    }

    internal static bool TryReadCore(ReadOnlySpan<byte> source, [NotNullWhen(true)] out DataMessage? message)
    {
        message = null;
        if (source.Length != 5) return false;
        message = new MouseWheelMessage(BinaryPrimitives.ReadInt32LittleEndian(source.Slice(1, Int32Length)));
        return true;
    }
}

/// <summary>
/// Presse-papiers texte <c>0x05</c> : un court bloc de texte encodé en
/// <see cref="Encoding.UTF8"/>, décodé strictement (jamais de remplacement
/// silencieux). Le discriminant vaut <see cref="MessageType.PressePapiersTexte"/>.
/// </summary>
public sealed record PressePapiersTexteMessage(string Texte) : DataMessage
{
    private const int MaxOctets = 4 * 1024 * 1024;

    /// <summary>
    /// Projection UTF-8 de <see cref="Texte"/>, calculée seulement au premier accès
    /// (<see cref="ByteLength"/>, <see cref="Write"/>).
    /// </summary>
    private byte[]? _octets;

    private readonly string _texte = Texte;

    /// <summary>Texte du presse-papiers ; le changer invalide sa projection UTF-8.</summary>
    public string Texte { get => _texte; init { _texte = value; _octets = null; } }

    private byte[] Octets => _octets ??= Encoding.UTF8.GetBytes(Texte);

    /// <summary>
    /// Construit le texte, borné comme son décodage (1..4 Mio en UTF-8).
    /// </summary>
    public static PressePapiersTexteMessage Create(string texte)
    {
        ArgumentNullException.ThrowIfNull(texte);
        var message = new PressePapiersTexteMessage(texte);
        if (message.Octets.Length is < 1 or > MaxOctets)
            throw new ArgumentException(
                $"Texte de presse-papiers de {message.Octets.Length} o hors bornes (1..{MaxOctets}).",
                nameof(texte));
        return message;
    }

    /// <inheritdoc />
    public override MessageType Type => MessageType.PressePapiersTexte;

    /// <inheritdoc />
    public override int ByteLength => 1 + Octets.Length;

    /// <inheritdoc />
    protected internal override void Write(Span<byte> destination)
    {
        if (destination.Length < ByteLength)
            throw new ArgumentException("Tampon trop petit.", nameof(destination));
        destination[0] = (byte)MessageType.PressePapiersTexte;
        Octets.CopyTo(destination.Slice(1));
    }

    internal static bool TryReadCore(ReadOnlySpan<byte> source, [NotNullWhen(true)] out DataMessage? message)
    {
        message = null;
        if (source.Length is < 2 or > 1 + MaxOctets) return false;
        try
        {
            var texte = new UTF8Encoding(false, true).GetString(source.Slice(1));
            message = new PressePapiersTexteMessage(texte);
            return true;
        }
        catch (DecoderFallbackException) { return false; } // jamais de remplacement silencieux
    }

    /// <summary>Égalité sur le texte seul, que sa projection UTF-8 soit calculée ou non.</summary>
    public bool Equals(PressePapiersTexteMessage? other) =>
        ReferenceEquals(this, other) || (other is not null && base.Equals(other) && Texte == other.Texte);

    /// <inheritdoc />
    public override int GetHashCode() => HashCode.Combine(base.GetHashCode(), Texte);
}

/// <summary>
/// Image de presse-papiers <c>0x30</c> : un octet de <b>format</b> puis l'image ;
/// l'encodage est le PNG (<see cref="FormatPng"/>) – seul format porté, sans
/// négociation.
/// </summary>
public sealed record PressePapiersImageMessage(byte Format, byte[] Donnees) : DataMessage
{
    private const int MaxOctetsImage = 8 * 1024 * 1024;

    /// <summary>Encodage PNG, le seul <paramref name="Format"/> porté.</summary>
    public const byte FormatPng = 0x01;

    /// <summary>Signature PNG (IETF RFC 2083).</summary>
    public static ReadOnlySpan<byte> SignaturePng => [0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A];

    /// <summary>
    /// Vrai si <paramref name="png"/> porte la signature PNG et mesure de 8 octets
    /// à 8 Mio. Le contenu de l'image n'est pas vérifié au-delà.
    /// </summary>
    public static bool EstPngValide(ReadOnlySpan<byte> png)
    {
        return png.Length is >= 8 and <= MaxOctetsImage && png.StartsWith(SignaturePng);
    }

    /// <summary>
    /// Construit le bloc PNG, borné et vérifié comme son décodage.
    /// </summary>
    public static PressePapiersImageMessage Png(byte[] png)
    {
        ArgumentNullException.ThrowIfNull(png);
        if (!EstPngValide(png))
            throw new ArgumentException(
                $"Image de presse-papiers de {png.Length} o invalide (PNG de 8..{MaxOctetsImage} o attendu).",
                nameof(png));
        return new(FormatPng, png);
    }

    /// <inheritdoc />
    public override MessageType Type => MessageType.PressePapiersImage;

    /// <inheritdoc />
    public override int ByteLength => 2 + Donnees.Length;

    /// <inheritdoc />
    protected internal override void Write(Span<byte> destination)
    {
        if (destination.Length < ByteLength)
            throw new ArgumentException("Tampon trop petit.", nameof(destination));
        destination[0] = (byte)MessageType.PressePapiersImage;
        destination[1] = Format;
        Donnees.CopyTo(destination.Slice(2));
    }

    internal static bool TryReadCore(ReadOnlySpan<byte> source, [NotNullWhen(true)] out DataMessage? message)
    {
        message = null;
        if (source.Length < 2 || source[1] != FormatPng || !EstPngValide(source.Slice(2))) return false;
        message = new PressePapiersImageMessage(FormatPng, source.Slice(2).ToArray());
        return true;
    }
}

/// <summary>
/// Une entrée annoncée dans <see cref="PressePapiersFichiersMessage"/> : un
/// fichier (<paramref name="Chemin"/> relatif, <paramref name="Taille"/> en
/// octets) ou un dossier (<paramref name="Taille"/> à <see cref="Dossier"/>).
/// </summary>
public sealed record FichierAnnonce(string Chemin, long Taille)
{
    /// <summary>Sentinelle de <paramref name="Taille"/> signifiant « dossier ».</summary>
    public const long Dossier = -1;

    /// <summary>L'entrée est un dossier, pas un fichier.</summary>
    public bool EstDossier => Taille == Dossier;

    /// <summary>
    /// Vrai si <paramref name="chemin"/> est un chemin relatif où l'hôtesse
    /// peut entrer <b>sans s'échapper de sa racine</b> : composantes non vides
    /// séparées par <c>'/'</c> uniquement (jamais de <c>'\'</c>), aucune
    /// <c>.</c>/<c>..</c> (pas de remontée), aucun caractère de contrôle, aucun
    /// refusé par Windows (<c>" * : &lt; &gt; ? \ |</c>), et aucune composante
    /// ne se terminant par un espace ou un point. Les noms réservés (<c>CON</c>,
    /// <c>AUX</c>, <c>COM1</c>…) restent possibles.
    /// </summary>
    public static bool EstCheminSur(string chemin)
    {
        if (string.IsNullOrEmpty(chemin) || chemin.StartsWith('/') || chemin.EndsWith('/'))
            return false;
        foreach (var composante in chemin.Split('/'))
        {
            if (composante.Length == 0 || composante is "." or "..") return false;
            if (composante.EndsWith(' ') || composante.EndsWith('.')) return false;
            foreach (var caractere in composante)
                if (caractere < ' ' || caractere is '"' or '*' or ':' or '<' or '>' or '?' or '\\' or '|')
                    return false;
        }
        return true;
    }
}

/// <summary>
/// Annonce <c>0x06</c> d'un transfert de fichiers/dossiers copiés :
/// <paramref name="Transfert"/> relie l'annonce aux blocs
/// <see cref="MorceauFichierMessage"/>. La liste (compte <c>UInt16</c>) est
/// bornée : 1 à 10 000 entrées, chacune un <c>Int64</c> de taille
/// (<see cref="FichierAnnonce.Dossier"/> = dossier) puis un chemin non vide
/// de 1 à 1 024 octets sur le fil.
/// </summary>
public sealed record PressePapiersFichiersMessage(uint Transfert, IReadOnlyList<FichierAnnonce> Entrees)
    : DataMessage
{
    private const int MaxEntrees = 10000;
    private const int MaxCheminOctets = 1024;

    /// <summary>Total en octets des entrées qui sont des fichiers.</summary>
    public long TailleTotale => Entrees.Where(e => !e.EstDossier).Sum(e => e.Taille);

    /// <summary>
    /// Construit le bloc, borné comme son décodage (voir la classe).
    /// </summary>
    public static PressePapiersFichiersMessage Create(uint transfert, IReadOnlyList<FichierAnnonce> entrees)
    {
        ArgumentNullException.ThrowIfNull(entrees);
        if (entrees.Count is < 1 or > MaxEntrees)
            throw new ArgumentException(
                $"{entrees.Count} entrées hors bornes (1..{MaxEntrees}).", nameof(entrees));
        foreach (var entree in entrees)
        {
            if (!EntreeValide(entree.Chemin, Encoding.UTF8.GetByteCount(entree.Chemin), entree.Taille))
                throw new ArgumentException(
                    $"Entrée invalide : « {entree.Chemin} » ({entree.Taille} o).", nameof(entrees));
        }
        return new(transfert, entrees);
    }

    /// <summary>
    /// Entrée valide : chemin borné en octets et sûr
    /// (<see cref="FichierAnnonce.EstCheminSur"/>), taille ≥ <see cref="FichierAnnonce.Dossier"/>.
    /// </summary>
    private static bool EntreeValide(string chemin, int octetsChemin, long taille) =>
        octetsChemin is >= 1 and <= MaxCheminOctets
        && taille >= FichierAnnonce.Dossier
        && FichierAnnonce.EstCheminSur(chemin);

    /// <inheritdoc />
    public override MessageType Type => MessageType.PressePapiersFichiers;

    /// <inheritdoc />
    public override int ByteLength => 1 + UInt32Length + UInt16Length
        + Entrees.Sum(e => Int64Length + UInt16Length + Encoding.UTF8.GetByteCount(e.Chemin));

    /// <inheritdoc />
    protected internal override void Write(Span<byte> destination)
    {
        if (destination.Length < ByteLength)
            throw new ArgumentException("Tampon trop petit.", nameof(destination));
        destination[0] = (byte)MessageType.PressePapiersFichiers;
        BinaryPrimitives.WriteUInt32LittleEndian(destination.Slice(1, UInt32Length), Transfert);
        BinaryPrimitives.WriteUInt16LittleEndian(destination.Slice(1 + UInt32Length, UInt16Length), (ushort)Entrees.Count);
        var pos = 1 + UInt32Length + UInt16Length;
        foreach (var entree in Entrees)
        {
            var chemin = Encoding.UTF8.GetBytes(entree.Chemin);
            BinaryPrimitives.WriteInt64LittleEndian(destination.Slice(pos), entree.Taille);
            BinaryPrimitives.WriteUInt16LittleEndian(destination.Slice(pos + 8), (ushort)chemin.Length);
            chemin.AsSpan().CopyTo(destination.Slice(pos + 10));
            pos += 10 + chemin.Length;
        }
    }

    internal static bool TryReadCore(ReadOnlySpan<byte> source, [NotNullWhen(true)] out DataMessage? message)
    {
        const int debut = 1 + UInt32Length + UInt16Length;
        message = null;
        if (source.Length < 1 + UInt32Length + UInt16Length) return false;
        var transfert = BinaryPrimitives.ReadUInt32LittleEndian(source.Slice(1, UInt32Length));
        var nb = BinaryPrimitives.ReadUInt16LittleEndian(
            source.Slice(1 + UInt32Length, UInt16Length));
        if (nb is < 1 or > MaxEntrees) return false;
        var utf8 = new UTF8Encoding(false, true);
        var entrees = new List<FichierAnnonce>(nb);
        var pos = debut;
        for (var i = 0; i < nb; i++)
        {
            if (source.Length - pos < Int64Length + UInt16Length) return false;
            var taille = BinaryPrimitives.ReadInt64LittleEndian(source.Slice(pos));
            var nbOctets = BinaryPrimitives.ReadUInt16LittleEndian(source.Slice(pos + Int64Length));
            pos += Int64Length + UInt16Length;
            if (nbOctets < 1 || source.Length - pos < nbOctets) return false;
            string chemin;
            try { chemin = utf8.GetString(source.Slice(pos, nbOctets)); }
            catch (DecoderFallbackException) { return false; } // jamais de remplacement silencieux
            if (!EntreeValide(chemin, nbOctets, taille)) return false; // aucune remontée : pas d'escape de la racine
            entrees.Add(new(chemin, taille));
            pos += nbOctets;
        }
        if (pos != source.Length) return false; // aucun octet superflu
        message = new PressePapiersFichiersMessage(transfert, entrees);
        return true;
    }
}

/// <summary>
/// Un morceau de fichier <c>0x07</c> : 15 octets d'en-tête fixe
/// (<paramref name="Transfert"/>, <paramref name="Index"/>,
/// <paramref name="Position"/> sur 8 octets) puis <paramref name="Donnees"/>
/// (1 octet à 256 Kio). La <i>fin du fichier</i> est positionnelle et à charge
/// du démontage côté hôtesse ; aucun champ dédié ne la marque.
/// </summary>
public sealed record MorceauFichierMessage(uint Transfert, ushort Index, long Position, byte[] Donnees)
    : DataMessage
{
    private const int MaxDonnees = 256 * 1024;

    /// <summary>Taille de l'en-tête fixe du bloc : 1 + 4 + 2 + 8.</summary>
    public const int TailleEnTete = 1 + UInt32Length + UInt16Length + Int64Length;

    /// <inheritdoc />
    public override MessageType Type => MessageType.MorceauFichier;

    /// <inheritdoc />
    public override int ByteLength => TailleEnTete + Donnees.Length;

    /// <inheritdoc />
    protected internal override void Write(Span<byte> destination)
    {
        if (destination.Length < ByteLength)
            throw new ArgumentException("Tampon trop petit.", nameof(destination));
        destination[0] = (byte)MessageType.MorceauFichier;
        BinaryPrimitives.WriteUInt32LittleEndian(destination.Slice(1, UInt32Length), Transfert);
        BinaryPrimitives.WriteUInt16LittleEndian(destination.Slice(1 + UInt32Length, UInt16Length), Index);
        BinaryPrimitives.WriteInt64LittleEndian(destination.Slice(TailleEnTete - Int64Length, Int64Length), Position);
        Donnees.CopyTo(destination.Slice(TailleEnTete));
    }

    internal static bool TryReadCore(ReadOnlySpan<byte> source, [NotNullWhen(true)] out DataMessage? message)
    {
        message = null;
        if (source.Length is < TailleEnTete + 1 or > TailleEnTete + MaxDonnees)
            return false;
        var position = BinaryPrimitives.ReadInt64LittleEndian(source.Slice(TailleEnTete - Int64Length, Int64Length));
        if (position < 0) return false;
        message = new MorceauFichierMessage(
            BinaryPrimitives.ReadUInt32LittleEndian(source.Slice(1, UInt32Length)),
            BinaryPrimitives.ReadUInt16LittleEndian(source.Slice(1 + UInt32Length, UInt16Length)),
            position,
            source.Slice(TailleEnTete).ToArray());
        return true;
    }
}
