namespace RalneRo.Controller.Client.Tunnels;

/// <summary>Rôle de cette machine dans les tunnels.</summary>
public enum RoleTunnels
{
    /// <summary>
    /// This is the side this machine plays; the peer holds the other role.
    /// </summary>
    Hote,
    Controleur,
}
