using RalneRo.Protocol;

namespace RalneRo.Host.Session.Lanceur;

/// <summary>État d'un jeu suivi.</summary>
/// <param name="Etat">État du jeu.</param>
/// <param name="Id">Jeu concerné.</param>
/// <param name="Motif">Motif lisible, éventuellement vide.</param>
public sealed record EtatJeu(EtatJeuSalon Etat, string Id, string Motif = "")
{
    /// <summary>État prêt, sans jeu associé.</summary>
    public static EtatJeu Pret { get; } = new(EtatJeuSalon.Pret, "");
}
