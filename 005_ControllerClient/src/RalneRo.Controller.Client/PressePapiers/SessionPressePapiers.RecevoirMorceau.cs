namespace RalneRo.Controller.Client.PressePapiers;

using RalneRo.Protocol;
using Microsoft.Extensions.Logging;

public sealed partial class SessionPressePapiers
{
    /// <summary>
    /// Morceau d'un fichier en réception : écrit à sa place, accusé tous les <see cref="PasAccuse"/>
    /// octets, la réception close quand le dernier fichier est complet. Un morceau invalide ou une
    /// écriture impossible abandonne la réception et prévient l'autre poste.
    /// </summary>
    private void RecevoirMorceau(MorceauFichierMessage morceau)
    {
        Reception? reception;
        lock (_verrou)
        {
            reception = _reception?.Annonce.Transfert == morceau.Transfert ? _reception : null;
        }
        if (reception is null)
        {
            // Morceau d'une réception abandonnée ou remplacée : ignoré.
            return;
        }
        Volatile.Write(ref _derniereActiviteReception, Environment.TickCount64);
        try
        {
            if (morceau.Index >= reception.Annonce.Entrees.Count)
            {
                throw new InvalidDataException($"Morceau d'un fichier non annoncé ({morceau.Index}).");
            }
            reception.Ecrire(morceau, Cible(reception.Racine, reception.Annonce.Entrees[morceau.Index].Chemin));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidDataException)
        {
            _logger.LogWarning("Réception de fichiers {Id:x8} interrompue : {Motif}", morceau.Transfert, ex.Message);
            Notifier("Réception des fichiers interrompue : " + ex.Message, 2);
            AbandonnerReception(signaler: true, etat: EtatCopie.Erreur, message: ex.Message);
            return;
        }
        if (reception.Recus - reception.DernierAccuse >= PasAccuse)
        {
            reception.DernierAccuse = reception.Recus;
            Envoyer(new EtatTransfertMessage(morceau.Transfert, EtatTransfert.Recu, reception.Recus));
        }
        Publier(reception, EtatCopie.EnCours, forcer: false);
        TerminerSiComplet(reception);
    }
}
