namespace RalneRo.Controller.Client.Tunnels;

/// <summary>Voie de transport d'un tunnel.</summary>
public enum VoieTunnel
{
    /// <summary>
    /// The transport choice for each tunnel is either reliable delivery or individual datagrams.
    /// </summary>
    Fiable,
    Datagramme,
}
