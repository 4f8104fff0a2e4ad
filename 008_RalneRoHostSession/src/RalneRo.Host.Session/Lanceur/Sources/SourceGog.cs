/*
 * Turns records supplied by the caller into JeuInventorie entries with gog: ids and direct program
 * launches, keeping only the first entry per id.
 */
using RalneRo.Protocol;

namespace RalneRo.Host.Session.Lanceur.Sources;

public sealed record FicheGog(string IdJeu, string Nom, string Executable, string Parametres, string DossierTravail, string Dossier, string DependDe);

/// <summary>Jeux de base GOG Galaxy.</summary>
public sealed class SourceGog : IInventaireJeux
{
    private readonly Func<IEnumerable<FicheGog>> _fiches;

    public SourceGog(Func<IEnumerable<FicheGog>> fiches)
    {
        ArgumentNullException.ThrowIfNull(fiches);
        _fiches = fiches;
    }

    public string Nom => "GOG";
    public IReadOnlyList<JeuInventorie> Lire()
    {
        var jeux = new Dictionary<string, JeuInventorie>(StringComparer.Ordinal);
        foreach (var fiche in _fiches())
        {
            var jeu = Convertir(fiche);
            if (jeu is not null) jeux.TryAdd(jeu.Id, jeu);
        }
        return [.. jeux.Values];
    }

    public static JeuInventorie? Convertir(FicheGog fiche)
    {
        ArgumentNullException.ThrowIfNull(fiche);
        // The id is not cleaned, so an IdJeu that IdJeuSalon.EstValide rejects drops the record.
        var id = "gog:" + fiche.IdJeu;
        var nom = Inventaire.Titre(fiche.Nom);
        // Records with a non-blank DependDe, a blank Executable, or no usable title are dropped.
        // Blank working and install folders become null, and other fields are trimmed before use.
        return string.IsNullOrWhiteSpace(fiche.DependDe) && !string.IsNullOrWhiteSpace(fiche.Executable) && nom is not null && IdJeuSalon.EstValide(id)
            ? new JeuInventorie(id, nom, SourceJeu.Gog,
                new LancementProgramme(fiche.Executable.Trim(), fiche.Parametres?.Trim() ?? "",
                    string.IsNullOrWhiteSpace(fiche.DossierTravail) ? null : fiche.DossierTravail.Trim()),
                string.IsNullOrWhiteSpace(fiche.Dossier) ? null : fiche.Dossier.Trim(),
                null, 0L, false)
            : null;
    }
}
