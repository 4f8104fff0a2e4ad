/*
 * Receives the reliable lane's numbered segments into a ring buffer of _fenetre slots, accepting
 * them out of order, and hands out whole messages in order. Recevoir stores a segment and advances
 * _prochainRecu over the contiguous received run. Livrer consumes segments from _prochainLivre up
 * to that point and joins them until an end-of-message flag. EcrireAccuse reports _prochainRecu,
 * the free window and which later segments are already held.
 */
namespace RalneRo.Transport.Internes;

using RalneRo.Protocol.Transport;

/// <summary>Récepteur du canal fiable. Les segments sont rangés dans une fenêtre (même hors ordre) ;
/// les messages complets sont délivrés dans l'ordre.</summary>
internal sealed class RecepteurFiable
{
    public enum Resultat { DansLOrdre, HorsOrdre, Doublon, HorsFenetre }

    private readonly int _fenetre;
    private readonly byte[][] _donnees;
    private readonly byte[] _drapeaux;
    private readonly int _maxMessage;
    private readonly List<byte[]> _assemblage = [];
    private int _tailleAssemblage;
    /// <summary>
    /// Every sequence in [_prochainLivre, _prochainRecu) is stored, and the gap between the two
    /// never exceeds _fenetre.
    /// </summary>
    private uint _prochainLivre;
    private uint _prochainRecu;
    /// <summary>Un message assemblé a dépassé la taille maximale ; la livraison s'arrête.</summary>
    public bool Violation { get; private set; }
    /// <summary>Du trafic a été reçu.</summary>
    public bool ATrafic { get; private set; }

    /// <summary>Message assemblé refusé à la livraison : à reprendre avant tout le reste.</summary>
    private byte[]? _pret;

    public RecepteurFiable(int fenetre, int maxMessage = DatagrammeTransport.MaxMessageBytes)
    {
        _fenetre = fenetre;
        _donnees = new byte[fenetre][];
        _drapeaux = new byte[fenetre];
        _maxMessage = maxMessage;
    }

    public uint ProchainRecu => _prochainRecu;
    /// <summary>
    /// Free slots are counted from the contiguous received run, so out-of-order segments held
    /// beyond it do not reduce this value.
    /// </summary>
    public ushort FenetreDisponible => (ushort)(_fenetre - (int)(_prochainRecu - _prochainLivre));

    private int Index(uint seq) => (int)(seq % (uint)_fenetre);

    public Resultat Recevoir(uint seq, byte drapeaux, ReadOnlySpan<byte> donnees)
    {
        ATrafic = true;
        // Unsigned wrap decides the case: with _fenetre 8 and _prochainLivre 100, seq 98 is behind
        // and reported as Doublon, while seq 110 is ahead of the window and reported as
        // HorsFenetre.
        if (seq - _prochainLivre >= (uint)_fenetre)
        {
            return _prochainLivre - seq > int.MaxValue
                ? Resultat.HorsFenetre
                : Resultat.Doublon;
        }
        var i = Index(seq);
        if (_donnees[i] is not null)
        {
            return Resultat.Doublon;
        }
        _donnees[i] = donnees.ToArray(); // local
        _drapeaux[i] = drapeaux;
        var dansLOrdre = seq == _prochainRecu;
        // Example: with _prochainRecu 100 and segments 101 and 102 held, receiving 100 moves it to
        // 103 and reports DansLOrdre.
        while (_prochainRecu - _prochainLivre < (uint)_fenetre && _donnees[Index(_prochainRecu)] is not null)
        {
            _prochainRecu++;
        }
        return dansLOrdre ? Resultat.DansLOrdre : Resultat.HorsOrdre;
    }

    /// <summary>Livre les messages complets, dans l'ordre, tant que l'écriture les accepte.</summary>
    public int Livrer(Func<byte[], bool> ecrire)
    {
        var livres = 0;
        if (_pret is not null)
        {
            // A refused message is retried first, and nothing else is delivered until it is
            // accepted.
            if (!ecrire(_pret))
            {
                return 0;
            }
            _pret = null;
            livres++;
        }
        while (_prochainLivre != _prochainRecu && !Violation)
        {
            var i = Index(_prochainLivre);
            var d = _donnees[i]!;
            var f = _drapeaux[i];
            _donnees[i] = null;
            _prochainLivre++; // le segment est consommé, que l'écriture réussisse ou non
            _tailleAssemblage += d.Length;
            // Once the assembly overflows, Violation stays set and the loop refuses all further
            // delivery.
            if (_tailleAssemblage > _maxMessage) // message dépassant le maximum
            {
                Violation = true;
                _assemblage.Clear();
                return livres;
            }
            _assemblage.Add(d);
            if ((f & CorpsTransport.DrapeauFinMessage) != 0)
            {
                var message = Concatener();
                // The segments are already consumed, so the refused message is kept in _pret for
                // the next call.
                if (!ecrire(message))
                {
                    _pret = message;
                    return livres;
                }
                livres++;
            }
        }
        return livres;
    }

    private byte[] Concatener()
    {
        byte[] m;
        if (_assemblage.Count == 1)
        {
            // A one-segment message reuses the stored array without copying it.
            m = _assemblage[0];
        }
        else
        {
            m = new byte[_tailleAssemblage];
            var pos = 0;
            foreach (var s in _assemblage)
            {
                s.CopyTo(m, pos);
                pos += s.Length;
            }
        }
        _assemblage.Clear();
        _tailleAssemblage = 0;
        return m;
    }

    /// <summary>Écrit le corps d'un accusé : prochain numéro attendu, fenêtre disponible et masque des
    /// segments déjà reçus au-delà.</summary>
    public int EcrireAccuse(Span<byte> corps)
    {
        const int maxBits = 512;
        Span<byte> masque = stackalloc byte[maxBits / 8];
        masque.Clear();
        var topMasque = -1;
        var limite = _prochainLivre + (uint)_fenetre;
        // Bit b stands for seq _prochainRecu + 1 + b; the scan stays inside the window and stops
        // at 512 bits.
        for (var seq = _prochainRecu + 1; seq != limite && seq - _prochainLivre < (uint)_fenetre; seq++)
        {
            if (_donnees[Index(seq)] is not null)
            {
                var bit = (int)(seq - _prochainRecu) - 1;
                if (bit >= maxBits)
                {
                    break;
                }
                masque[bit >> 3] |= (byte)(1 << (bit & 7));
                topMasque = bit;
            }
        }
        // Only bytes up to the last set bit are sent: held segments 102 and 105 with _prochainRecu
        // 100 set bits 1 and 4, giving one byte 0x12.
        var lg = topMasque < 0 ? 0 : (topMasque >> 3) + 1;
        return CorpsTransport.EcrireAccuse(corps, _prochainRecu, FenetreDisponible, masque[..lg]);
    }
}
