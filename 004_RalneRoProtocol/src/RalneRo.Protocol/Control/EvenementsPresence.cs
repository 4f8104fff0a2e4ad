namespace RalneRo.Protocol.Control;

public enum TypeFermetureRelais
{
    Autre = 0,
    RedemarrageRelais = 1,
    AgentRemplace = 2,
    LimiteDureeLicence = 3,
    ChangementRelais = 4
}

public static class EvenementsPresence
{
    public const string Inscription = "inscription";
    public const string Depart = "depart";
}
