using System.Text;

namespace RalneRo.Host.Session.Lanceur.Sources;

/// <summary>
/// Les fichiers de Steam au format VDF (KeyValues) : texte (<c>libraryfolders.vdf</c>,
/// <c>appmanifest_*.acf</c>) et binaire (<c>shortcuts.vdf</c>). Un nœud est un
/// dictionnaire dont chaque valeur est un texte, un entier ou un nœud ; les clés ne
/// tiennent pas compte de la casse.
/// </summary>
public static class Vdf
{
    /// <summary>Le nœud racine d'un VDF texte.</summary>
    /// <exception cref="FormatException">Texte mal formé.</exception>
    public static Dictionary<string, object> Lire(string texte)
    {
        ArgumentNullException.ThrowIfNull(texte);
        int position = 0;
        return LireNoeud(texte, ref position, racine: true);
    }

    private static Dictionary<string, object> LireNoeud(string texte, ref int position, bool racine)
    {
        var noeud = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
        while (true)
        {
            var cle = Jeton(texte, ref position);
            if (cle is null)
            {
                if (racine) return noeud;
                throw new FormatException("VDF : accolade fermante manquante.");
            }
            if (cle == "}")
            {
                if (racine) throw new FormatException("VDF : accolade fermante en trop.");
                return noeud;
            }
            var valeur = Jeton(texte, ref position) ?? throw new FormatException($"VDF : valeur manquante pour « {cle} ».");
            noeud[cle] = valeur == "{" ? LireNoeud(texte, ref position, racine: false) : valeur;
        }
    }

    /// <summary>Chaîne entre guillemets (échappements <c>\\ \" \n \t</c>), accolade, ou <c>null</c> en fin de texte.</summary>
    private static string? Jeton(string texte, ref int position)
    {
        while (position < texte.Length)
        {
            char c = texte[position];
            if (char.IsWhiteSpace(c))
            {
                position++;
            }
            else if (c == '/' && position + 1 < texte.Length && texte[position + 1] == '/')
            {
                while (position < texte.Length && texte[position] != '\n') position++;
            }
            else if (c is '{' or '}')
            {
                position++;
                return c.ToString();
            }
            else if (c == '"')
            {
                var sb = new StringBuilder();
                for (position++; position < texte.Length && texte[position] != '"'; position++)
                {
                    if (texte[position] == '\\' && position + 1 < texte.Length)
                    {
                        position++;
                        sb.Append(texte[position] switch { 'n' => '\n', 't' => '\t', var autre => autre });
                    }
                    else
                    {
                        sb.Append(texte[position]);
                    }
                }
                if (position >= texte.Length) throw new FormatException("VDF : guillemet fermant manquant.");
                position++;
                return sb.ToString();
            }
            else
            {
                // Jeton sans guillemets : jusqu'au prochain blanc ou accolade.
                int debut = position;
                while (position < texte.Length && !char.IsWhiteSpace(texte[position]) && texte[position] is not ('{' or '}' or '"'))
                    position++;
                return texte[debut..position];
            }
        }
        return null;
    }

    /// <summary>Le nœud racine d'un VDF binaire.</summary>
    /// <exception cref="FormatException">Contenu mal formé.</exception>
    public static Dictionary<string, object> LireBinaire(ReadOnlySpan<byte> octets)
    {
        int position = 0;
        return LireNoeudBinaire(octets, ref position, racine: true);
    }

    private static Dictionary<string, object> LireNoeudBinaire(ReadOnlySpan<byte> octets, ref int position, bool racine)
    {
        var noeud = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
        while (true)
        {
            if (position >= octets.Length)
            {
                if (racine) return noeud;
                throw new FormatException("VDF binaire : fin de nœud manquante.");
            }
            byte type = octets[position++];
            if (type == 0x08)
            {
                return noeud;
            }
            string cle = Chaine(octets, ref position);
            switch (type)
            {
                case 0x00:
                    noeud[cle] = LireNoeudBinaire(octets, ref position, racine: false);
                    break;
                case 0x01:
                    noeud[cle] = Chaine(octets, ref position);
                    break;
                case 0x02:
                    if (position + 4 > octets.Length) throw new FormatException("VDF binaire : entier tronqué.");
                    noeud[cle] = System.Buffers.Binary.BinaryPrimitives.ReadInt32LittleEndian(octets[position..]);
                    position += 4;
                    break;
                default:
                    throw new FormatException($"VDF binaire : type 0x{type:X2} inconnu.");
            }
        }
    }

    private static string Chaine(ReadOnlySpan<byte> octets, ref int position)
    {
        int fin = octets[position..].IndexOf((byte)0);
        if (fin < 0) throw new FormatException("VDF binaire : chaîne non terminée.");
        string chaine = Encoding.UTF8.GetString(octets.Slice(position, fin));
        position += fin + 1;
        return chaine;
    }

    /// <summary>Le nœud enfant <paramref name="cle"/>, ou <c>null</c>.</summary>
    public static Dictionary<string, object>? Noeud(Dictionary<string, object> noeud, string cle)
        => noeud.TryGetValue(cle, out var valeur) ? valeur as Dictionary<string, object> : null;

    /// <summary>La valeur <paramref name="cle"/> en texte, ou <c>null</c>.</summary>
    public static string? Texte(Dictionary<string, object> noeud, string cle)
        => noeud.TryGetValue(cle, out var valeur) ? valeur switch
        {
            string texte => texte,
            int entier => entier.ToString(System.Globalization.CultureInfo.InvariantCulture),
            _ => null,
        } : null;
}
