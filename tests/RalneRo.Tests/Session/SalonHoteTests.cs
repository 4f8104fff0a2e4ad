using Microsoft.Extensions.Logging.Abstractions;
using Xunit;
using RalneRo.Host.Session.Lanceur;
using RalneRo.Host.Session.Lanceur.Sources;
using RalneRo.Host.Session.Linux;
using RalneRo.Protocol;

namespace RalneRo.Tests.Session;

/// <summary>Le Salon côté hôte lance un jeu de la bibliothèque, le suit dans /proc et diffuse sa fin.</summary>
public sealed class SalonHoteTests
{
    [Fact]
    public void UnJeuLanceEstSuiviEtSaFinDiffusee()
    {
        var dossier = Directory.CreateTempSubdirectory("ralnero-salon-").FullName;
        // Une copie propre au test : le suivi (et la fermeture forcée) ne vise qu'elle.
        var jeu = Path.Combine(dossier, "attente");
        File.Copy("/usr/bin/sleep", jeu);
        File.SetUnixFileMode(jeu, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        var entrees = EntreesManuelles.AvecAjout([],
            new EntreeManuelle { Nom = "Attente", Programme = jeu, Arguments = "30" }, out _);
        File.WriteAllText(EntreesManuelles.Chemin(dossier), EntreesManuelles.Serialiser(entrees));
        var emis = new List<(string Viewer, DataMessage Message)>();
        var dependances = new DependancesSalon(
            () => [new SourceManuelle(EntreesManuelles.Chemin(dossier))],
            new ReductionJaquetteSkia(), new LancementLinux(), new ProcessusLinux(), new TempsSansMinuterie());
        using var salon = new SalonHote((v, m) => { lock (emis) emis.Add((v, m)); }, () => dependances,
            NullLogger.Instance, actif: true);

        salon.Traiter("spectateur", RequeteSalonMessage.Etat(1));
        salon.Traiter("joueur", RequeteSalonMessage.Lancer(2, "manuel:1"));
        Assert.Contains(emis, e => e is ("joueur", EtatSalonMessage { Requete: 2, Etat: EtatJeuSalon.Lancement, Id: "manuel:1" }));
        Attendre(() => { salon.Sonder(); return Etats("spectateur").Contains(EtatJeuSalon.EnCours); });

        salon.Traiter("joueur", RequeteSalonMessage.Quitter(3, forcer: true));
        Attendre(() => { salon.Sonder(); return Etats("spectateur").Contains(EtatJeuSalon.Termine); });

        Assert.Contains(emis, e => e is ("joueur", EtatSalonMessage { Requete: 0, Etat: EtatJeuSalon.Termine, Id: "manuel:1" }));
        Assert.Equal(EtatJeuSalon.Pret, Etats("spectateur").Last());

        List<EtatJeuSalon> Etats(string viewer)
        {
            lock (emis)
                return [.. emis.Where(e => e.Viewer == viewer).Select(e => e.Message).OfType<EtatSalonMessage>().Select(m => m.Etat)];
        }
    }

    private static void Attendre(Func<bool> condition)
    {
        for (var debut = DateTime.UtcNow; !condition(); Thread.Sleep(50))
            Assert.True(DateTime.UtcNow - debut < TimeSpan.FromSeconds(10), "condition jamais remplie");
    }

    /// <summary>Le temps réel, sans la sonde périodique : le test sonde lui-même.</summary>
    private sealed class TempsSansMinuterie : TimeProvider
    {
        public override ITimer CreateTimer(TimerCallback callback, object? state, TimeSpan dueTime, TimeSpan period)
            => new Minuterie();

        private sealed class Minuterie : ITimer
        {
            public bool Change(TimeSpan dueTime, TimeSpan period) => true;
            public void Dispose() { }
            public ValueTask DisposeAsync() => ValueTask.CompletedTask;
        }
    }
}
