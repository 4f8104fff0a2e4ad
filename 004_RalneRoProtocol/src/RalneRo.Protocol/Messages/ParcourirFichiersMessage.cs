using System.Buffers.Binary;
using System.Diagnostics.CodeAnalysis;
using System.Text;

namespace RalneRo.Protocol;

/// <summary>Requête transfert de fichiers 0x21 : requete u32 LE, opération 1 octet, options 1 octet, nArgs u16 LE, nArgs×(u16 LE longueur + UTF-8).</summary>
public sealed record RequeteFichiersMessage(uint Requete, OperationFichiers Operation, byte Options, IReadOnlyList<string> Chemins)
    : DataMessage
{
    /// <summary>Option 0x21, bit 0 : compression demandée.</summary>
    public const byte OptionCompression = 0x01;

    /// <summary>Construit une requête en vérifiant opération, nombre d'arguments, longueur et caractères de contrôle.</summary>
    public static RequeteFichiersMessage Create(uint requete, OperationFichiers operation, IReadOnlyList<string> chemins, byte options = 0)
    {
        ArgumentNullException.ThrowIfNull(chemins);
        var message = new RequeteFichiersMessage(requete, operation, options, chemins);
        return message.Valide() ? message : throw new ArgumentException($"Requête {operation} invalide ({chemins.Count} argument(s)).", nameof(chemins));
    }

    private bool Valide()
    {
        if (!Enum.IsDefined(Operation) || !NombreValide(Operation, Chemins.Count))
        {
            return false;
        }
        for (var i = 0; i < Chemins.Count; i++)
        {
            var octets = Encoding.UTF8.GetByteCount(Chemins[i]);
            var lister = Operation == OperationFichiers.Lister;
            if (octets > CodecFichiers.LimiteChemin || (octets == 0 && !lister) || CodecFichiers.ContientControle(Chemins[i]))
            {
                return false;
            }
        }
        return true;
    }

    /// <summary>1 argument pour Supprimer et Dossier, 2 pour Renommer, sinon 1..10000.</summary>
    private static bool NombreValide(OperationFichiers operation, int n)
        => operation switch
        {
            OperationFichiers.Supprimer or OperationFichiers.CreerDossier => n == 1,
            OperationFichiers.Renommer => n == 2,
            _ => n >= 1 && n <= 10_000,
        };

    /// <inheritdoc />
    public override MessageType Type => MessageType.FichiersRequete;

    /// <inheritdoc />
    public override int ByteLength
        => 9 + Chemins.Sum(CodecFichiers.Taille);

    /// <inheritdoc />
    protected internal override void Write(Span<byte> destination)
    {
        if (destination.Length < ByteLength)
        {
            throw new ArgumentException("Tampon trop petit.", nameof(destination));
        }
        destination[0] = (byte)Type;
        BinaryPrimitives.WriteUInt32LittleEndian(destination.Slice(1, 4), Requete);
        destination[5] = (byte)Operation;
        destination[6] = Options;
        BinaryPrimitives.WriteUInt16LittleEndian(destination.Slice(7, 2), (ushort)Chemins.Count);
        var position = 9;
        foreach (var chemin in Chemins)
        {
            CodecFichiers.Ecrire(destination, ref position, chemin);
        }
    }

    /// <summary>Construit le message depuis le message complet.</summary>
    internal static bool TryReadCore(ReadOnlySpan<byte> source, [NotNullWhen(true)] out DataMessage? message)
    {
        message = null;
        if (source.Length < 9)
        {
            return false;
        }
        var requete = BinaryPrimitives.ReadUInt32LittleEndian(source.Slice(1, 4));
        var operation = (OperationFichiers)source[5];
        var options = source[6];
        var n = BinaryPrimitives.ReadUInt16LittleEndian(source.Slice(7, 2));
        if (!Enum.IsDefined(operation) || !NombreValide(operation, n))
        {
            return false;
        }
        var chemins = new List<string>(n);
        var position = 9;
        for (var i = 0; i < n; i++)
        {
            if (!CodecFichiers.Lire(source, ref position, CodecFichiers.LimiteChemin, videPermis: operation == OperationFichiers.Lister, out var chemin))
            {
                return false;
            }
            chemins.Add(chemin);
        }
        if (position != source.Length)
        {
            return false;
        }
        message = new RequeteFichiersMessage(requete, operation, options, chemins);
        return true;
    }
}

/// <summary>Entrée d'un dossier retournée par Lister.</summary>
public sealed record EntreeFichier(string Nom, GenreEntreeFichier Genre, DrapeauxEntreeFichier Drapeaux, long Taille, long ModifieMs,
    string Libelle = "")
{
    /// <summary>Vrai pour tout genre autre que le genre par défaut.</summary>
    public bool EstConteneur => Genre != default;
}

/// <summary>Un fichier ou dossier transféré.</summary>
public sealed record FichierTransfere(string Chemin, long Taille, long ModifieMs)
{
    /// <summary>Taille -1 : dossier sans contenu.</summary>
    public bool EstDossier => Taille == -1;
}

/// <summary>Codec des chaînes u16 LE + UTF-8.</summary>
internal static class CodecFichiers
{
    /// <summary>Borne d'un chemin (répertoire listé, destination), en octets UTF-8.</summary>
    public const int LimiteChemin = ProtocolLimits.MaxCheminAbsoluBytes;

    /// <summary>Borne d'un motif ou d'un libellé, en octets UTF-8.</summary>
    public const int LimiteMessage = ProtocolLimits.MaxTexteFichiersBytes;

    /// <summary>Taille -1 : dossier, ou taille inconnue.</summary>
    public const long TailleInconnue = -1;

    /// <summary>Borne d'un morceau de fichier, avant comme après codage.</summary>
    public const int LimiteMorceau = ProtocolLimits.MaxMorceauFichierBytes;

    /// <summary>Taille de la chaîne encodée (prefix inclus).</summary>
    public static int Taille(string texte) => 2 + Encoding.UTF8.GetByteCount(texte);

    /// <summary>Écrit la chaîne (prefix inclus) et avance <paramref name="position"/>.</summary>
    public static void Ecrire(Span<byte> destination, ref int position, string texte)
    {
        var n = Encoding.UTF8.GetBytes(texte.AsSpan(), destination[(position + 2)..]);
        BinaryPrimitives.WriteUInt16LittleEndian(destination[position..], (ushort)n);
        position += 2 + n;
    }

    /// <summary>Lit une chaîne UTF-8 stricte de ≤<paramref name="max"/> octets et sans contrôle. False en cas de dépassement, UTF-8 invalide ou contrôle.</summary>
    public static bool Lire(ReadOnlySpan<byte> source, ref int position, int max, bool videPermis, [NotNullWhen(true)] out string? texte)
    {
        texte = null;
        if (source.Length - position < 2)
        {
            return false;
        }
        var n = BinaryPrimitives.ReadUInt16LittleEndian(source[position..]);
        position += 2;
        if (n > max || source.Length - position < n || (n == 0 && !videPermis))
        {
            return false;
        }
        try
        {
            texte = Strict.GetString(source.Slice(position, n));
        }
        catch (DecoderFallbackException)
        {
            return false;
        }
        position += n;
        return !ContientControle(texte);
    }

    /// <summary>Lit une chaîne UTF-8 stricte de ≤<paramref name="max"/> octets ; les caractères de contrôle sont admis.</summary>
    public static bool LireTexte(ReadOnlySpan<byte> source, ref int position, int max, [NotNullWhen(true)] out string? texte)
    {
        texte = null;
        if (source.Length - position < 2)
        {
            return false;
        }
        var n = BinaryPrimitives.ReadUInt16LittleEndian(source[position..]);
        position += 2;
        if (n > max || source.Length - position < n)
        {
            return false;
        }
        try
        {
            texte = Strict.GetString(source.Slice(position, n));
        }
        catch (DecoderFallbackException)
        {
            return false;
        }
        position += n;
        return true;
    }

    /// <summary>Vrai si le texte contient un caractère C0 ou DEL.</summary>
    public static bool ContientControle(string texte)
    {
        foreach (var c in texte)
        {
            if (c is < ' ' or '\u007F')
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>Tronque <paramref name="texte"/> à ≤<paramref name="max"/> octets UTF-8, terminé par « … » s'il a été coupé.</summary>
    public static string Borner(string texte, int max)
    {
        if (Encoding.UTF8.GetByteCount(texte) <= max)
        {
            return texte;
        }
        var longueur = Math.Min(texte.Length, max);
        while (longueur > 0 && Encoding.UTF8.GetByteCount(texte.AsSpan(0, longueur)) > max - 3)
        {
            longueur--;
        }
        if (longueur > 0 && char.IsHighSurrogate(texte[longueur - 1]))
        {
            longueur--;
        }
        return texte.Substring(0, longueur) + "…";
    }

    static readonly Encoding Strict = new UTF8Encoding(false, throwOnInvalidBytes: true);
}
