using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using Avalonia;
using Avalonia.Platform;
using Microsoft.Extensions.Logging;

namespace RalneRo.Host.Session.Controle;

// Choix de l'adaptateur graphique de l'interface Avalonia.
//
// Sur ARM64, le choix par défaut peut retenir un pilote de rendu logiciel, bien plus lent :
// le premier adaptateur matériel énuméré est alors imposé. La variable d'environnement
// RALNERO_GPU_INTERFACE force (« materiel ») ou écarte (« logiciel ») ce choix.
[SupportedOSPlatform("windows")]
public static class AdaptateurInterface
{
    // Valeurs reconnues de la variable d'environnement RALNERO_GPU_INTERFACE.
    public const string Materiel = "materiel";
    public const string Logiciel = "logiciel";

    // true si le choix matériel est forcé par la variable, ou si l'interface tourne sur ARM64
    // sans que la variable l'écarte.
    public static bool MaterielImpose
    {
        get
        {
            var mode = Environment.GetEnvironmentVariable("RALNERO_GPU_INTERFACE");
            return string.Equals(mode, Materiel, StringComparison.OrdinalIgnoreCase)
                || (!string.Equals(mode, Logiciel, StringComparison.OrdinalIgnoreCase)
                    && RuntimeInformation.ProcessArchitecture == Architecture.Arm64);
        }
    }

    // Branche le sélecteur sur le constructeur de l'application Avalonia lorsque le choix
    // matériel est imposé.
    public static AppBuilder Configurer(AppBuilder constructeur)
        => MaterielImpose
            ? constructeur.With(new Win32PlatformOptions
            {
                GraphicsAdapterSelectionCallback = Choisir
            })
            : constructeur;

    // Description d'un adaptateur de rendu logiciel (« basic render »).
    public static bool EstLogiciel(string? description)
        => description is not null
            && description.Contains("basic render", StringComparison.OrdinalIgnoreCase);

    // Premier adaptateur dont la description n'est pas logicielle, à défaut le premier de la
    // liste. L'adaptateur retenu est journalisé.
    public static int Choisir(IReadOnlyList<PlatformGraphicsDeviceAdapterDescription> adaptateurs)
    {
        var meilleur = 0;
        for (var i = 0; i < adaptateurs.Count; i++)
        {
            if (EstLogiciel(adaptateurs[i].Description)) continue;
            meilleur = i;
            break;
        }
        RenduDirectD3D11.Journal.LogInformation(
            "Interface : adaptateur matériel imposé (ARM64 ou RALNERO_GPU_INTERFACE=materiel ; =logiciel pour "
            + "le choix d'Avalonia) → « {Choix} » parmi [{Liste}].",
            adaptateurs.Count > 0 ? adaptateurs[meilleur].Description : "?",
            string.Join(" | ", adaptateurs.Select(a => a.Description)));
        return meilleur;
    }
}
