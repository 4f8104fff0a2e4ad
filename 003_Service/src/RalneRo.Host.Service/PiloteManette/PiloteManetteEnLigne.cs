using System.ComponentModel;

namespace RalneRo.Host.Service.PiloteManette;

/// <summary>
/// Le pilote du bus de manettes virtuelles en ligne de commande (installeur, maintenance) :
/// l'installation d'un pilote demande les droits du service. Code de sortie : 0 succès,
/// 1 erreur, 2 usage.
/// </summary>
internal static class PiloteManetteEnLigne
{
    /// <summary>Le <c>.inf</c> du bus, livré à côté du service.</summary>
    public static string CheminInf() =>
        Path.Combine(AppContext.BaseDirectory, "pilote-manette", "ViGEmBus.inf");

    public static int Executer(string action)
    {
        if (action is not ("liste" or "installer" or "desinstaller"))
        {
            Console.Error.WriteLine("Usage : --pilote-manette liste|installer|desinstaller");
            return 2;
        }
        if (!OperatingSystem.IsWindows())
        {
            Console.Error.WriteLine(
                "Pilote de manette virtuelle : Windows uniquement (ici, la manette virtuelle passe par /dev/uinput).");
            return 1;
        }
        return Executer(action, new PeripheriquesBusWindows(), CheminInf());
    }

    /// <summary>L'action sur un bus donné (testable sans SetupAPI).</summary>
    internal static int Executer(string action, IPeripheriquesBus bus, string cheminInf)
    {
        try
        {
            var noeuds = bus.Lister();
            switch (action)
            {
                case "liste":
                    Console.WriteLine(noeuds.Count == 0
                        ? "Aucun bus de manettes virtuelles."
                        : string.Join(Environment.NewLine,
                            noeuds.Select(n => $"{n.Instance} : {n.InfOem ?? "sans pilote"}")));
                    return 0;

                case "installer":
                    if (!File.Exists(cheminInf))
                    {
                        Console.Error.WriteLine($"Pilote introuvable : {cheminInf}");
                        return 1;
                    }
                    var instance = noeuds.Count == 0 ? bus.Creer() : noeuds[0].Instance;
                    var infOem = bus.AjouterAuMagasin(cheminInf);
                    var redemarrer = bus.InstallerPilote(cheminInf);
                    Console.WriteLine($"Bus de manettes virtuelles installé ({instance}, {infOem})"
                        + (redemarrer ? " : redémarrage nécessaire." : "."));
                    return 0;

                default:
                    foreach (var noeud in noeuds)
                    {
                        bus.Supprimer(noeud.Instance);
                    }
                    foreach (var inf in noeuds.Select(n => n.InfOem).OfType<string>().Distinct(StringComparer.OrdinalIgnoreCase))
                    {
                        bus.RetirerDuMagasin(inf);
                    }
                    Console.WriteLine($"Bus de manettes virtuelles retiré ({noeuds.Count} périphérique(s)).");
                    return 0;
            }
        }
        catch (Win32Exception ex)
        {
            Console.Error.WriteLine($"Pilote de manette virtuelle : {ex.Message} (code {ex.NativeErrorCode}).");
            return 1;
        }
    }
}
