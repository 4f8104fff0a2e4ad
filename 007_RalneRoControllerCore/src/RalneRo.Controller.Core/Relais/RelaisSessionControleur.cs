using System.Net;
using RalneRo.Controller.Core.Machines;
using RalneRo.Protocol.Control;
using RalneRo.Protocol.Relais;

namespace RalneRo.Controller.Core.Relais;

/// <summary>
/// Ce que le poste sait du relais avec lequel sa session streaming tourne.
/// </summary>
public sealed record ResultatRelaisSession(
    StatutRelaisSession Statut,
    EntreeListeRelais? Relais,
    AllocationUdpReponse? Allocation,
    string? Motif)
{
    /// <summary>Jeton du contrôleur décodé de l'allocation, ou <c>null</c>.</summary>
    public byte[]? JetonControleur
        => Allocation is not null && AllocationUdpReponse.TryLireJeton(Allocation.JetonControleur, out var jeton)
            ? jeton
            : null;

    public byte[]? JetonHote
        => Allocation is not null && AllocationUdpReponse.TryLireJeton(Allocation.JetonHote, out var jeton)
            ? jeton
            : null;
}

/// <summary>
/// Le pont entre la session streaming et le relais : le verdict de l'annonce contre
/// l'annuaire et la lecture des refus du serveur.
/// </summary>
public static partial class RelaisSessionControleur
{
    /// <summary>Plafond bout en bout de l'allocation.</summary>
    public static readonly TimeSpan DelaiAllocation = TimeSpan.FromSeconds(4);

    /// <summary>
    /// Utile seulement si le pool est actif, le compte connecté, et que l'annuaire offre
    /// au moins un relais autre que celui déjà attaché.
    /// </summary>
    public static bool MesureUtile(bool poolActif, bool compteConnecte, ContenuListeRelais? liste, string? relaisAttache)
        => poolActif && compteConnecte && liste is not null
            && liste.Relais.Any(r => ListeRelais.Cle(r.Url) != ListeRelais.Cle(relaisAttache));

    /// <summary>
    /// Le verdict de l'annonce : aucun si elle est vide ou invalide, attaché s'il s'agit du
    /// relais déjà attaché, hors liste s'il manque à l'annuaire, accordé sinon.
    /// </summary>
    public static (EntreeListeRelais? Relais, StatutRelaisSession Statut) Valider(
        RelaisSessionInfo info, ContenuListeRelais? liste, string? relaisAttache)
    {
        if (info is null || info.Connexion == 0 || !ListeRelais.UrlValide(info.Url))
        {
            return (null, StatutRelaisSession.Aucun);
        }
        if (ListeRelais.Cle(info.Url) == ListeRelais.Cle(relaisAttache))
        {
            return (null, StatutRelaisSession.Attache);
        }
        var entree = liste?.Trouver(info.Url);
        return entree is null ? (null, StatutRelaisSession.HorsListe) : (entree, StatutRelaisSession.Accorde);
    }

    /// <summary>
    /// Le verdict dicté par le code nommé — jamais par le statut brut : un 404 de la route
    /// elle-même veut dire « indisponible », pas « refus ».
    /// </summary>
    public static StatutRelaisSession StatutDuRefus(ApiServeurException ex)
    {
        ArgumentNullException.ThrowIfNull(ex);
        return ex.CodeErreur switch
        {
            "relais-sature" => StatutRelaisSession.Sature,
            "udp-indisponible" => StatutRelaisSession.Indisponible,
            "sans-compte" => StatutRelaisSession.SansCompte,
            _ when ex.Code == HttpStatusCode.NotFound => StatutRelaisSession.Indisponible,
            _ => StatutRelaisSession.Refuse,
        };
    }
}
