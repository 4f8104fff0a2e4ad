/*
 * Declares small enums for gamepad axes, acknowledgement outcomes, touch modes and button
 * decisions, plus an interface that reads keys through a keyboard layout.
 */
namespace RalneRo.Controller.Core.Session
{
    /// <summary>
    /// Members carry explicit values 0 to 7, so integer axis indexes map to stable names.
    /// </summary>
    public enum AxeManette
    {
        StickGaucheX = 0,      // gauche/droite
        StickGaucheY = 1,      // haut/bas
        StickDroitX = 2,
        StickDroitY = 3,
        GachetteGauche = 4,
        GachetteDroite = 5,
        ChapeauX = 6,
        ChapeauY = 7
    }

    public enum ActionSurAck { EssaiSuivant, Fin }

    public interface IDispositionClavier
    {
        LectureTouche Lire(int vk, bool maj, bool altGr);
    }

    /// <summary>Mode d'entrée tactile : trackpad = relatif, direct = absolu.</summary>
    public enum ModeTactile { Trackpad, Direct }
    public enum DecisionBouton { Etranger, Applique }
}
