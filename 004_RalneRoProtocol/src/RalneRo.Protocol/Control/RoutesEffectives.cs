namespace RalneRo.Protocol.Control;

/// <summary>
/// Noms d'observabilité des routes sélectionnées. Ils servent aux UI et aux journaux
/// pour distinguer la route effective.
/// </summary>
public static class RoutesEffectives
{
    /// <summary>
    /// These exact strings appear in UIs and logs, so renaming one changes what is displayed and
    /// recorded.
    /// </summary>
    public const string DirectUdp = "direct-udp";
    public const string RelaisUdp = "relais-udp";
    public const string RelaisUdpSession = "relais-udp-session";
    public const string RelaisTcp = "relais-tcp";

    /// <summary>
    /// Exact, case-sensitive match: null or "Direct-UDP" returns false.
    /// </summary>
    public static bool EstConnue(string? route) =>
        route is DirectUdp or RelaisUdp or RelaisUdpSession or RelaisTcp;
}
