namespace RalneRo.Protocol.Control;

/// <summary>
/// Message de contrôle JSON, porté par les trames texte du WebSocket du relais. Le
/// discriminant <c>"type"</c> (une des <see cref="ControlTypes"/>) est écrit et relu par
/// <see cref="ControlJson"/>.
/// </summary>
public abstract record ControlMessage
{
    /// <summary>Discriminant <c>"type"</c> du message.</summary>
    public abstract string Type { get; }
}
