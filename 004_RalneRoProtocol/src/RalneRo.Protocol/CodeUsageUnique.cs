using System.Security.Cryptography;

namespace RalneRo.Protocol;

/// <summary>
/// Code d'accès à usage unique affiché par l'hôte : des majuscules et des chiffres sans
/// les caractères qui se confondent (0/O, 1/I). Le contrôleur essaie aussi la variante
/// majuscule d'une saisie en minuscules.
/// </summary>
public static class CodeUsageUnique
{
    /// <summary>Alphabet du code.</summary>
    public const string Alphabet = "ABCDEFGHJKLMNPQRSTUVWXYZ23456789";

    /// <summary>Longueur du code.</summary>
    public const int Longueur = 8;

    /// <summary>Nouveau code tiré au hasard (générateur cryptographique).</summary>
    public static string Generer() => RandomNumberGenerator.GetString(Alphabet, Longueur);

    /// <summary>
    /// La saisie en majuscules si elle a la forme d'un code mais pas sa casse ; sinon
    /// <c>null</c> (rien d'autre à essayer).
    /// </summary>
    public static string? VarianteMajuscule(string saisie)
    {
        if (saisie is null || saisie.Length != Longueur)
            return null;
        var majuscule = saisie.ToUpperInvariant();
        return majuscule != saisie && majuscule.All(c => Alphabet.Contains(c)) ? majuscule : null;
    }
}
