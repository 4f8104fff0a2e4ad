using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using RalneRo.Protocol.Relais;

namespace RalneRo.Controller.Core.Relais;

/// <summary>L'annuaire et la liste publiée des relais, servis par le serveur de comptes.</summary>
public sealed partial class ResolutionRelais
{
    /// <summary>
    /// Relais où l'annuaire voit <paramref name="machineId"/>. Chaque poste y est décrit par un jeton
    /// compact signé, de la même forme que la liste publiée, et n'est cru qu'après vérification contre
    /// les clés de confiance. <c>Joint</c> : l'annuaire a répondu ; délai <see cref="DelaiAnnuaire"/>.
    /// </summary>
    public async Task<ReponseAnnuairePoste> AnnuaireAsync(string machineId, CancellationToken ct)
    {
        using var delai = CancellationTokenSource.CreateLinkedTokenSource(ct);
        delai.CancelAfter(DelaiAnnuaire);
        try
        {
            using var reponse = await _http.GetAsync(
                new Uri(ServeurComptes + RoutesAnnuaire.CheminAnnuaire([machineId])), delai.Token).ConfigureAwait(false);
            if (!reponse.IsSuccessStatusCode)
                return new ReponseAnnuairePoste(false, null);
            var annuaire = await reponse.Content.ReadFromJsonAsync<ReponseAnnuaire>(JsonOptions, delai.Token).ConfigureAwait(false);
            var jeton = annuaire?.Postes is { } postes && postes.TryGetValue(machineId, out var j) ? j : null;
            var relais = ListeRelais.Verifier(jeton, _maintenant(), _cles)?.Relais.FirstOrDefault()?.Url;
            return new ReponseAnnuairePoste(true, Normaliser(relais));
        }
        catch (Exception e) when (e is HttpRequestException or JsonException or UriFormatException or NotSupportedException
            || e is OperationCanceledException && !ct.IsCancellationRequested)
        {
            return new ReponseAnnuairePoste(false, null);
        }
    }

    /// <summary>
    /// Télécharge la liste publiée des relais, la vérifie et la retient dans le cache. Null si le
    /// serveur ne répond pas ou si la liste n'est pas signée par une clé de confiance.
    /// </summary>
    public async Task<ContenuListeRelais?> RafraichirListeAsync(CancellationToken ct)
    {
        try
        {
            using var reponse = await _http.GetAsync(new Uri(ServeurComptes + RoutesAnnuaire.Liste), ct).ConfigureAwait(false);
            if (!reponse.IsSuccessStatusCode)
                return null;
            var jeton = (await reponse.Content.ReadFromJsonAsync<ReponseListeRelais>(JsonOptions, ct).ConfigureAwait(false))?.Liste;
            var maintenant = _maintenant();
            var liste = ListeRelais.Verifier(jeton, maintenant, _cles);
            if (liste is not null)
                Ecrire(new CacheListeRelais { Liste = jeton!, RecueUtc = maintenant.UtcDateTime });
            return liste;
        }
        catch (Exception e) when (e is HttpRequestException or JsonException or UriFormatException or NotSupportedException
            || e is OperationCanceledException && !ct.IsCancellationRequested)
        {
            return null;
        }
    }
}
