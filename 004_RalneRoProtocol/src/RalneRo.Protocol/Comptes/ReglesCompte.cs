/*
 * Validates account input, returning a French message for the user when a value is refused or null
 * when it is accepted. The e-mail is trimmed and lowercased before it is checked, and a null
 * e-mail gets the "enter your address" message.
 */
using System;
using System.Linq;

namespace RalneRo.Protocol.Comptes;

/// <summary>
/// Règles de saisie du compte : adresse e-mail et mot de passe.
/// </summary>
public static class ReglesCompte
{
    public const int MotDePasseMin = 10;
    public const int MotDePasseMax = 128;
    public const int EmailMax = 254;
    public const int NomMax = 64;

    public static string NormaliserEmail(string email) =>
        (email ?? "").Trim().ToLowerInvariant();

    public static string? RefusEmail(string email)
    {
        var valeur = NormaliserEmail(email);
        if (valeur.Length == 0)
            return "Saisissez votre adresse e-mail.";

        var arobase = valeur.IndexOf('@');
        var valide = valeur.Length <= EmailMax
            && arobase > 0
            && arobase == valeur.LastIndexOf('@')
            && valeur.IndexOf('.', arobase) > arobase + 1
            && !valeur.EndsWith('.')
            && !valeur.Any(char.IsWhiteSpace)
            && !valeur.Any(char.IsControl);
        return valide ? null : "Cette adresse e-mail n'est pas valide.";
    }

    public static string? RefusMotDePasse(string? motDePasse)
    {
        // A null password counts as length 0 and gets the minimum-length message; lengths are
        // counted in UTF-16 code units.
        var longueur = motDePasse?.Length ?? 0;
        if (longueur < MotDePasseMin)
            return $"Le mot de passe doit compter au moins {MotDePasseMin} caractères.";
        if (longueur > MotDePasseMax)
            return $"Le mot de passe ne peut pas dépasser {MotDePasseMax} caractères.";
        return null;
    }
}
