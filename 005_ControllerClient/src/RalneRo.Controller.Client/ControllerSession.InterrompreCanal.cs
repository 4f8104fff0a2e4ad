using RalneRo.Protocol.E2E;

namespace RalneRo.Controller.Client;

public sealed partial class ControllerSession
{
    /// <summary>
    /// Le canal chiffré est perdu : il est abandonné avec tout ce qui passe par lui (handshakes,
    /// liaison UDP, tunnels, fichiers, lanceur, presse-papiers, micro, vidéo en cours). Le prochain
    /// handshake repart de tous les mots de passe candidats.
    /// </summary>
    private void InterrompreCanal()
    {
        SecureChannel? canal;
        lock (_verrouReception)
        lock (_verrouChiffrement)
        {
            canal = _canal;
            _canal = null;
            canal?.Dispose();
        }
        _secretTransport = null;
        LibererHandshakes();
        _candidats = NouveauxCandidats();
        FermerLiaison();
        Tunnels.Detacher();
        _fichiers?.Interrompre("Connexion à la machine distante perdue.");
        _lanceur?.Interrompre();
        FermerPressePapiers();
        _envoiMicro?.Activer(false);
        Interlocked.Increment(ref _generationVideo);
        lock (_verrouVideo)
            _video.Reset();
    }
}
