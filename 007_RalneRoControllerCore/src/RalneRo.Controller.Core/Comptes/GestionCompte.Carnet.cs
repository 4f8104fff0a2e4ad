using System.Net;
using System.Net.Http;
using System.Text.Json;
using RalneRo.Controller.Core.Carnet;
using RalneRo.Protocol.Comptes;

namespace RalneRo.Controller.Core.Comptes;

/// <summary>Le carnet du poste et les postes du compte : fusion et envoi des fiches.</summary>
public sealed partial class GestionCompte
{
    /// <summary>
    /// Fusionne le carnet avec les postes du compte (<see cref="SynchronisationCarnet"/>), puis
    /// pousse et supprime côté serveur ce que la fusion demande. Renvoie le nombre de postes liés
    /// au compte, ou null sans compte ou sans réponse du serveur.
    /// </summary>
    public async Task<int?> SynchroniserCarnetAsync(CarnetStore carnet, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(carnet);
        string? jeton;
        int compteId;
        byte[]? cle;
        lock (_verrou)
        {
            jeton = JetonCompte();
            if (jeton is null || _session is null)
                return null;
            compteId = _session.Id;
            cle = _cleCoffre;
        }

        var serveurUrl = Serveur;
        try
        {
            var distants = await _client.PostesAsync(serveurUrl, jeton, ct).ConfigureAwait(false);
            PlanSynchronisation plan = null!;
            carnet.Remplacer(local => (plan = SynchronisationCarnet.Fusionner(local, distants, compteId, cle)).Carnet);

            foreach (var poste in plan.APousser)
            {
                try { await _client.EnregistrerPosteAsync(serveurUrl, jeton, poste, ct).ConfigureAwait(false); }
                catch (ErreurCompteException e) when (!e.SessionMorte)
                {
                    // Refusé (hôte hors des licences du compte) : la fiche reste locale, non liée.
                    Delier(carnet, poste.MachineId);
                }
            }
            foreach (var machineId in plan.ASupprimer)
                await _client.SupprimerPosteAsync(serveurUrl, jeton, machineId, ct).ConfigureAwait(false);

            return carnet.Charger().Entrees.Count(e => e.CompteSynchronise == compteId);
        }
        catch (ErreurCompteException e) when (e.SessionMorte)
        {
            OublierSession();
            return null;
        }
        catch (Exception e) when (e is HttpRequestException or ErreurCompteException or UriFormatException
            or JsonException or OperationCanceledException or IOException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    /// <summary>
    /// Pousse une fiche du carnet vers le compte (nom, favori) ; le mot de passe n'y part, chiffré
    /// par la clé du coffre, que si <paramref name="motDePasseChange"/>. Sans compte : rien.
    /// </summary>
    public async Task PousserFicheAsync(CarnetStore carnet, string machineId, bool motDePasseChange)
    {
        ArgumentNullException.ThrowIfNull(carnet);
        string? jeton;
        int compteId;
        byte[]? cle;
        lock (_verrou)
        {
            jeton = JetonCompte();
            if (jeton is null || _session is null)
                return;
            compteId = _session.Id;
            cle = _cleCoffre;
        }

        try
        {
            if (carnet.Trouver(machineId) is not { } entree)
                return;
            var chiffre = motDePasseChange && cle is not null && entree.MotDePasse() is { } mot
                ? CoffrePostes.Chiffrer(cle, entree.MachineId, mot)
                : null;
            await _client.EnregistrerPosteAsync(Serveur, jeton,
                new PosteCompte(entree.MachineId, entree.Nom, entree.Favori, chiffre), CancellationToken.None).ConfigureAwait(false);
            carnet.Remplacer(etat => etat with
            {
                Entrees = etat.Entrees.Select(e => e.MachineId == entree.MachineId ? e with { CompteSynchronise = compteId } : e).ToList(),
            });
        }
        catch (ErreurCompteException e) when (e.SessionMorte)
        {
            OublierSession();
        }
        catch (Exception e) when (e is HttpRequestException or ErreurCompteException or UriFormatException
            or JsonException or OperationCanceledException or IOException or UnauthorizedAccessException)
        {
            // la fiche partira à la prochaine synchronisation
        }
    }

    private static void Delier(CarnetStore carnet, string machineId) =>
        carnet.Remplacer(etat => etat with
        {
            Entrees = etat.Entrees.Select(e => e.MachineId == machineId ? e with { CompteSynchronise = null } : e).ToList(),
        });
}
