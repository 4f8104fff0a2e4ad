using System.Net.Http;
using System.Text.Json;
using RalneRo.Controller.Core.Machines;
using RalneRo.Protocol.Control;
using RalneRo.Protocol.Relais;

namespace RalneRo.Controller.Core.Relais;

/// <summary>La demande d'allocation UDP au relais de session désigné par l'hôte.</summary>
public static partial class RelaisSessionControleur
{
    /// <summary>
    /// Le verdict de l'annonce d'abord (<see cref="Valider"/>) ; accordé, le jeton de droits du
    /// compte pour ce relais, puis l'allocation UDP de la session, le tout borné par
    /// <see cref="DelaiAllocation"/>. Un jeton refusé par le relais est renouvelé une fois ; un refus
    /// se lit par <see cref="StatutDuRefus"/>, un relais muet est injoignable.
    /// </summary>
    public static async Task<ResultatRelaisSession> DemanderAsync(
        RelaisSessionInfo designation, ContenuListeRelais? liste, string? relaisAttache,
        string machineId, int? sessionWindows,
        Func<string, bool, CancellationToken, Task<string?>> jeton,
        MachineListClient api, CancellationToken ct)
    {
        var (relais, statut) = Valider(designation, liste, relaisAttache);
        if (relais is null)
            return new ResultatRelaisSession(statut, null, null, null);

        using var delai = CancellationTokenSource.CreateLinkedTokenSource(ct);
        delai.CancelAfter(DelaiAllocation);
        try
        {
            for (var renouveler = false; ; renouveler = true)
            {
                var droits = await jeton(relais.Url, renouveler, delai.Token).ConfigureAwait(false);
                if (string.IsNullOrEmpty(droits))
                    return new ResultatRelaisSession(StatutRelaisSession.SansCompte, relais, null, "Aucun jeton de droits pour ce relais.");
                try
                {
                    var allocation = await api.DemanderAllocationUdpAsync(
                        relais.Url, new DemandeAllocationUdp(machineId, sessionWindows), droits, delai.Token).ConfigureAwait(false);
                    return allocation.EstValide()
                        ? new ResultatRelaisSession(StatutRelaisSession.Accorde, relais, allocation, null)
                        : new ResultatRelaisSession(StatutRelaisSession.Refuse, relais, null, "Allocation invalide.");
                }
                catch (ApiServeurException ex) when (ex.EstJetonRelaisRefuse && !renouveler)
                {
                    // jeton périmé côté relais : un nouveau est demandé
                }
                catch (ApiServeurException ex)
                {
                    return new ResultatRelaisSession(StatutDuRefus(ex), relais, null,
                        ex.MessageServeur.Length > 0 ? ex.MessageServeur : ex.Message);
                }
            }
        }
        catch (Exception ex) when (ex is HttpRequestException or JsonException or UriFormatException
            || ex is OperationCanceledException && !ct.IsCancellationRequested)
        {
            return new ResultatRelaisSession(StatutRelaisSession.Injoignable, relais, null, ex.Message);
        }
    }
}
