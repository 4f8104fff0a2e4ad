using RalneRo.Controller.Core.Carnet;

namespace RalneRo.Controller.Core.Comptes;
using RalneRo.Protocol.Comptes;

public sealed record PlanSynchronisation(
    CarnetState Carnet,
    IReadOnlyList<PosteCompte> APousser,
    IReadOnlyList<string> ASupprimer);

/// Fusion simple au cycle de vie : le compte est la copie la plus à jour, le carnet local est une
/// copie de secours. Le mot de passe voyage chiffré de bout en bout (clé dérivée du mot de maître) ;
/// sans mot de maître, rien ne voyage, et un poste apparu ailleurs arrive sans mot de passe,
/// pour qu'il se saisisse une fois de plus.
public static class SynchronisationCarnet
{
    /// Règle de fusion pour chaque identifiant : un poste lié prend le nom et le favori du compte ;
    /// un poste local encore hors compte y est poussé et s'y lie ; un poste lié absent du compte
    /// quitte le carnet.
    public static PlanSynchronisation Fusionner(CarnetState local,
        IReadOnlyList<PosteCompte> distants, int compteId, byte[]? cle)
    {
        var compte = distants
            .GroupBy(d => d.MachineId)
            .ToDictionary(g => g.Key, g => g.First());

        // Suppressions du compte servies ici : le poste ne revient pas de son propre envoi ;
        // une suppression servie alors qu'il est absent n'est plus à retenir.
        var supprimes = local.Supprimes
            .Where(s => s.Compte == compteId && compte.Remove(s.MachineId))
            .Select(s => s.MachineId).ToList();

        var aPousser = new List<PosteCompte>();
        var fusionnes = new List<EntreeCarnet>();
        foreach (var entree in local.Entrees)
        {
            var estLie = entree.CompteSynchronise == compteId;
            if (!compte.Remove(entree.MachineId, out var poste))
            {
                // Un poste lié absent du compte : supprimé là-bas, il quitte aussi ici.
                if (!estLie)
                {
                    aPousser.Add(new PosteCompte(entree.MachineId, entree.Nom, entree.Favori,
                        Chiffrer(cle, entree)));
                    fusionnes.Add(entree with { CompteSynchronise = compteId });
                }
                continue;
            }

            var motLocal = entree.MotDePasse();
            var motCompte = cle is null ? null : CoffrePostes.Dechiffrer(cle, entree.MachineId, poste.MotDePasseChiffre);
            var fusionne = entree with
            {
                Nom = estLie || entree.Nom == entree.MachineId ? poste.Nom : entree.Nom,
                Favori = estLie ? poste.Favori : entree.Favori || poste.Favori,
                MotDePasseProtege = motLocal is not null ? entree.MotDePasseProtege :
                                    motCompte is not null ? CarnetStore.Proteger(motCompte) ?? entree.MotDePasseProtege :
                                    entree.MotDePasseProtege,
                CompteSynchronise = compteId,
            };
            fusionnes.Add(fusionne);

            // Le mot de passe transite chiffré, jamais en clair. Ce qui est déjà chiffré là-bas est
            // laissé tel quel (autre mot de maître) ; sans mot de maître, rien n'est poussé.
            var pousserLeMot = cle is not null && motLocal is not null && poste.MotDePasseChiffre is null;
            if (pousserLeMot || fusionne.Nom != poste.Nom || fusionne.Favori != poste.Favori)
                aPousser.Add(new PosteCompte(fusionne.MachineId, fusionne.Nom, fusionne.Favori,
                    pousserLeMot ? CoffrePostes.Chiffrer(cle!, fusionne.MachineId, motLocal!) : null));
        }

        // Ce qui naît du compte entre dans le carnet, mot de passe déchiffré puis protégé localement.
        foreach (var poste in compte.Values)
        {
            var mot = cle is null ? null : CoffrePostes.Dechiffrer(cle, poste.MachineId, poste.MotDePasseChiffre);
            fusionnes.Add(new EntreeCarnet(poste.MachineId, poste.Nom, poste.Favori, null,
                mot is null ? null : CarnetStore.Proteger(mot)) { CompteSynchronise = compteId });
        }

        // Les suppressions étrangères au compte courant restent telles quelles dans le carnet.
        var carnet = local with
        {
            Entrees = fusionnes,
            Supprimes = local.Supprimes.Where(s => s.Compte != compteId).ToList(),
        };
        return new PlanSynchronisation(carnet, aPousser, supprimes);
    }

    private static string? Chiffrer(byte[]? cle, EntreeCarnet entree) =>
        cle is null || entree.MotDePasse() is not { } mot ? null : CoffrePostes.Chiffrer(cle, entree.MachineId, mot);
}
