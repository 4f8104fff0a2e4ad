/*
 * Reassembles fragmented messages from the unreliable lanes. A single-fragment message goes
 * straight to Sortie. Any other message is kept per number in a MessageEnCours until all of its
 * fragments arrive, and is then moved to Sortie. Memory is bounded by message count and by
 * reserved bytes, and the earliest-started message is evicted first. Entretien drops messages that
 * have been idle past the delay, and both evictions and these expiries add to Perdus.
 */
namespace RalneRo.Transport.Internes;

using RalneRo.Protocol.Transport;

/// <summary>Réassemblage des messages des voies non fiables : message complet livré, message
/// incomplet trop ancien abandonné.</summary>
internal sealed class ReassembleurNonFiable
{
    private readonly long _delai;
    private readonly Dictionary<uint, MessageEnCours> _messages = [];
    private readonly int _maxMessages;
    private readonly long _maxOctets;
    private readonly int _maxFragments;
    private long _octets;

    public List<byte[]> Sortie { get; } = [];

    public ReassembleurNonFiable(long delaiMicro, int maxMessages = 64, long maxOctets = 1_048_576)
    {
        _delai = delaiMicro;
        _maxMessages = maxMessages;
        _maxOctets = maxOctets;
        _maxFragments = CorpsTransport.MaxFragments(DatagrammeTransport.MaxMessageNonFiableBytes);
    }

    public long Perdus { get; private set; }

    public void Fragment(uint numero, ushort index, ushort compte, ReadOnlySpan<byte> donnees, long maintenant)
    {
        // A single-fragment message skips all bookkeeping and is copied out at once, whatever its
        // number or index.
        if (compte == 1)
        {
            Sortie.Add(donnees.ToArray()); // local
            return;
        }
        if (compte > _maxFragments)
        {
            return;
        }
        if (!_messages.TryGetValue(numero, out var message))
        {
            // The reserve assumes every fragment is full-size, so compte 3 reserves 3 ×
            // MaxDonneesFragment; _octets tracks these reserves, not the bytes actually received.
            var reserve = compte * (long)CorpsTransport.MaxDonneesFragment;
            while (_messages.Count > 0 && (_messages.Count >= _maxMessages || _octets + reserve > _maxOctets))
            {
                var ancien = _messages.MinBy(p => p.Value.PremierVu).Key;
                Retirer(ancien);
                Perdus++;
            }
            message = new MessageEnCours(compte, maintenant, reserve);
            _messages[numero] = message;
            _octets += reserve;
        }
        // A fragment whose count disagrees with the first fragment seen for this number is
        // ignored.
        if (message.Compte != compte)
        {
            return;
        }
        if (message.Ajouter(index, donnees, maintenant) && message.Complet is { } complet)
        {
            Sortie.Add(complet);
            Retirer(numero);
        }
    }

    public void Entretien(long maintenant)
    {
        if (_messages.Count == 0)
        {
            return;
        }
        // Keys are copied to a list first because Retirer modifies the dictionary being
        // enumerated.
        foreach (var numero in _messages.Where(p => maintenant - p.Value.DernierVu >= _delai).Select(p => p.Key).ToList())
        {
            Retirer(numero);
            Perdus++;
        }
    }

    private void Retirer(uint numero)
    {
        if (_messages.Remove(numero, out var message))
        {
            _octets -= message.Reserve;
        }
    }
}
