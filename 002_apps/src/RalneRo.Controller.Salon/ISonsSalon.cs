/*
 * Lists the Salon's sound cues and a contract for playing one.
 */
namespace RalneRo.Controller.Salon;

public enum SonSalon { Deplacement, Validation, Retour, Menu }

public interface ISonsSalon
{
    void Jouer(SonSalon son);
}
