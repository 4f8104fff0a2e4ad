using RalneRo.Protocol;

namespace RalneRo.Controller.Client.Fichiers;

/// <summary>Liste d'un dossier distant côté contrôleur.</summary>
public sealed record ListeDossier(string Chemin, IReadOnlyList<EntreeFichier> Entrees,
    bool Tronquee = false);

/// <summary>Avancement global d'un transfert (octets et fichiers).</summary>
public sealed record AvancementTransfert(long Total, long Faits, int FichiersTotal,
    int FichiersFaits, string FichierCourant, long OctetsEmis = 0);

/// <summary>Bilan final d'un transfert.</summary>
public sealed record BilanTransfert(EtatFinTransfert Etat, string Message,
    IReadOnlyList<string> Avertissements)
{
    /// <summary>
    /// Builds an Erreur result; warnings are an empty array, not null, so callers can enumerate
    /// them without a check.
    /// </summary>
    public static BilanTransfert Echec(string message) =>
        new(EtatFinTransfert.Erreur, message, Array.Empty<string>());

    /// <summary>
    /// Same shape as Echec, but with the Annule state.
    /// </summary>
    public static BilanTransfert Annulation(string message) =>
        new(EtatFinTransfert.Annule, message, Array.Empty<string>());
}
