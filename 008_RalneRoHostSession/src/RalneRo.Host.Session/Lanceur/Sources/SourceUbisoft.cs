using System.IO;
using RalneRo.Protocol;

namespace RalneRo.Host.Session.Lanceur.Sources;

/// <summary>
/// Le catalogue des jeux Ubisoft Connect. Une fiche ne devient un jeu que si son identifiant est
/// un entier et que son dossier d’installation existe : un catalogue qui sait lancer un jeu sans
/// savoir s’il est installé ment.
/// </summary>
public sealed class SourceUbisoft : IInventaireJeux
{
    private readonly Func<IEnumerable<FicheUbisoft>> _fiches;

    /// <param name="fiches">Fournit l’ensemble des fiches à chaque lecture.</param>
    public SourceUbisoft(Func<IEnumerable<FicheUbisoft>> fiches)
    {
        ArgumentNullException.ThrowIfNull(fiches);
        _fiches = fiches;
    }

    public string Nom => "Ubisoft Connect";

    public IReadOnlyList<JeuInventorie> Lire()
    {
        Dictionary<string, JeuInventorie> gardes = new(StringComparer.Ordinal);
        foreach (FicheUbisoft fiche in _fiches())
        {
            JeuInventorie? jeu = Convertir(fiche);
            if (jeu is not null)
            {
                gardes.TryAdd(jeu.Id, jeu);
            }
        }
        return [.. gardes.Values];
    }

    // =====================================================================
    //  Le contrat : fiche -> jeu
    // =====================================================================

    /// <summary>
    /// Le contrat fiche -> jeu, sans dépendance à Windows.
    /// </summary>
    public static JeuInventorie? Convertir(FicheUbisoft fiche)
    {
        ArgumentNullException.ThrowIfNull(fiche);
        string id = fiche.IdJeu.Trim();
        string? dossier = new FicheDesinstallation("", null, null, fiche.Dossier, null).DossierPropre;
        // Un identifiant de douze chiffres au plus.
        if (id.Length is > 12 or 0 || !id.All(char.IsAsciiDigit) || dossier is null || !ExisteDossier(dossier))
        {
            // Pas d’identifiant, pas de dossier propre, ou pas de dossier : pas de jeu.
            return null;
        }
        string idLanceur = "ubisoft:" + id;
        string? titre = Inventaire.Titre(fiche.Nom) ?? Inventaire.Titre(Path.GetFileName(dossier));
        if (titre is null || !IdJeuSalon.EstValide(idLanceur))
        {
            return null;
        }
        return new JeuInventorie(
            idLanceur, titre,
            SourceJeu.Ubisoft,
            new LancementUri("uplay://launch/" + id + "/0"),
            dossier,
            Jaquette: null, DernierePartieUnix: 0, LanceurTiers: true);
    }

    // `Directory.`, pas `File.` : c’est la présence du dossier du jeu qui compte.
    private static bool ExisteDossier(string dossier)
    {
        try
        {
            return Directory.Exists(dossier);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or ArgumentException)
        {
            return false;
        }
    }
}
