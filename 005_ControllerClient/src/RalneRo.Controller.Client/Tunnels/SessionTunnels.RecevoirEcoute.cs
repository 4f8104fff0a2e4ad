using System.Net.Sockets;
using RalneRo.Protocol;
using Microsoft.Extensions.Logging;

namespace RalneRo.Controller.Client.Tunnels;

public sealed partial class SessionTunnels
{
    /// <summary>
    /// Côté hôte : le contrôleur demande l'écoute d'un tunnel distant. La réponse porte le port
    /// effectivement pris, ou le motif du refus.
    /// </summary>
    private void RecevoirEcoute(TunnelEcouteMessage demande)
    {
        if (_role != RoleTunnels.Hote) return;
        Ecoute? precedente;
        lock (_verrou)
            _ecoutes.Remove(demande.Tunnel, out precedente);
        // Une demande répétée (reconnexion du contrôleur) remplace l'écoute du même tunnel.
        precedente?.Dispose();
        var motif = MotifTunnel.Interdit;
        if (_autorises)
        {
            try
            {
                var ecoute = OuvrirEcoute(demande.Tunnel, demande.Protocole, demande.Adresse, demande.Port, null);
                _logger.LogInformation("Tunnels : écoute du tunnel {Tunnel} ouverte sur {Adresse}:{Port} ({Proto}).",
                    demande.Tunnel, demande.Adresse.Length > 0 ? demande.Adresse : "127.0.0.1", ecoute.Port,
                    demande.Protocole);
                Envoyer(new TunnelEtatMessage(demande.Tunnel, EtatTunnel.EcouteOuverte, ecoute.Port));
                return;
            }
            catch (Exception ex) when (ex is SocketException or IOException)
            {
                _logger.LogWarning("Tunnels : écoute du tunnel {Tunnel} sur {Adresse}:{Port} impossible : {Motif}",
                    demande.Tunnel, demande.Adresse, demande.Port, ex.Message);
                motif = MotifTunnel.EcouteImpossible;
            }
        }
        Envoyer(new TunnelEtatMessage(demande.Tunnel, EtatTunnel.EcouteFermee, (long)motif));
    }
}
