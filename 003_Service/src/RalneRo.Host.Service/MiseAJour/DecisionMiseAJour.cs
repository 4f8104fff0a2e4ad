using RalneRo.Protocol.MiseAJour;

namespace RalneRo.Host.Service.MiseAJour;

/// <summary>
/// Politique de mise à jour du service, pure (aucune E/S) : version installée, occupation de
/// l'agent, décision et phase publiée dans <c>maj.json</c>.
/// </summary>
internal static class DecisionMiseAJour
{
    /// <summary>La version sans son suffixe de commit (<c>1.2.3+abcdef</c> → <c>1.2.3</c>).</summary>
    public static string VersionSansCommit(string version)
    {
        int plus = version.IndexOf('+');
        return plus < 0 ? version : version[..plus];
    }

    /// <summary>
    /// Vrai si une activité encore fraîche (écrite depuis moins de
    /// <see cref="ContratLocalMiseAJour.PeremptionActivite"/>) signale un contrôleur ou une session
    /// sortante ; une activité illisible (<see langword="null"/>) compte comme occupée.
    /// </summary>
    public static bool Occupe(IEnumerable<(DateTime ecrit, ActiviteAgent? activite)> activites, DateTime maintenant) =>
        activites.Any(a => maintenant - a.ecrit <= ContratLocalMiseAJour.PeremptionActivite
                           && (a.activite is null || a.activite.Occupe));

    /// <summary>
    /// Rien sans version publiée plus récente ; une version déjà en échec n'est rejouée que sur
    /// demande ; mise à jour automatique coupée et sans demande : proposée seulement ; poste occupé :
    /// attente ; sinon installation.
    /// </summary>
    public static ActionMiseAJour Decider(
        string versionCourante, ManifesteMiseAJour? manifeste, bool majAuto, bool demande, bool occupe,
        string? versionEnEchec)
    {
        if (manifeste is null || !VersionsMiseAJour.EstPlusRecente(manifeste.Version, versionCourante))
        {
            return ActionMiseAJour.Rien;
        }
        if (manifeste.Version == versionEnEchec && !demande)
        {
            return ActionMiseAJour.Bloquer;
        }
        if (!majAuto && !demande)
        {
            return ActionMiseAJour.Proposer;
        }
        return occupe ? ActionMiseAJour.Attendre : ActionMiseAJour.Installer;
    }

    /// <summary>La phase publiée pour une action (<see cref="PhasesMiseAJour"/>).</summary>
    public static string Phase(ActionMiseAJour action) => action switch
    {
        ActionMiseAJour.Proposer => PhasesMiseAJour.Disponible,
        ActionMiseAJour.Attendre => PhasesMiseAJour.AttenteInactivite,
        ActionMiseAJour.Bloquer => PhasesMiseAJour.Echec,
        ActionMiseAJour.Installer => PhasesMiseAJour.Installation,
        _ => PhasesMiseAJour.AJour,
    };
}
