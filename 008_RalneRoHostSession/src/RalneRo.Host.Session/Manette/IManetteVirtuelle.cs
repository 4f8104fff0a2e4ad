using RalneRo.Protocol;

namespace RalneRo.Host.Session.Manette;

/// <summary>Une manette virtuelle branchée par un <see cref="IBusManettes"/>.</summary>
public interface IManetteVirtuelle : IDisposable
{
    /// <summary>Vibration demandée par le jeu : moteur fort, moteur faible (0–255).</summary>
    event Action<byte, byte>? Vibration;

    /// <summary>Événement notable du pilote, pour le diagnostic : texte, et s'il s'agit d'une panne.</summary>
    event Action<string, bool>? Diagnostic;

    /// <summary>Applique l'état reçu du contrôleur ; <c>false</c> s'il n'a pas pu l'être.</summary>
    bool Envoyer(ManetteMessage etat);
}
