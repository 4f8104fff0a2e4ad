namespace RalneRo.Protocol.Control;

/// <summary>
/// Ce que signifie une fermeture WebSocket du côté relais, tel qu'imposé par le protocole
/// (sous-spécification design/SPEC-desac-relais-erreurs-fermeture.md).
/// </summary>
public enum TypeFermetureRelais
{
    /// <summary>Redémarrage du relais sans automate : se reconnecter, plafond par fenêtre glissante.</summary>
    RedemarrageRelais = 1,

    /// <summary>Le compte s'est connecté ailleurs : code explicite, ou ancien message de remplacement.</summary>
    AgentRemplace = 2,

    /// <summary>Limite de session de la licence atteinte : ne pas reconnecter, avertir l'utilisateur.</summary>
    LimiteDureeLicence = 3,

    /// <summary>Relais en maintenance : se connecter à un autre relais (pas de backoff obligatoire).</summary>
    ChangementRelais = 4,

    /// <summary>
    /// Zero is the default enum value, so an unset value reads as Autre, like any unknown code.
    /// </summary>
    Autre = 0
}

public static class FermeturesRelais
{
    /// <summary>
    /// 1012 is the standard WebSocket "service restart" close code. The 4xxx values fall in the
    /// range that WebSocket leaves to applications.
    /// </summary>
    public const int RedemarrageRelais = 1012;
    public const int AgentRemplace = 4001;

    /// <summary>Code applicatif de la plage 4xxx.</summary>
    public const int LimiteDureeLicence = 4003;

    /// <summary>
    /// Code applicatif ajouté par le relais lorsque la machine rejoint une autre instance.
    /// Le serveur actif ferme l'ancienne socket locale avec ce code pendant la fenêtre
    /// d'acquittement de la machine cible, puis relâche son reçu seulement si l'ancienne
    /// socket confirme le code 4004.
    /// </summary>
    public const int ChangementRelais = 4004;

    public const string DescriptionChangementRelais = "Relais en maintenance : rejoindre un autre relais";

    public const string DescriptionLimiteDuree = "Limite de session de la licence atteinte";

    /// <summary>
    /// Raison émise par la vraie panne de service avant 0.8.6, et reprise ci-dessous pour
    /// reconnaître l'ancien message avec son code 1012 générique.
    /// </summary>
    public const string DescriptionRedemarrage = "Redémarrage du relais";

    /// <summary>
    /// Matched as an ordinal, case-insensitive substring. "remplacé" matches, but a spelling with
    /// "ç" right after "rempla" does not.
    /// </summary>
    private const string MarqueurAncienneEviction = "remplac";

    /// <summary>
    /// A null or unlisted code gives Autre. Only 1012 looks at the description: "Agent remplacé"
    /// gives AgentRemplace, and DescriptionRedemarrage gives RedemarrageRelais.
    /// </summary>
    public static TypeFermetureRelais Classer(int? code, string? description) => code switch
    {
        AgentRemplace => TypeFermetureRelais.AgentRemplace,
        LimiteDureeLicence => TypeFermetureRelais.LimiteDureeLicence,
        ChangementRelais => TypeFermetureRelais.ChangementRelais,
        RedemarrageRelais =>
            // Compatibilité avec les anciens relais : l'éviction pour double
            // connexion utilisait déjà le 1012 générique. Pendant une vraie panne
            // de service (avant 0.8.6), ce texte est exactement
            // DescriptionRedemarrage : inutile d'afficher "remplaçés" à des
            // utilisateurs dont les sessions ont été interrompues par une
            // maintenance légitime.
            (description ?? "").Contains(
                MarqueurAncienneEviction,
                StringComparison.OrdinalIgnoreCase)
                ? TypeFermetureRelais.AgentRemplace
                : TypeFermetureRelais.RedemarrageRelais,
        _ => TypeFermetureRelais.Autre
    };
}
