/*
 * Rebuilds fragmented messages and delivers video images strictly in number order. MessageEnCours
 * stores one message's fragments and its XOR parity groups, and rebuilds a fragment as soon as it
 * is the only one missing from a group. ReassembleurVideo keeps incomplete images in a
 * number-sorted map bounded by count and reserved bytes, and parks parity that arrives before its
 * image. Each complete head image moves to Sortie together with the number of images skipped
 * before it. Entretien gives up on a head that has waited past the delay.
 */
namespace RalneRo.Transport.Internes;

using System.Buffers;
using RalneRo.Protocol.Transport;

/// <summary>Message en cours de réassemblage : fragments d'un message complet, + fragments de parité
/// (réparation directe) des groupes déclarés.</summary>
internal sealed class MessageEnCours
{
    public MessageEnCours(ushort compte, long premierVu, long reserve)
    {
        Compte = compte;
        PremierVu = premierVu;
        Reserve = reserve;
        // One slot per fragment index, where a null slot means not yet received; once the message
        // is complete this array and the parity list are dropped, so later fragments and parity
        // are ignored.
        Morceaux = new byte[compte][];
        DernierVu = premierVu;
    }

    public ushort Compte { get; }
    public long PremierVu { get; }
    public long Reserve { get; }
    public byte[][]? Morceaux { get; private set; }
    public long DernierVu { get; private set; }
    public int Recus { get; private set; }
    public int Octets { get; private set; }
    public byte[]? Complet { get; private set; }
    public int Repares { get; private set; }
    /// <summary>Groupes de parité reçus (sous-ensembles + xor).</summary>
    private List<(int premier, int nombre, ushort longueurDernier, byte[] xor)>? _parites;

    public void AjouterParite(int premier, int nombre, ushort longueurDernier, ReadOnlySpan<byte> xor, long maintenant)
    {
        // A group must lie inside [0, Compte), so premier 4 with nombre 3 needs Compte of at least
        // 7; at most 4095 groups are kept.
        if (Morceaux is null || premier < 0 || nombre < 0 || (long)premier + nombre > Compte || (_parites?.Count ?? 0) >= 4095)
        {
            return;
        }
        (_parites ??= []).Add((premier, nombre, longueurDernier, xor.ToArray()));
        TenterReparer(maintenant);
    }

    /// <summary>Répare directement dès qu'un groupe de parité n'a qu'un fragment manquant, puis boucle
    /// tant que des réparations deviennent possibles.</summary>
    private void TenterReparer(long maintenant)
    {
        if (_parites is null)
        {
            return;
        }
        var progres = true;
        // Full passes repeat while any repair succeeded, because a rebuilt fragment can leave
        // another group with exactly one gap.
        while (progres && Morceaux is not null && _parites is not null)
        {
            progres = false;
            // Walking backwards lets RemoveAt(i) drop a group without skipping the next one.
            for (var i = _parites.Count - 1; i >= 0 && Morceaux is not null; i--)
            {
                var (premier, nombre, longueurDernier, xor) = _parites[i];
                var manque = -1;
                var nManque = 0;
                for (var k = premier; k < premier + nombre; k++)
                {
                    if (Morceaux[k] is null)
                    {
                        manque = k;
                        nManque++;
                    }
                }
                switch (nManque)
                {
                    case 0:
                        _parites.RemoveAt(i); // plus utile
                        break;
                    case 1:
                        // A rebuilt fragment is full-size unless it is the message's last
                        // fragment, whose length the group carries. Example: group premier 2,
                        // nombre 3, with fragments 2 and 4 present, gives fragment 3 = xor ^ m2 ^
                        // m4, cut to MaxDonneesFragment.
                        var longueur = manque == Compte - 1 ? longueurDernier : CorpsTransport.MaxDonneesFragment;
                        if (longueur <= 0 || longueur > xor.Length)
                        {
                            _parites.RemoveAt(i);
                            break;
                        }
                        var recon = (byte[])xor.Clone();
                        for (var k = premier; k < premier + nombre; k++)
                        {
                            if (k == manque)
                            {
                                continue;
                            }
                            var m = Morceaux[k]!;
                            for (var j = 0; j < m.Length && j < recon.Length; j++)
                            {
                                recon[j] ^= m[j];
                            }
                        }
                        _parites.RemoveAt(i);
                        // reparation: true keeps Ajouter from re-entering TenterReparer; this
                        // loop's progress flag does the rescan instead.
                        if (Ajouter((ushort)manque, recon.AsSpan(0, longueur), maintenant, reparation: true))
                        {
                            Repares++;
                            progres = true;
                        }
                        // If the repair completed the message, the parity list is gone and the
                        // loop must stop.
                        if (_parites is null)
                        {
                            return;
                        }
                        break;
                }
            }
        }
    }

    /// <summary>Range un fragment ; retourne true s'il était nouveau.</summary>
    public bool Ajouter(ushort index, ReadOnlySpan<byte> donnees, long maintenant) =>
        Ajouter(index, donnees, maintenant, reparation: false);

    /// <summary>Range un fragment ; retourne true s'il était nouveau. « reparation » : le fragment vient d'être
    /// reconstruit par parité ; la boucle de réparation en cours reprend elle-même les groupes.</summary>
    private bool Ajouter(ushort index, ReadOnlySpan<byte> donnees, long maintenant, bool reparation)
    {
        // Out-of-range indexes, duplicates and anything arriving after completion return false and
        // leave the counters unchanged.
        if (Morceaux is null || index >= Morceaux.Length || Morceaux[index] is not null)
        {
            return false;
        }
        DernierVu = maintenant;
        Morceaux[index] = donnees.ToArray(); // local
        Recus++;
        Octets += donnees.Length;
        // With every fragment present, they are concatenated in index order into Complet; Octets
        // is the exact total length.
        if (Recus == Compte)
        {
            var complet = new byte[Octets];
            var pos = 0;
            foreach (var m in Morceaux)
            {
                m.CopyTo(complet, pos);
                pos += m.Length;
            }
            Complet = complet;
            Morceaux = null;
            _parites = null;
        }
        else if (!reparation)
        {
            TenterReparer(maintenant);
        }
        return true;
    }
}

internal sealed class ReassembleurVideo
{
    /// <summary>
    /// Each entry is a complete image plus how many images were given up immediately before it.
    /// </summary>
    public List<(byte[] image, int trous)> Sortie { get; } = [];
    /// <summary>Parités reçues AVANT le premier fragment de leur image. Groupées par numéro d'image
    /// et remises à l'image dès son premier fragment ; les plus anciennes sont écartées au-delà de la limite.</summary>
    private readonly Dictionary<uint, List<(int premier, int nombre, ushort longueurDernier, byte[] xor)>> _paritesOrphelines = [];

    private readonly long _delai;
    private readonly int _maxImages;
    private readonly long _maxOctets;
    private readonly int _maxFragments;
    private uint _prochaine;
    private readonly SortedDictionary<uint, MessageEnCours> _images = new();
    private long _octets;
    /// <summary>
    /// Time since which the head has been awaited; -1 while no wait is running, either because
    /// nothing is pending or because a head was just delivered.
    /// </summary>
    private long _attenteDepuis = -1;
    /// <summary>
    /// _trousEnCours is attached to the next delivered image, while _nouveauxTrous accumulates
    /// until PrendreNouveauxTrous reads and resets it.
    /// </summary>
    private int _trousEnCours;

    private int _nouveauxTrous;

    public ReassembleurVideo(long delaiMicro, int maxImages, long maxOctets)
    {
        _delai = delaiMicro;
        _maxImages = maxImages;
        _maxOctets = maxOctets;
        _maxFragments = CorpsTransport.MaxFragments(DatagrammeTransport.MaxMessageBytes);
    }

    public long ImagesPerdues { get; private set; }
    public int PrendreNouveauxTrous()
    {
        var t = _nouveauxTrous;
        _nouveauxTrous = 0;
        return t;
    }

    public long FragmentsRepares { get; private set; }

    public void Parite(uint numero, int premier, int nombre, ushort longueurDernier, ReadOnlySpan<byte> xor, long maintenant)
    {
        if (numero < _prochaine)
        {
            return;
        }
        if (_images.TryGetValue(numero, out var image))
        {
            var avant = image.Repares;
            image.AjouterParite(premier, nombre, longueurDernier, xor, maintenant);
            FragmentsRepares += image.Repares - avant;
            Avancer(maintenant);
            return;
        }
        // At most 64 image numbers keep orphan parity, and a new number evicts the lowest one;
        // each number keeps at most 64 groups, and further groups are dropped.
        if (_paritesOrphelines.Count >= 64 && !_paritesOrphelines.ContainsKey(numero))
        {
            _paritesOrphelines.Remove(_paritesOrphelines.Keys.Min());
        }
        if (!_paritesOrphelines.TryGetValue(numero, out var orphelines))
        {
            _paritesOrphelines[numero] = orphelines = [];
        }
        if (orphelines.Count < 64)
        {
            orphelines.Add((premier, nombre, longueurDernier, xor.ToArray()));
        }
    }

    public void Fragment(uint numero, ushort index, ushort compte, ReadOnlySpan<byte> donnees, long maintenant)
    {
        if (numero < _prochaine || compte > _maxFragments)
        {
            return;
        }
        if (!_images.TryGetValue(numero, out var image))
        {
            var reserve = compte * (long)CorpsTransport.MaxDonneesFragment;
            // An image whose full-size reserve alone exceeds the byte cap is never started.
            if (reserve > _maxOctets)
            {
                return;
            }
            // Each eviction drops the lowest-numbered image and moves _prochaine past it, counting
            // that image and any gap before it as lost.
            while (_images.Count > 0 && (_images.Count >= _maxImages || _octets + reserve > _maxOctets))
            {
                EvincerPlusAncienne();
            }
            // Eviction may have moved _prochaine beyond this number, for example number 11
            // arriving when 12 is evicted. The fragment is then dropped, but the newly exposed
            // head may be deliverable.
            if (numero < _prochaine)
            {
                Avancer(maintenant);
                return;
            }
            image = new MessageEnCours(compte, maintenant, reserve);
            _images[numero] = image;
            _octets += reserve;
        }
        if (image.Compte == compte)
        {
            var avant = image.Repares;
            image.Ajouter(index, donnees, maintenant);
            // Parités reçues avant cette image : elles lui sont remises maintenant.
            if (_paritesOrphelines.Remove(numero, out var orphelines))
            {
                foreach (var (premier, nombre, longueurDernier, xor) in orphelines)
                {
                    image.AjouterParite(premier, nombre, longueurDernier, xor, maintenant);
                }
            }
            // Repares grows from both the fragment and the handed-over parity, so this difference
            // counts every repair triggered by this call.
            FragmentsRepares += image.Repares - avant;
        }
        // Purge des parités orphelines dont l'image est déjà dépassée.
        if (_paritesOrphelines.Count > 0)
        {
            foreach (var n in _paritesOrphelines.Keys.Where(k => k < _prochaine).ToList())
            {
                _paritesOrphelines.Remove(n);
            }
        }
        Avancer(maintenant);
    }

    /// <summary>Appelé à chaque passage de la boucle : si la prochaine image est incomplète depuis
    /// trop longtemps, on saute vers l'image disponible la plus ancienne.</summary>
    public void Entretien(long maintenant)
    {
        while (_attenteDepuis >= 0 && _images.Count > 0)
        {
            // The clock runs from the later of the wait start and the last fragment of the awaited
            // image, so a head that is still receiving fragments is not skipped.
            var depuis = _images.TryGetValue(_prochaine, out var attendue)
                ? Math.Max(attendue.DernierVu, _attenteDepuis)
                : _attenteDepuis;
            if (maintenant - depuis < _delai)
            {
                return;
            }
            var plusAncien = _images.Keys.First(); // clés triées
            // If the head itself is present but incomplete, it is dropped as one lost image.
            // Otherwise the head is absent and the gap counts as lost: _prochaine 10 with oldest
            // 12 loses 2 and jumps to 12.
            if (plusAncien == _prochaine)
            {
                Retirer(plusAncien);
                Perdre(1);
                _prochaine++;
            }
            else
            {
                Perdre((int)Math.Min(int.MaxValue, plusAncien - _prochaine));
                _prochaine = plusAncien;
            }
            _attenteDepuis = -1;
            // Avancer restarts the wait at maintenant when images remain, so with a positive delay
            // the next iteration returns and each call skips at most once.
            Avancer(maintenant); // l'image de tête peut déjà être complète
        }
    }

    private void Avancer(long maintenant)
    {
        // Consecutive complete images are delivered from the head, each carrying the gap counted
        // before it, and the wait is cleared because a new head starts.
        while (_images.TryGetValue(_prochaine, out var i) && i.Complet is { } complet)
        {
            Sortie.Add((complet, _trousEnCours));
            _trousEnCours = 0;
            Retirer(_prochaine);
            _prochaine++;
            _attenteDepuis = -1;
        }
        // With no pending image there is no wait; otherwise timing of the current head starts if
        // it is not already running.
        if (_images.Count == 0)
        {
            _attenteDepuis = -1;
        }
        else if (_attenteDepuis < 0)
        {
            _attenteDepuis = maintenant;
        }
    }

    private void EvincerPlusAncienne()
    {
        var plusAncien = _images.Keys.First(); // clés triées
        Retirer(plusAncien);
        // Counts the evicted image and every missing number before it, so _prochaine 10 with
        // oldest 12 loses 3; the + 1L makes the sum a long.
        Perdre((int)Math.Min(int.MaxValue, plusAncien - _prochaine + 1L));
        _prochaine = plusAncien + 1;
        _attenteDepuis = -1;
    }

    private void Retirer(uint numero)
    {
        if (_images.Remove(numero, out var image))
        {
            _octets -= image.Reserve;
        }
    }

    private void Perdre(int n)
    {
        if (n <= 0)
        {
            return;
        }
        _trousEnCours += n;
        _nouveauxTrous += n;
        ImagesPerdues += n;
    }
}
