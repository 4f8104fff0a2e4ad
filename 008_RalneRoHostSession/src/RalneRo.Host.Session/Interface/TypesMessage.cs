namespace RalneRo.Host.Session.Interface;

/// <summary>Types des enveloppes échangées entre l'agent et l'application de pilotage.</summary>
public static class TypesMessage
{
    /// <summary>
    /// These strings travel inside envelopes; changing one breaks agent and application exchanges.
    /// </summary>
    public const string Bonjour = "bonjour";
    public const string Bienvenue = "bienvenue";
    public const string Refus = "refus";
    public const string Requete = "req";
    public const string Reponse = "rep";
    public const string Etat = "etat";
    public const string Instantane = "instantane";
}
