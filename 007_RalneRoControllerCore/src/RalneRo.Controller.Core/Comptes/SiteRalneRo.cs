namespace RalneRo.Controller.Core.Comptes;

using RalneRo.Protocol.Comptes;

/// Où vit le tableau de bord d'un compte : sous-domaine `desk` du serveur qui porte les comptes.
/// Pas de connexion ni d'inscription là-bas : le lien avec le logiciel y est
/// répété avec l'adresse déjà posée.
///
/// La devise du projet n'a qu'une exception documentée hors du logiciel : les comptes vivent sur le
/// serveur officiel, et seulement là (localhost pour développer l'ensemble).
public static class SiteRalneRo
{
    public const string Officiel = "https://www.portail.example";

    /// Avant le domaine dédié : toujours servi et reconnu, chez celui qui y a tenu un compte.
    public const string AncienOfficiel = "https://ancien.portail.example";

    /// `null`/délirant/étranger : l'officiel. Auth inconnu mais apparenté : même domaine. Après une
    /// migration, toujours le domaine dédié : l'ancienne adresse garde ses comptes et ses hôtes
    /// sur le papier, mais plus dans l'usage.
    public static string Pour(string? serveurComptes)
    {
        if (!Uri.TryCreate((serveurComptes ?? "").Trim(), UriKind.Absolute, out var pose) ||
            pose.Host.Length == 0)
            return Officiel;

        var hote = pose.Host.ToLowerInvariant();
        var hoteSite = hote.StartsWith("auth.", StringComparison.Ordinal) ? "www." + hote["auth.".Length..]
            : hote.Contains("-auth.", StringComparison.Ordinal) ? hote.Replace("-auth.", ".", StringComparison.Ordinal)
            : hote.Contains("auth-desk.", StringComparison.Ordinal) ? hote.Replace("auth-desk.", "desk.", StringComparison.Ordinal)
            : null;
        if (hoteSite is null)
            return Officiel;

        var site = new UriBuilder(pose) { Host = hoteSite, Path = "" }.Uri.GetLeftPart(UriPartial.Authority);
        return string.Equals(site, AncienOfficiel, StringComparison.OrdinalIgnoreCase) ? Officiel : site;
    }

    public static string Espace(string? serveurComptes) => Pour(serveurComptes) + "/espace";

    public static bool EstCompteOfficiel(string? serveurComptes) =>
        ServeurComptes.EstOfficiel(serveurComptes);
}
