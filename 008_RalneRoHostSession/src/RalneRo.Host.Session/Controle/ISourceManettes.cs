using RalneRo.Controller.Core.Session;

namespace RalneRo.Host.Session.Controle;

/// <summary>
/// Manettes de l'opérateur lues en local, prêtes à être recopiées sur l'hôte.
/// </summary>
public interface ISourceManettes
{
    /// <summary>État courant d'une manette, ou <c>null</c> si elle ne répond pas.</summary>
    EtatXInput? Lire(int index);

    /// <summary>
    /// Rejoue sur la manette locale la vibration demandée par l'hôte.
    /// <c>false</c> si la vibration n'a pas pu être appliquée.
    /// </summary>
    bool Vibrer(int index, ushort gauche, ushort droit);

    /// <summary>
    /// Nom de la manette locale, pour le journal. Par défaut <c>null</c>.
    /// </summary>
    string? Decrire(int index) => null;
}
