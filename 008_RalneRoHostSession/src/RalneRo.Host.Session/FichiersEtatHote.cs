using System.Globalization;
using RalneRo.Host.Session.Interface;
using RalneRo.Host.Session.Lanceur.Sources;
using RalneRo.Protocol.MiseAJour;

namespace RalneRo.Host.Session;

/// <summary>
/// Les fichiers d'état que l'interface fait écrire à l'agent dans le dossier d'état
/// (<see cref="FichierEtat"/>) : entrées du Salon, et marqueurs que le service de mise à
/// jour scrute (<c>maj-verifier</c>, <c>maj-demande</c>).
/// </summary>
public static class FichiersEtatHote
{
    /// <summary>Nom du fichier dans le dossier d'état.</summary>
    public static string Nom(FichierEtat fichier) => fichier switch
    {
        FichierEtat.EntreesSalon => EntreesManuelles.NomFichier,
        FichierEtat.MiseAJourVerifier => ContratLocalMiseAJour.NomFichierVerification,
        FichierEtat.MiseAJourDemande => ContratLocalMiseAJour.NomFichierDemande,
        _ => throw new ArgumentOutOfRangeException(nameof(fichier)),
    };

    /// <summary>
    /// Écrit le fichier en entier (fichier temporaire puis remplacement) : le service ou
    /// l'agent qui le relit ne voit jamais un contenu à moitié écrit.
    /// </summary>
    public static void Ecrire(string dossier, FichierEtat fichier, string contenu)
    {
        Directory.CreateDirectory(dossier);
        string chemin = Path.Combine(dossier, Nom(fichier));
        string temporaire = chemin + ".tmp";
        File.WriteAllText(temporaire, contenu ?? "");
        File.Move(temporaire, chemin, overwrite: true);
    }

    /// <summary>Contenu d'une demande de mise à jour : l'instant de la demande (seule la présence du fichier compte).</summary>
    public static string ContenuDemande(DateTime utc) => utc.ToString("O", CultureInfo.InvariantCulture);
}
