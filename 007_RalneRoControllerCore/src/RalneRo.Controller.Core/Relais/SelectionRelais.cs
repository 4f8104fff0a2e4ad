namespace RalneRo.Controller.Core.Relais
{
    /// <summary>
    /// Provenance du relais retenu pour un appel.
    /// </summary>
    public enum OrigineRelais { Personnalise, Annuaire, Repli, ParDefaut }

    /// <summary>
    /// Résultat HTTP d'une session comptable sur le relais actif.
    /// </summary>
    public enum StatutRelaisSession
    {
        /// <summary>Session accordée (HTTP 200) : vert.</summary>
        Accorde,
        /// <summary>Pas encore contacté (baseline neutre miroir).</summary>
        Aucun,
        /// <summary>Poste inconnu du relais (404) : orange.</summary>
        HorsListe,
        /// <summary>Poste déjà attaché (409) : orange.</summary>
        Attache,
        /// <summary>Réservation sans compte rattaché (422) : orange.</summary>
        SansCompte,
        /// <summary>Salle saturée (429) : rouge.</summary>
        Sature,
        /// <summary>Machine runner indisponible (503) : rouge.</summary>
        Indisponible,
        /// <summary>Autre refus HTTP (4xx non listés) : rouge.</summary>
        Refuse,
        /// <summary>Relais injoignable (transport/DNS/TLS) : rose.</summary>
        Injoignable,
    }
}
