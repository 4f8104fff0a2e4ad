using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;
using System.Linq;

namespace RalneRo.Protocol.Relais;

/// <summary>Les routes GET de l'annuaire, centralisées pour le client et les transports.</summary>
public static class RoutesAnnuaire
{
    /// <summary>La liste centrale de relais. <c>GET /api/relais/liste</c>.</summary>
    public const string Liste = "/api/relais/liste";

    /// <summary>Durée de cache de la liste, en secondes.</summary>
    public const int CacheListeSecondes = 30;

    /// <summary>La résolution annuaire par ID. <c>GET /api/annuaire?ids=...</c>.</summary>
    public const string Annuaire = "/api/annuaire";

    /// <summary>Les machines de l'annuaire. <c>GET /api/annuaire/machines</c>.</summary>
    public const string Machines = "/api/annuaire/machines";

    /// <summary>Code d'erreur stable : annuaire incomplet.</summary>
    public const string CodeAnnuaireIncomplet = "annuaire-incomplet";

    /// <summary>Paramètre de requête des IDs de <c>Annuaire</c>.</summary>
    public const string ParametreIds = "ids";

    /// <summary>Nombre maximal d'IDs par requête.</summary>
    public const int IdsMaxParRequete = 100;

    /// <summary>Chemin de la résolution annuaire par ID (<c>ids</c>, encodés un à un, séparés par des
    /// virgules, <see cref="IdsMaxParRequete"/> au plus).</summary>
    public static string CheminAnnuaire(IEnumerable<string> ids)
    {
        ArgumentNullException.ThrowIfNull(ids);
        // Ids beyond IdsMaxParRequete are dropped without error, so callers with more must split
        // them across requests. Each id is escaped on its own, so a comma inside an id becomes %2C
        // and cannot act as a separator. No ids gives "ids=" with an empty value.
        return $"{Annuaire}?{ParametreIds}="
            + string.Join(',', ids.Take(IdsMaxParRequete).Select(Uri.EscapeDataString));
    }
}

/// <summary>Réponse de la résolution annuaire par ID : par identité de poste, un jeton compact
/// signé.</summary>
public sealed record ReponseAnnuaire(
    [property: JsonPropertyName("postes")] IReadOnlyDictionary<string, string> Postes);

/// <summary>RTT mesuré d'un relais. <c>null</c> : pas de mesure valable.</summary>
public sealed record MesureLatence(string Url, double? RttMs, MethodeSonde Methode);
