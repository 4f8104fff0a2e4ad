using RalneRo.Controller.Client.Micro;

namespace RalneRo.Controller.Client;

public sealed partial class ControllerSession
{
    private EnvoiMicro? _envoiMicro;

    /// <summary>
    /// Le micro de ce poste part vers l'agent tant qu'il l'accepte et que la licence le permet
    /// (<see cref="MicroDisponible"/>) ; il se coupe sinon. Le pont est créé au premier usage.
    /// </summary>
    private void AppliquerMicro(bool actif)
    {
        if (actif && _envoiMicro is null && !_arretDefinitif)
        {
            var micro = new EnvoiMicro(
                () => PlateformeControleur.FabriqueCaptureMicro(PlateformeControleur.Journal),
                EnvoyerMicro, null, PlateformeControleur.Journal);
            micro.Impossible += motif => Notify($"Micro indisponible sur ce poste : {motif}", 1);
            _envoiMicro = micro;
        }
        _envoiMicro?.Activer(actif);
    }
}
