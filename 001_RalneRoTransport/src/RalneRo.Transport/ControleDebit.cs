namespace RalneRo.Transport;

/// <summary>Chemin emprunté par la liaison.</summary>
public enum RouteLiaison { RelaisTcp, RelaisUdp, DirectUdp, RelaisUdpSession }
