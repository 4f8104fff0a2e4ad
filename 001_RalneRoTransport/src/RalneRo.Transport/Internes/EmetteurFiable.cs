namespace RalneRo.Transport.Internes;

using RalneRo.Protocol.Transport;

/// <summary>Émetteur fiable de fenêtre coulissante segmentée (domaine pur, sans E/S).</summary>
/// <remarks>
/// Les messages sont découpés en segments d'au plus <see cref="MaxCharge"/> octets, numérotés
/// un par segment. Fenêtre <c>min(fenêtre annoncée, fenêtre maximale)</c>, emplacements indexés
/// <c>seq % fenêtre maximale</c>, retransmission sur rapport de segments sautés ou délai d'expiration.
/// </remarks>
internal sealed class EmetteurFiable(
    int fenetreMax, long maxOctetsAttente, int maxRetransmissions, bool interactif = false)
{
    /// <summary>Plancher du délai de retransmission d'un fil interactif lorsque le RTT est connu, en microsecondes.</summary>
    public const long RtoMinInteractif = 10000;

    /// <summary>Charge maximale d'un segment, en octets.</summary>
    private const int MaxCharge = CorpsTransport.MaxDonneesFiable;

    private readonly int _fenetreMax = fenetreMax;
    private readonly long _maxOctetsAttente = maxOctetsAttente;
    private readonly int _maxRetransmissions = maxRetransmissions;
    private readonly bool _interactif = interactif;
    private readonly Segment[] _enVol = new Segment[fenetreMax];
    private readonly Queue<Segment> _attente = new();
    private readonly Queue<Segment> _retrans = new();

    private long _octetsAttente;
    private uint _base; // premier seq non validé (SND.UNA)
    private uint _finEnVol; // premier seq jamais émis
    private uint _seqAttribue; // premier seq non encore attribué
    private int _fenetreAnnoncee = fenetreMax;

    /// <summary>Segments retransmis (statistique).</summary>
    public long Retransmissions { get; private set; }

    /// <summary>Premier seq non validé.</summary>
    public uint Base => _base;

    /// <summary>Nombre de segments en vol.</summary>
    public int EnVol => unchecked((int)(_finEnVol - _base));

    /// <summary>Octets en attente d'émission (non encore émis).</summary>
    public long OctetsEnAttente => _octetsAttente;

    /// <summary>Indique qu'un segment peut être fourni immédiatement.</summary>
    public bool APret
        => _retrans.Count > 0 || (_attente.Count > 0 && FenetreOuverte(_attente.Peek().Seq));

    /// <summary>Indique vrai lorsqu'il ne reste rien à émettre ni à valider.</summary>
    public bool EstVide => _attente.Count == 0 && _base == _finEnVol;

    private bool FenetreOuverte(uint seq)
        => seq - _base < (uint)Math.Min(_fenetreMax, _fenetreAnnoncee);

    private int Index(uint seq) => (int)(seq % (uint)_fenetreMax);

    /// <summary>Ajoute un message à la file d'émission. Retourne faux si le message est vide, trop grand ou si la file est saturée.</summary>
    public bool Ajouter(ReadOnlySpan<byte> message)
    {
        if (message.IsEmpty || message.Length > DatagrammeTransport.MaxMessageBytes
            || _octetsAttente + message.Length > _maxOctetsAttente)
        {
            return false;
        }

        int segments = (message.Length + MaxCharge - 1) / MaxCharge;
        if ((ulong)_seqAttribue + (uint)segments > uint.MaxValue)
        {
            return false; // espace de numérotation épuisé
        }

        for (int i = 0; i < segments; i++)
        {
            int debut = i * MaxCharge;
            int longueur = Math.Min(MaxCharge, message.Length - debut);
            _attente.Enqueue(new Segment
            {
                Seq = _seqAttribue++,
                Drapeaux = i == segments - 1 ? CorpsTransport.DrapeauFinMessage : (byte)0,
                Donnees = message.Slice(debut, longueur).ToArray(),
            });
        }

        _octetsAttente += message.Length;
        return true;
    }

    /// <summary>Fournit le segment suivant à émettre (retransmissions d'abord).</summary>
    public bool TryProchain(
        long maintenant, out Segment segment, out bool retransmission)
    {
        while (_retrans.TryDequeue(out Segment? candidat))
        {
            candidat.EnFile = false;
            if (candidat.Sacke || _enVol[Index(candidat.Seq)] != candidat)
            {
                continue; // validé depuis la mise en file
            }

            candidat.Envois++;
            candidat.EnvoyeA = maintenant;
            Retransmissions++;
            segment = candidat;
            retransmission = true;
            return true;
        }

        if (_attente.Count > 0 && FenetreOuverte(_attente.Peek().Seq))
        {
            Segment nouveau = _attente.Dequeue();
            _octetsAttente -= nouveau.Donnees.Length;
            _enVol[Index(nouveau.Seq)] = nouveau;
            _finEnVol = nouveau.Seq + 1;
            nouveau.Envois = 1;
            nouveau.EnvoyeA = maintenant;
            segment = nouveau;
            retransmission = false;
            return true;
        }

        segment = null!;
        retransmission = false;
        return false;
    }

    /// <summary>Traite l'accusé de réception (<paramref name="prochain"/>, fenêtre, segments acquittés sélectivement).</summary>
    public void Accuse(
        uint prochain, ushort fenetre, ReadOnlySpan<byte> bitmap, long maintenant, EstimateurRtt rtt)
    {
        uint enVol = _finEnVol - _base;
        if (prochain - _base > enVol)
        {
            return; // accusé obsolète ou incohérent
        }

        long? mesure = null;
        while (_base != prochain)
        {
            int i = Index(_base);
            Segment? ancien = _enVol[i];
            if (ancien is not null && ancien.Envois == 1)
            {
                mesure = maintenant - ancien.EnvoyeA;
            }

            _enVol[i] = null!;
            _base++;
        }

        _fenetreAnnoncee = fenetre;

        int dernier = -1;
        for (int bit = 0; bit < bitmap.Length * 8; bit++)
        {
            if ((bitmap[bit >> 3] & (1 << (bit & 7))) == 0)
            {
                continue;
            }

            uint plage = prochain + 1 + (uint)bit;
            if (plage - _base >= _finEnVol - _base)
            {
                break; // bits au-delà de la portion encore en vol
            }

            Segment? sacre = _enVol[Index(plage)];
            if (sacre is not null && !sacre.Sacke && sacre.Seq == plage)
            {
                sacre.Sacke = true;
                if (sacre.Envois == 1)
                {
                    mesure = maintenant - sacre.EnvoyeA;
                }
            }

            dernier = bit;
        }

        if (mesure is long echantillon)
        {
            rtt.Echantillon(echantillon);
        }

        if (dernier < 0)
        {
            return;
        }

        int rapport = _interactif ? 1 : 3;
        int saute = 0;
        long delaiFaute = rtt.Srtt ?? rtt.Rto;
        for (int bit = dernier + 1; bit >= 0; bit--)
        {
            uint seq = prochain + (uint)bit;
            if (seq - _base >= _finEnVol - _base)
            {
                continue;
            }

            Segment? candidat = _enVol[Index(seq)];
            if (candidat is null || candidat.Seq != seq)
            {
                continue;
            }

            if (candidat.Sacke)
            {
                saute++;
            }
            else if (saute >= rapport && !candidat.EnFile
                && maintenant - candidat.EnvoyeA >= delaiFaute)
            {
                candidat.EnFile = true;
                _retrans.Enqueue(candidat);
            }
        }
    }

    /// <summary>Programme les retransmissions échues. Retourne vrai si l'homologue est considéré mort.</summary>
    public bool Entretien(long maintenant, EstimateurRtt rtt)
    {
        long delai = DelaiRetransmission(rtt);
        for (uint seq = _base; seq != _finEnVol; seq++)
        {
            Segment? candidat = _enVol[Index(seq)];
            if (candidat is null || candidat.Sacke || candidat.EnFile)
            {
                continue;
            }

            long echeance = delai << Math.Min(candidat.Envois - 1, 5);
            if (maintenant - candidat.EnvoyeA >= Math.Min(echeance, EstimateurRtt.RtoMax))
            {
                if (candidat.Envois > _maxRetransmissions)
                {
                    return true;
                }

                candidat.EnFile = true;
                _retrans.Enqueue(candidat);
            }
        }

        return false;
    }

    /// <summary>Délai de retransmission de base&#160;: pour un fil interactif avec mesure, 2 × SRTT borné entre <see cref="RtoMinInteractif"/> et le RTO&#160;; sinon le RTO.</summary>
    internal long DelaiRetransmission(EstimateurRtt rtt)
    {
        if (_interactif && rtt.Srtt is long mesure)
        {
            return Math.Clamp(2L * mesure, RtoMinInteractif, rtt.Rto);
        }

        return rtt.Rto;
    }

    /// <summary>Segment émis&#160;: seq absolu, charge et méta-données d'envoi.</summary>
    internal sealed class Segment
    {
        public uint Seq;
        public byte Drapeaux;
        public required byte[] Donnees;
        public long EnvoyeA;
        public int Envois;
        public bool Sacke;
        public bool EnFile;
    }
}
