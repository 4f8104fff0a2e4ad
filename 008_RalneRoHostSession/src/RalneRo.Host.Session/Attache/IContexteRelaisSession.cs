namespace RalneRo.Host.Session.Attache;

using System.Net.WebSockets;

/// <summary>Port fin d'attache vers la couche canaux.</summary>
public interface IContexteRelaisSession
{
    /// <summary>Instantané du contexte de session.</summary>
    /// <returns>Liste signée de l'hôte et ses mesures.</returns>
    ContexteRelaisSession ContexteSession();
}

/// <summary>Motif de connexion.</summary>
public enum MotifConnexion
{
    Demarrage,
    Reconnexion,
    RedemarrageRelais,
    Changement,
    VidageRelais
}
