namespace RalneRo.Controller.Core.Session;

/// <summary>
/// Les mots de passe candidats d'une poignée de main chiffrée. La machine répond à chaque offre par
/// un acquittement qui ne dit pas à quel candidat il répond : chaque candidat y est donc essayé
/// une fois, dans l'ordre, jusqu'au premier qui l'authentifie. Un acquittement qu'aucun candidat
/// n'authentifie est rejeté ; au-delà de <c>maxAcks</c> rejets, on n'en essaie plus.
/// </summary>
public sealed class CandidatsHandshake
{
    private readonly IReadOnlyList<string> _candidats;
    private readonly int _maxAcks;
    private int _rejetes;
    private int _courant;
    private int _echecs;

    public CandidatsHandshake(IReadOnlyList<string> candidats, int maxAcks)
    {
        ArgumentNullException.ThrowIfNull(candidats);
        _candidats = candidats.Distinct(StringComparer.Ordinal).ToList();
        _maxAcks = maxAcks;
        _courant = _candidats.Count;
    }

    /// <summary>Vrai dès qu'un candidat a authentifié un acquittement.</summary>
    public bool Etabli { get; private set; }

    /// <summary>Un acquittement arrive : faux si trop d'acquittements ont déjà été rejetés.</summary>
    public bool CommencerAck()
    {
        if (_rejetes >= _maxAcks)
            return false;
        _courant = -1;
        _echecs = 0;
        return true;
    }

    /// <summary>
    /// Le candidat suivant à essayer sur l'acquittement en cours (<see cref="ActionSurAck.EssaiSuivant"/>),
    /// ou <see cref="ActionSurAck.Fin"/> une fois tous essayés ou la session établie.
    /// </summary>
    public ActionSurAck ProchainCandidat(ref string? candidat)
    {
        if (!Etabli && _courant < _candidats.Count && ++_courant < _candidats.Count)
        {
            candidat = _candidats[_courant];
            return ActionSurAck.EssaiSuivant;
        }
        if (!Etabli && _echecs > 0 && _echecs == _candidats.Count)
        {
            // Aucun candidat n'a authentifié cet acquittement : il compte comme rejeté, une fois.
            _rejetes++;
            _echecs = 0;
        }
        candidat = null;
        return ActionSurAck.Fin;
    }

    /// <summary>Le candidat courant n'authentifie pas l'acquittement.</summary>
    public void EchecCourant() => _echecs++;

    /// <summary>Le candidat courant a authentifié l'acquittement : la session est établie.</summary>
    public void Succes() => Etabli = true;
}
