using Avalonia;
using Avalonia.Headless;
using RalneRo.Controller.Core.Reglages;
using RalneRo.Host.Session;
using RalneRo.Host.Session.Identity;

[assembly: AvaloniaTestApplication(typeof(RalneRo.Tests.Session.InterfaceApplication))]
// Une seule application (et un seul agent) pour tout le processus, comme le programme.
[assembly: AvaloniaTestIsolation(AvaloniaTestIsolationLevel.PerAssembly)]

namespace RalneRo.Tests.Session;

/// <summary>
/// L'application du programme (<see cref="App"/>), démarrée sans écran pour les essais de
/// l'interface, sur un dossier d'état fait pour eux : l'agent du même processus et le
/// contrôleur y écrivent, et ne visent que la boucle locale (relais et serveur de comptes).
/// </summary>
public static class InterfaceApplication
{
    /// <summary>Le dossier d'état de l'application des essais.</summary>
    public static string DossierEtat { get; } = Preparer();

    /// <summary>Relais et serveur de comptes : un port fermé de la boucle locale, sauf si un essai en démarre un.</summary>
    public const string ServeurLocal = "http://127.0.0.1:9";

    public static AppBuilder BuildAvaloniaApp()
    {
        _ = DossierEtat;
        // Rendu Skia, comme le programme et comme la plateforme des essais du client dans le même processus.
        return AppBuilder.Configure<App>()
            .UseSkia()
            .WithInterFont()
            .UseHeadless(new AvaloniaHeadlessPlatformOptions { UseHeadlessDrawing = false });
    }

    private static string Preparer()
    {
        string dossier = Directory.CreateTempSubdirectory("ralnero-interface-").FullName;
        Environment.SetEnvironmentVariable(HostStateDirectories.VariableEnvironnement, dossier);
        Environment.SetEnvironmentVariable("RALNERO_SERVEUR_COMPTES", ServeurLocal);
        var magasin = new HostStateStore(dossier);
        magasin.Enregistrer(magasin.ChargerOuCreer() with { ServeurUrl = ServeurLocal });
        var reglages = new ReglagesStore();
        reglages.Sauvegarder(reglages.Charger() with { ServeurUrl = ServeurLocal });
        return dossier;
    }
}
