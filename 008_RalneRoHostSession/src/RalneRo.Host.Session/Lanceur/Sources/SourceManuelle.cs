using RalneRo.Protocol;

namespace RalneRo.Host.Session.Lanceur.Sources;

/// <summary>
/// Les entrées ajoutées à la main (<see cref="EntreesManuelles"/>), dans leur ordre :
/// <c>manuel:&lt;numéro&gt;</c>, lancées par leur adresse ou leur programme ; celles
/// que <see cref="EntreesManuelles.Refus"/> écarte sont ignorées.
/// </summary>
public sealed class SourceManuelle(string cheminFichier) : IInventaireJeux
{
    public string Nom => "Entrées manuelles";

    public IReadOnlyList<JeuInventorie> Lire()
        => [.. EntreesManuelles.Lire(cheminFichier)
            .Where(e => EntreesManuelles.Refus(e) is null)
            .Select(Convertir)];

    /// <summary>
    /// Le jeu d'une entrée admise. Un programme (<c>.exe</c>, ou exécutable Linux sans
    /// extension) est suivi jusqu'à sa sortie ; un script ou un raccourci, lancé sous une
    /// autre image, ne l'est pas.
    /// </summary>
    public static JeuInventorie Convertir(EntreeManuelle entree)
    {
        ArgumentNullException.ThrowIfNull(entree);
        var programme = string.IsNullOrWhiteSpace(entree.Programme) ? null : entree.Programme.Trim();
        ActionLancement action = programme is null
            ? new LancementUri(entree.Adresse!.Trim())
            : new LancementProgramme(programme, entree.Arguments?.Trim() ?? "", Path.GetDirectoryName(programme));
        return new JeuInventorie(
            "manuel:" + entree.Id,
            Inventaire.Titre(entree.Nom)!,
            SourceJeu.Manuelle,
            action,
            Jaquette: Inventaire.FichierExistant(entree.Jaquette?.Trim()),
            ExecutableSuivi: programme is not null
                && Path.GetExtension(programme).ToLowerInvariant() is ".exe" or ""
                    ? programme
                    : null);
    }
}
