using RalneRo.Protocol.Comptes;

namespace RalneRo.Protocol;

/// <summary>
/// Résolution de l'adresse du relais : le Cloud officiel par défaut, une autre adresse de
/// l'installation par Configuration.
/// </summary>
/// <remarks>
/// L'ancienne valeur par défaut de développement n'est pas une adresse personnalisée : elle ramène
/// au Cloud. Un ancien domaine public est lui aussi ramené au Cloud.
/// </remarks>
public static class ServeurRelais
{
    /// <summary>Relais public officiel.</summary>
    public const string Officiel = "https://relais.officiel.example";

    /// <summary>Ancienne adresse publique officielle, ramenée au Cloud.</summary>
    public const string AncienOfficiel = "https://relais-ancien.officiel.example";

    /// <summary>
    /// Ancienne valeur par défaut de développement : elle ramène au Cloud, jamais une adresse
    /// personnalisée.
    /// </summary>
    public const string AncienDefautDeveloppement = "http://localhost:5000";

    /// <summary>Adresse du relais : la personnalisée si valide, sinon le Cloud officiel.</summary>
    public static string Resoudre(string? personnalise)
    {
        string valide = Personnalise(personnalise);
        // An empty result means the address is not custom, so the official relay is used.
        return valide.Length > 0 ? valide : Officiel;
    }

    /// <summary>
    /// Adresse personnalisée de la saisie, sans espaces ni barre finale ; vide quand elle est vide.
    /// Les deux adresses Cloud officielles et l'ancien défaut de développement ne comptent pas comme
    /// « personnalisée ».
    /// </summary>
    public static string Personnalise(string? saisie)
    {
        string valeur = (saisie ?? "").Trim().TrimEnd('/');
        // The development default is compared as text, ignoring case. The official addresses are
        // compared by audience instead.
        return valeur.Length > 0
            && !EstOfficiel(valeur)
            && !string.Equals(valeur, AncienDefautDeveloppement, StringComparison.OrdinalIgnoreCase)
                ? valeur
                : "";
    }

    /// <summary>
    /// Adresse dont l'audience équivaut à celle du Cloud public officiel ou de l'ancien domaine
    /// officiel.
    /// </summary>
    public static bool EstOfficiel(string? adresse)
    {
        // Official addresses are matched by audience, so spellings with the same audience also
        // count as official. An empty audience never matches.
        string auditoire = JetonSigne.Audience(adresse);
        return auditoire.Length > 0
            && (auditoire == JetonSigne.Audience(Officiel) || auditoire == JetonSigne.Audience(AncienOfficiel));
    }

    /// <summary>Une adresse de l'installation est-elle personnalisée ?</summary>
    public static bool EstPersonnalise(string? saisie) => Personnalise(saisie).Length > 0;
}
