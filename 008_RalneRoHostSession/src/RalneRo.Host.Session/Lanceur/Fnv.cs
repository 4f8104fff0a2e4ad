using System.Buffers.Binary;
using System.Text;

namespace RalneRo.Host.Session.Lanceur;

/// <summary>Hachage FNV-1a sur 32 bits, pour les empreintes de fichiers.</summary>
internal static class Fnv
{
    /// <summary>Valeur de départ du hachage.</summary>
    public const uint Depart = 2166136261u;
    private const uint Premier = 16777619u;

    /// <summary>Ajoute des octets au hachage.</summary>
    public static uint Ajouter(uint h, ReadOnlySpan<byte> octets)
    {
        foreach (var octet in octets)
        {
            // XOR before multiplying is the FNV-1a order; swapping the two steps gives a different
            // hash.
            h = (h ^ octet) * Premier;
        }
        return h;
    }

    /// <summary>Ajoute un texte en UTF-8, suivi d'un octet nul de séparation.</summary>
    public static uint Ajouter(uint h, string texte)
    {
        // The trailing zero byte separates consecutive texts, so "ab" then "c" hashes differently
        // from "a" then "bc".
        return Ajouter(Ajouter(h, Encoding.UTF8.GetBytes(texte)), new byte[] { 0 });
    }

    /// <summary>Ajoute un entier sur 8 octets, petit-boutiste.</summary>
    public static uint Ajouter(uint h, long valeur)
    {
        Span<byte> octets = stackalloc byte[8];
        // A fixed little-endian layout keeps the hash the same whatever the machine's byte order.
        BinaryPrimitives.WriteInt64LittleEndian(octets, valeur);
        return Ajouter(h, (ReadOnlySpan<byte>)octets);
    }
}
