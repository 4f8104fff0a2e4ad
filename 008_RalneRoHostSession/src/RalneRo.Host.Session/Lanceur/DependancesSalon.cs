/*
 * Bundles the collaborators the launcher needs: game inventories, cover reduction, user launch and
 * process control, with an optional clock, display control and online cover cache. The Windows
 * factory wires the Windows implementations and stores manual entries and cached covers under the
 * state folder. It also shares one HTTP client between the Steam and SteamGridDb cover sources.
 */
using System.Net.Http;
using System.Runtime.Versioning;
using RalneRo.Host.Session.Lanceur.Sources;

namespace RalneRo.Host.Session.Lanceur;

public sealed record DependancesSalon(
    Func<IReadOnlyList<IInventaireJeux>> Sources,
    IReductionJaquette Reduction,
    ILancementUtilisateur Lancement,
    IProcessusJeux Processus,
    TimeProvider? Temps = null,
    IAffichageEcran? Affichage = null,
    CacheJaquettesEnLigne? JaquettesEnLigne = null)
{
    [SupportedOSPlatform("windows")]
    public static DependancesSalon Windows(string dossierEtat, Func<bool>? accorderFil = null,
        Func<string?>? cleSteamGridDb = null)
    {
        var http = JaquettesSteamEnLigne.ClientParDefaut();
        // A local function rather than a list, so each call of Sources builds a fresh list,
        // including a new SourceManuelle.
        IReadOnlyList<IInventaireJeux> Sources() =>
            [.. InventaireWindows.Sources(),
             new SourceManuelle(EntreesManuelles.Chemin(dossierEtat))];
        return new DependancesSalon(
            Sources,
            new ReductionJaquetteWindows(), LancementUtilisateurWindows.Instance,
            ProcessusWindows.Instance, null, new AffichageEcranWindows(accorderFil),
            new CacheJaquettesEnLigne(Path.Combine(dossierEtat, "salon-jaquettes"),
                new JaquettesEnSerie(new ISourceJaquettesEnLigne[]
                {
                    new JaquettesSteamEnLigne(http),
                    new JaquettesSteamGridDb(http, cleSteamGridDb ?? (() => null)),
                })));
    }
}
