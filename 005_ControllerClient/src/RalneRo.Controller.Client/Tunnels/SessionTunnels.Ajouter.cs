using System.Net.Sockets;

namespace RalneRo.Controller.Client.Tunnels;

public sealed partial class SessionTunnels
{
    /// <summary>
    /// Ajoute un tunnel à la configuration : un tunnel local ouvre tout de suite son écoute sur ce
    /// poste, un tunnel distant demande la sienne à l'hôte.
    /// </summary>
    /// <exception cref="ArgumentException">Définition invalide (motif lisible).</exception>
    /// <exception cref="InvalidOperationException">Écoute locale impossible (port pris…).</exception>
    public void Ajouter(DefinitionTunnel definition)
    {
        ArgumentNullException.ThrowIfNull(definition);
        if (definition.Valider() is { } erreur)
            throw new ArgumentException(erreur, nameof(definition));
        TunnelControleur tunnel;
        lock (_verrou)
        {
            if (_dispose) throw new InvalidOperationException("Tunnels fermés.");
            tunnel = new TunnelControleur(_prochainTunnel++, definition);
        }
        if (definition.Sens == SensTunnel.LocalVersDistant)
        {
            try
            {
                var ecoute = OuvrirEcoute(tunnel.Id, definition.Protocole, definition.AdresseEcoute,
                    definition.PortEcoute, tunnel);
                tunnel.PortEffectif = ecoute.Port;
                tunnel.Actif = true;
                tunnel.Etat = "Actif";
            }
            catch (Exception ex) when (ex is SocketException or IOException)
            {
                throw new InvalidOperationException("Écoute impossible : " + ex.Message, ex);
            }
        }
        bool attache;
        lock (_verrou)
        {
            _tunnels[tunnel.Id] = tunnel;
            attache = _envoyer is not null;
            if (definition.Sens == SensTunnel.DistantVersLocal)
                tunnel.Etat = attache ? "En attente de l'hôte…" : "En attente de la session…";
        }
        if (attache && definition.Sens == SensTunnel.DistantVersLocal)
            DemanderEcoute(tunnel);
        Change?.Invoke();
    }
}
