/*
 * Turns a link route into the text used to display it.
 */
using RalneRo.Protocol;

namespace RalneRo.Transport;

/// <summary>Libellés d'affichage des routes.</summary>
public static class RoutesLiaison
{
    public const string LibelleRelaisUdpSession = "Relais UDP (session)";

    /// <summary>
    /// The discard arm catches every value not matched above, so any other route reads as the TCP
    /// relay.
    /// </summary>
    public static string Libelle(RouteLiaison route) => route switch
    {
        RouteLiaison.DirectUdp => "Direct UDP",
        RouteLiaison.RelaisUdp => "Relais UDP",
        RouteLiaison.RelaisUdpSession => LibelleRelaisUdpSession,
        _ => "Relais TCP",
    };
}
