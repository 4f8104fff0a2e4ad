namespace RalneRo.Host.Session.Lanceur;

/// <summary>Source d'inventaire de jeux installés d'une plateforme.</summary>
public interface IInventaireJeux
{
    /// <summary>Nom de la source, alimente le champ Plateforme de l'inventaire.</summary>
    string Nom { get; }

    /// <summary>Jeux détectés pour cet installateur sur la machine.</summary>
    IReadOnlyList<JeuInventorie> Lire();
}
