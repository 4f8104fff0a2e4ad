namespace RalneRo.Controller.Client.Mesure;

/// <summary>
/// Niveau de qualité de la connexion affiché pendant la session.
/// </summary>
public enum NiveauLatence
{
    /// <summary>Pas encore de mesure valide.</summary>
    Inconnu,

    /// <summary>
    /// After Inconnu, the levels run from best to worst.
    /// </summary>
    Bon,

    Moyen,

    Mauvais,
}

/// <summary>Libellés de route de la session.</summary>
public static class RoutesSession
{
    /// <summary>
    /// These are display labels, so changing one changes what the session shows.
    /// </summary>
    public const string DirectUdp = "Direct UDP";
    public const string RelaisUdp = "Relais UDP";
    public const string RelaisUdpSession = "Relais UDP (session)";
    public const string RelaisTcp = "Relais TCP";
}
