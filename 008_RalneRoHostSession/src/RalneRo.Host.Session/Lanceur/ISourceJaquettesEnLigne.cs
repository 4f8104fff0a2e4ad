namespace RalneRo.Host.Session.Lanceur;

/// <summary>Port des sources de jaquettes consultées sur réseau, hors média local.</summary>
public interface ISourceJaquettesEnLigne
{
    /// <summary>Télécharge une jaquette pour un jeu de l'inventaire, nul si aucune source ne retient.</summary>
    Task<byte[]?> TelechargerAsync(JeuInventorie jeu, CancellationToken ct);
}
