using RalneRo.Controller.Client;
using RalneRo.Controller.Client.Lanceur;
using RalneRo.Controller.Core.Session;
using RalneRo.Controller.Salon;

namespace RalneRo.Host.Session.Salon;

/// <summary>
/// Une session de contrôle vue du Salon : son lanceur, le refus du mot de passe et ses
/// changements d'état, tels que <see cref="ControllerSession"/> les offre déjà.
/// </summary>
internal sealed class SessionSalon(ControllerSession session) : ISessionSalon
{
    /// <summary>La session de contrôle sous-jacente.</summary>
    public ControllerSession Session { get; } = session;

    public ClientLanceur Lanceur => Session.Lanceur;

    public event Action MotDePasseRefuse
    {
        add => Session.MotDePasseRefuse += value;
        remove => Session.MotDePasseRefuse -= value;
    }

    public event Action<EtatSession> EtatChange
    {
        add => Session.EtatChange += value;
        remove => Session.EtatChange -= value;
    }
}
