namespace RalneRo.Host.Session.Local;

using System.Net.WebSockets;

/// <summary>Racines servies aux contrôleurs locaux ; accès côté agent seul.</summary>
internal interface IAgentLocal
{
    /// <summary>
    /// Gets one WebSocket message from a local controller, with its type.
    /// </summary>
    void RecevoirDuControleur(WebSocketMessageType type, byte[] contenu);
    void ControleursChanges();
}
