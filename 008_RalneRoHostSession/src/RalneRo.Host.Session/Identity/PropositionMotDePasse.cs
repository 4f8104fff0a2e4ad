using System.Security.Cryptography;

namespace RalneRo.Host.Session.Identity;

/// <summary>
/// Proposition de mot de passe fixe (CDC §9) : trois groupes de quatre caractères
/// tirés au hasard, sans caractère ambigu à la lecture (0/O, 1/l/I).
/// </summary>
public static class PropositionMotDePasse
{
    /// <summary>Caractères tirés.</summary>
    public const string Alphabet = "abcdefghijkmnpqrstuvwxyzABCDEFGHJKLMNPQRSTUVWXYZ23456789";

    /// <summary>Nombre de groupes et taille d'un groupe.</summary>
    public const int Groupes = 3, TailleGroupe = 4;

    public static string Proposer()
        => string.Join('-', Enumerable.Range(0, Groupes)
            .Select(_ => RandomNumberGenerator.GetString(Alphabet, TailleGroupe)));
}
