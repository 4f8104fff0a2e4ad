using RalneRo.Controller.Core.Salon;

namespace RalneRo.Controller.Salon;

/// <summary>Source de commandes de navigation pour le Salon.</summary>
public interface IEntreeNavigation
{
    /// <summary>
    /// The source holds each handler until it is removed, so detach it when done.
    /// </summary>
    event Action<CommandeSalon> Commande;
}
