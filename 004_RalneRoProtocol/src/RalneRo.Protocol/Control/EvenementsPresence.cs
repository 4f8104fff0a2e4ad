/*
 * Holds the two string names of presence events.
 */
namespace RalneRo.Protocol.Control;

public static class EvenementsPresence
{
    public const string Inscription = "inscription";
    public const string Depart = "depart";
}
