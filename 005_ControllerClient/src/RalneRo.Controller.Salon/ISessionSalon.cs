using RalneRo.Controller.Client.Lanceur;
using RalneRo.Controller.Core.Session;

namespace RalneRo.Controller.Salon;

/// <summary>
/// Session client exposée au Salon : on pilote la session par son Lanceur et on s'abonne
/// à ses événements.
/// </summary>
public interface ISessionSalon
{
    ClientLanceur Lanceur { get; }
    event Action MotDePasseRefuse;
    /// <summary>
    /// Handlers receive an EtatSession value, unlike MotDePasseRefuse, which carries no data.
    /// </summary>
    event Action<EtatSession> EtatChange;
}
