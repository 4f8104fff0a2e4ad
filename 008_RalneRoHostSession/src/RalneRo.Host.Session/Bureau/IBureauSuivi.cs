namespace RalneRo.Host.Session.Bureau;

using RalneRo.Protocol;

/// <summary>Port de suivi du bureau actif.</summary>
public interface IBureauSuivi : IDisposable
{
    /// <summary>Bureau traité localement (gardien du thread).</summary>
    DesktopKind Courant { get; }

    /// <summary>Génération de l'image courante; change à chaque bascule.</summary>
    long Generation { get; }

    /// <summary>Survient quand le bureau a changé.</summary>
    event Action<DesktopKind>? Changement;

    /// <summary>Démarre le suivi par tous les voies disponibles.</summary>
    void Demarrer();

    /// <summary>Aligne le thread applicatif sur le bureau atteignable.</summary>
    /// <returns>Vrai si le suivi est disponible.</returns>
    bool AccorderThread();
}
