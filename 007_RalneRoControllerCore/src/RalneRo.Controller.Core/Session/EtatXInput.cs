using RalneRo.Protocol;

namespace RalneRo.Controller.Core.Session;

/// <summary>L'état d'un pad, lu en sondant <c>XINPUT_STATE</c>.</summary>
public readonly record struct EtatXInput(ushort Boutons, byte GachetteGauche, byte GachetteDroite,
    short StickGaucheX, short StickGaucheY, short StickDroitX, short StickDroitY)
{
    /// <summary>L'état en message de manette, pour l'index pad donné.</summary>
    public ManetteMessage VersMessage(byte index)
        => new(index, Connectee: true, (BoutonManette)(Boutons & 0xF7FF),
               GachetteGauche, GachetteDroite, StickGaucheX, StickGaucheY, StickDroitX, StickDroitY);
}
