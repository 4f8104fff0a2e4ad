namespace RalneRo.Controller.Client.Tunnels;

/// <summary>Sens d'un tunnel.</summary>
public enum SensTunnel
{
    /// <summary>
    /// The direction is named from this machine's point of view.
    /// </summary>
    LocalVersDistant,
    DistantVersLocal,
}
