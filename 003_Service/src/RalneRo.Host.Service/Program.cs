using RalneRo.Host.Service;
using RalneRo.Host.Service.Gpu;
using RalneRo.Host.Service.MiseAJour;
using RalneRo.Host.Service.PiloteManette;

static async Task<int> Lancer(string[] args)
{
    // Sous-modes ponctuels en ligne de commande (hors hôte hébergé).
    if (args.Length >= 2 && args[0] == "--profil-gpu")
    {
        return ProfilGpuEnLigne.Executer(args[1]);
    }

    if (args.Length >= 2 && args[0] == "--pilote-manette")
    {
        return PiloteManetteEnLigne.Executer(args[1]);
    }

    var builder = Host.CreateApplicationBuilder(args);

    // Fonctionne aussi en exécution console (hors SCM) ; impose le nom du service Windows.
    builder.Services.AddWindowsService(options => options.ServiceName = "RalneRo");

    builder.Services.AddSingleton<ISessionLauncher, WindowsSessionLauncher>();
    builder.Services.AddHostedService<SuperviseurAgent>();

    // Tuyau SAS : l'agent session demande ici le Ctrl+Alt+Suppr.
    builder.Services.AddHostedService<SasPipeServer>();

    // Mises à jour.
    builder.Services.AddHostedService<ServiceMiseAJour>();

    // Profil GPU.
    builder.Services.AddHostedService<ServiceProfilGpu>();

    await builder.Build().RunAsync();
    return 0;
}

return Lancer(args).GetAwaiter().GetResult();
