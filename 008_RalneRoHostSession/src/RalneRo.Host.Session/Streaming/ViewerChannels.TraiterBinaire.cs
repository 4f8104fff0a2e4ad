using System.Security.Cryptography;

using Microsoft.Extensions.Logging;

using RalneRo.Protocol;
using RalneRo.Protocol.E2E;

namespace RalneRo.Host.Session.Streaming;

public sealed partial class ViewerChannels
{
    /// <summary>Traite un paquet binaire reçu d'un viewer : chaque canal établi
    /// tente de le déchiffrer (le relais transmet l'enveloppe brute, sans dire de
    /// quel viewer elle vient), puis le <see cref="DataMessage"/> est décodé.</summary>
    /// <param name="paquet">Enveloppe E2E brute.</param>
    /// <param name="message">Message décodé.</param>
    /// <param name="viewerId">Viewer dont le canal a reconnu le paquet.</param>
    /// <param name="flux">Flux E2E de l'enveloppe.</param>
    /// <param name="trous">Paquets perdus sur ce flux depuis le précédent reçu.</param>
    /// <returns><see langword="false"/> quand aucun canal ne reconnaît le paquet,
    /// qu'il est rejoué ou que son contenu n'est pas un message connu.</returns>
    public bool TraiterBinaire(ReadOnlySpan<byte> paquet, out DataMessage message, out string? viewerId, out FluxE2E flux, out int trous)
    {
        message = null!;
        viewerId = null;
        flux = FluxE2E.Principal;
        trous = 0;
        if (paquet.Length < SecureChannel.SurcoutBytes) {
            return false;
        }

        EntreeCanal[] snapshot;
        lock (_verrou) {
            if (_disposed) {
                return false;
            }
            snapshot = [.. _canaux.Values];
        }

        byte[] enveloppe = paquet.ToArray();
        foreach (EntreeCanal entree in snapshot) {
            byte[] clair;
            int perdues = 0;
            FluxE2E fluxLu = FluxE2E.Principal;
            try {
                clair = entree.Canal.Decrypt(enveloppe, ref perdues, ref fluxLu);
            } catch (E2ECompteurAncienException) {
                // Authentique mais déjà reçu (doublon d'une autre route) : écarté.
                return false;
            } catch (CryptographicException) {
                // Chiffré pour un autre canal : le suivant est essayé.
                continue;
            } catch (ObjectDisposedException) {
                // Canal retiré entre le balayage et le déchiffrement.
                continue;
            }

            viewerId = entree.ViewerId;
            flux = fluxLu;
            trous = perdues;
            if (!DataMessage.TryRead(clair, out DataMessage? lu)) {
                _logger.LogDebug("Message binaire illisible de {Viewer} sur le flux {Flux}, ignoré.", viewerId ?? "(anonyme)", fluxLu);
                return false;
            }
            if (lu is AudioEnableMessage audio) {
                entree.SonDemande = audio.Actif;
            }
            message = lu;
            return true;
        }
        _logger.LogDebug("Paquet binaire de {Octets} octets reconnu par aucun des {N} canaux, ignoré.", enveloppe.Length, snapshot.Length);
        return false;
    }
}
