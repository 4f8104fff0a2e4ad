/*
 * Runs the NVIDIA profile command. "etat" prints how the session executable appears in the driver
 * database, "appliquer" and "retirer" go through ServiceProfilGpu with the shared state folder,
 * and anything else prints the usage line.
 */
using RalneRo.Host.Service.MiseAJour;

namespace RalneRo.Host.Service.Gpu;

/// <summary>
/// Le profil NVIDIA en ligne de commande : l'API des profils demande le
/// privilège que porte le service. Code de sortie : 0 succès, 1 erreur, 2 usage.
/// </summary>
internal static class ProfilGpuEnLigne
{
    public static int Executer(string action)
    {
        var dossier = ServiceMiseAJour.DossierEtat();
        switch (action)
        {
            case "etat":
                try
                {
                    // Ouvrir returns null when the machine has no NVIDIA driver, and that case
                    // still exits with 0.
                    using var baseProfils = BaseProfilsNvidia.Ouvrir();
                    Console.WriteLine(baseProfils is null
                        ? "Aucun pilote NVIDIA sur ce poste."
                        : ProfilGpu.Decrire(baseProfils));
                    return 0;
                }
                catch (ExceptionNvApi ex)
                {
                    Console.Error.WriteLine(ex.Message);
                    return 1;
                }
            case "appliquer":
            case "retirer":
                break;
            default:
                Console.Error.WriteLine("Usage : --profil-gpu etat|appliquer|retirer");
                return 2;
        }

        // The Ouvrir method group is passed rather than called here; true selects applying and
        // false selects removing.
        var etat = ServiceProfilGpu.Executer(
            action == "appliquer", dossier, BaseProfilsNvidia.Ouvrir);
        Console.WriteLine($"{etat.Phase} : {etat.Message}");
        // Only the "erreur" phase maps to exit code 1.
        return etat.Phase == "erreur" ? 1 : 0;
    }
}
