using RalneRo.Protocol;

namespace RalneRo.Host.Service.Gpu;

/// <summary>
/// Logique du profil NVIDIA pendant les prises en main — pure, testable par un
/// faux <see cref="IBaseProfilsGpu"/> : poser le mode d'alimentation
/// « performances maximales » sur l'exécutable de session, puis le retirer.
/// </summary>
public static class ProfilGpu
{
    /// <summary>Identifiant du réglage « mode d'alimentation » du pilote.</summary>
    public const uint ReglageModeAlimentation = 274197361u;

    /// <summary>Valeur « performances maximales » du mode d'alimentation.</summary>
    public const uint PerformancesMaximales = 1u;

    /// <summary>
    /// Pose le mode « performances maximales » sur l'exécutable de session, dans
    /// le profil de RalneRo ou dans le profil de l'utilisateur qui le porte déjà ;
    /// un mode choisi par l'utilisateur sur son propre profil est respecté.
    /// </summary>
    public static RalneRo.Protocol.EtatProfilGpu Appliquer(
        IBaseProfilsGpu baseProfils, MemoireProfilGpu memoire, DateTime maintenant)
    {
        var profil = baseProfils.TrouverProfil("RalneRo");
        var application = baseProfils.TrouverApplication("ralnero.host.session.exe");

        var modifie = false;
        nint cible;
        // If the executable is already registered, its profile is the target, whether it is
        // RalneRo's or a user's.
        if (application is { } existante)
        {
            cible = existante;
        }
        else
        {
            // Reuse or create the RalneRo profile. Setting profil to cible keeps ailleurs false,
            // and modifie forces a save even if the setting is already at maximum.
            cible = profil ?? baseProfils.CreerProfil("RalneRo");
            baseProfils.AjouterApplication(cible, "ralnero.host.session.exe");
            profil = cible;
            modifie = true;
        }

        // L'exécutable est enregistré dans un profil qui n'est pas celui de RalneRo.
        var ailleurs = profil != cible;
        var reglage = baseProfils.LireReglage(cible, ReglageModeAlimentation);
        // Return early only when nothing was added. A newly added application still has to be
        // saved.
        if (reglage is { Valeur: PerformancesMaximales } && !modifie)
        {
            return Etat("actif",
                "Performances maximales pendant les prises en main (profil NVIDIA de RalneRo).", maintenant);
        }
        // A non-predefined user choice on the user's own profile is kept. It is overwritten only
        // if the memory shows that this service set the value earlier.
        if (ailleurs && reglage is { Predefini: false } choisi
            && choisi.Valeur != PerformancesMaximales && !memoire.ReglagePoseAilleurs)
        {
            return Etat("reglage-utilisateur",
                "Un mode d'alimentation a été choisi pour RalneRo dans le panneau NVIDIA : il est respecté.",
                maintenant);
        }
        if (reglage?.Valeur != PerformancesMaximales)
        {
            baseProfils.EcrireReglage(cible, ReglageModeAlimentation, PerformancesMaximales);
        }
        // Always reached here. This persists the added application, the written setting, or both.
        baseProfils.Enregistrer();
        if (ailleurs)
        {
            // Remembered so that Retirer removes the setting from the user's profile.
            memoire.ReglagePoseAilleurs = true;
        }
        return Etat("actif",
            "Performances maximales pendant les prises en main (profil NVIDIA de RalneRo).", maintenant);
    }

    /// <summary>
    /// Retire le réglage posé sur un profil de l'utilisateur et supprime le profil
    /// de RalneRo.
    /// </summary>
    public static RalneRo.Protocol.EtatProfilGpu Retirer(
        IBaseProfilsGpu baseProfils, MemoireProfilGpu memoire, DateTime maintenant)
    {
        var modifie = false;
        var profil = baseProfils.TrouverProfil("RalneRo");
        // Only a setting this service placed on a user's profile is removed. A setting inside the
        // RalneRo profile goes away when the profile is deleted.
        if (memoire.ReglagePoseAilleurs
            && baseProfils.TrouverApplication("ralnero.host.session.exe") is { } application
            && application != profil)
        {
            baseProfils.SupprimerReglage(application, ReglageModeAlimentation);
            modifie = true;
        }
        if (profil is { } aSupprimer)
        {
            baseProfils.SupprimerProfil(aSupprimer);
            modifie = true;
        }
        // Save only when the driver database was changed.
        if (modifie)
        {
            baseProfils.Enregistrer();
        }
        // Cleared even when nothing was found, so the next Appliquer starts afresh.
        memoire.ReglagePoseAilleurs = false;
        return Etat("desactive",
            "Optimisation du GPU NVIDIA désactivée : aucun réglage RalneRo dans le pilote.", maintenant);
    }

    /// <summary>Décrit l'état de l'exécutable de session dans la base du pilote.</summary>
    public static string Decrire(IBaseProfilsGpu baseProfils)
    {
        var profil = baseProfils.TrouverProfil("RalneRo");
        if (baseProfils.TrouverApplication("ralnero.host.session.exe") is not { } application)
        {
            return "ralnero.host.session.exe absent de la base du pilote"
                + (profil is null ? "" : " (profil « RalneRo » présent sans lui)") + ".";
        }
        var emplacement = application == profil ? "profil « RalneRo »" : "un profil de l'utilisateur";
        var reglage = baseProfils.LireReglage(application, ReglageModeAlimentation);
        var mode = reglage is { } valeur
            ? $"mode d'alimentation {valeur.Valeur}{(valeur.Valeur == PerformancesMaximales ? " (performances maximales)" : "")}{(valeur.Predefini ? ", prédéfini" : "")}"
            : "mode d'alimentation non défini (réglage global)";
        return $"ralnero.host.session.exe dans {emplacement} : {mode}.";
    }

    private static RalneRo.Protocol.EtatProfilGpu Etat(string phase, string message, DateTime maintenant) =>
        new() { Phase = phase, Message = message, VerifieLe = maintenant };
}
