namespace RalneRo.Protocol.Comptes;

/// <summary>
/// Serveur de comptes retenu : le serveur officiel par defaut, surchargeable par variable d'environnement.
/// </summary>
public static class ServeurComptes
{
    /// <summary>Le serveur de comptes officiel.</summary>
    public const string Officiel = "https://auth.comptes.example";

    /// <summary>
    /// L'ancien serveur de comptes officiel, toujours reconnu par <see cref="EstOfficiel"/>.
    /// </summary>
    public const string AncienOfficiel = "https://auth-ancien.comptes.example";

    /// <summary>Variable d'environnement surchargeant le serveur de comptes.</summary>
    public const string VariableEnvironnement = "RALNERO_SERVEUR_COMPTES";

    /// <summary>
    /// Valeur a utiliser : la surcharge si elle designe une adresse http(s) bien formee, sinon
    /// <see cref="Officiel"/> — y compris pour surcharge absente, vide ou n'etant pas une URL.
    /// </summary>
    public static string Resoudre(string? surcharge)
    {
        string valeur = (surcharge ?? "").Trim().TrimEnd('/');
        // Only an absolute http or https URI with a host passes. Empty or malformed input falls
        // back to Officiel.
        if (Uri.TryCreate(valeur, UriKind.Absolute, out Uri? uri)
            && uri.Scheme is "https" or "http"
            && uri.Host.Length > 0)
        {
            return valeur;
        }
        return Officiel;
    }

    /// <summary>Vrai pour le serveur officiel courant ou l'ancien, comparaison insensible a la casse.</summary>
    public static bool EstOfficiel(string? serveur)
    {
        // Same trimming as Resoudre, so surrounding spaces or a trailing slash still match.
        string valeur = (serveur ?? "").Trim().TrimEnd('/');
        return string.Equals(valeur, Officiel, StringComparison.OrdinalIgnoreCase) ||
               string.Equals(valeur, AncienOfficiel, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>Serveur courant : la variable d'environnement resolue par <see cref="Resoudre"/>.</summary>
    public static string Courant => Resoudre(Environment.GetEnvironmentVariable(VariableEnvironnement));
}
