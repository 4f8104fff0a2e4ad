namespace RalneRo.Protocol.Control;

/// <summary>Message agent -> relay -> viewer : la session RDP locale a été mise en mode
/// réduit ou rétablie. Relayé aveugle par le serveur de session,
/// comme les autres messages de commande/contrôle.</summary>
public sealed record RdpReduitMessage : ControlMessage
{
    /// <summary>True si la session RDP locale est en mode réduit ;
    /// False si elle est rétablie.</summary>
    public bool Reduit { get; init; }

    /// <summary>
    /// Peers identify this message by the string "rdp-reduit", so changing it stops them
    /// recognising the message.
    /// </summary>
    public override string Type => "rdp-reduit";
}

/// <summary>Message agent -> relay -> viewer : l'hôte énumère ses moniteurs physiques
/// pour que l'interface viewer puisse les afficher individuellement.</summary>
public sealed record MonitorsEventMessage : ControlMessage
{
    /// <summary>Liste des moniteurs physiques de l'hôte.</summary>
    public IReadOnlyList<MonitorInfo> Monitors { get; init; } = [];

    public override string Type => "monitors";
}

/// <summary>Message agent -> relay -> viewer : accusé de réception des réglages vidéo
/// (confirme que le <c>VideoSettingsMessage</c> envoyé précédemment a été appliqué).</summary>
public sealed record VideoSettingsAckMessage : ControlMessage
{
    /// <summary>Codec effectif.</summary>
    public string Codec { get; init; } = null!;
    /// <summary>Mode effectif.</summary>
    public string Mode { get; init; } = null!;
    /// <summary>Qualité effectivement appliquée.</summary>
    public int? Quality { get; init; }
    /// <summary>Cadence FPS effectivement appliquée.</summary>
    public int? Fps { get; init; }
    /// <summary>Échelle effectivement appliquée en %.</summary>
    public int? Scale { get; init; }
    /// <summary>ULTRA activé.</summary>
    public bool? Ultra { get; init; }
    /// <summary>Le viewer peut changer le débit manuellement.</summary>
    public bool? DebitReglable { get; init; }
    /// <summary>Débit effectif en kbit/s.</summary>
    public int? DebitKbits { get; init; }
    /// <summary>Le viewer accepte le son RDP.</summary>
    public bool? Son { get; init; }
    /// <summary>Les tunnels serveur→viewer sont autorisés.</summary>
    public bool? Tunnels { get; init; }
    /// <summary>La redirection de manette est autorisée.</summary>
    public bool? Manette { get; init; }
    /// <summary>L'envoi micro viewer→hôte est autorisé.</summary>
    public bool? Micro { get; init; }
    /// <summary>
    /// Like the other nullable flags here, null means the value was left unset, which is distinct
    /// from false.
    /// </summary>
    public bool? Texte { get; init; }
    /// <summary>Le collage différé est autorisé.</summary>
    public bool? CollageDiffere { get; init; }
    public bool? TexteDiffere { get; init; }
    public bool? PressePapiersImages { get; init; }
    /// <summary>La souris peut basculer en mode relatif.</summary>
    public bool? SourisRelative { get; init; }
    public bool? Mesure { get; init; }
    public bool? Direct { get; init; }
    public bool? Adaptation { get; init; }
    /// <summary>Pourcentage d'adaptation effectivement appliqué.</summary>
    public int? AdaptationPct { get; init; }
    public bool? Sessions { get; init; }
    /// <summary>Le viewer accepte une transmission de fichier entrante.</summary>
    public bool? Fichiers { get; init; }
    public bool? Salon { get; init; }

    /// <summary>
    /// The type string is "video-settings", not an ack-specific name, so anything matching on Type
    /// sees this acknowledgement under that value.
    /// </summary>
    public override string Type => "video-settings";
}

/// <summary>Message agent -> relay -> viewer : un agent a rejoint la session.
/// Relayé aveugle par le serveur de session.</summary>
public sealed record AgentJoinedMessage : ControlMessage
{
    /// <summary>
    /// This message carries no fields of its own; only this type string tells it apart from
    /// "agent-left".
    /// </summary>
    public override string Type => "agent-joined";
}

/// <summary>Message agent -> relay -> viewer : un agent a quitté la session.
/// Relayé aveugle par le serveur de session.</summary>
public sealed record AgentLeftMessage : ControlMessage
{
    /// <summary>
    /// Only this type string tells it apart from "agent-joined", since neither message has fields.
    /// </summary>
    public override string Type => "agent-left";
}

/// <summary>Message : un viewer quitte le canal de contrôle
/// (déconnexion/fermeture).</summary>
public sealed record ViewerLeftMessage : ControlMessage
{
    /// <summary>(Optionnel) ID public du viewer concerné.</summary>
    public string? ViewerId { get; init; }

    /// <summary>
    /// ViewerId may be null here, unlike in RequestKeyframeMessage, so receivers must handle a
    /// departure with no viewer named.
    /// </summary>
    public override string Type => "viewer-left";
}

/// <summary>Message : demande une image clé supplémentaire pour un viewer.</summary>
public sealed record RequestKeyframeMessage : ControlMessage
{
    /// <summary>ID public du viewer concerné.</summary>
    public string ViewerId { get; init; } = null!;

    /// <summary>
    /// ViewerId starts as null despite its non-nullable type, so a sender must always set it or
    /// receivers get null.
    /// </summary>
    public override string Type => "request-keyframe";
}
