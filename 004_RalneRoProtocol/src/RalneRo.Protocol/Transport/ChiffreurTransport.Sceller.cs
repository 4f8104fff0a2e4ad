using System.Security.Cryptography;

namespace RalneRo.Protocol.Transport;

public sealed partial class ChiffreurTransport
{
    /// <summary>
    /// Écrit dans <paramref name="destination"/> un datagramme chiffré complet : en-tête clair de
    /// 13 octets (données associées), corps chiffré par AES-GCM avec la clé d'envoi, étiquette de
    /// 16 octets.
    /// </summary>
    /// <returns>Longueur écrite : 29 + longueur du corps.</returns>
    public int Sceller(TypeDatagramme type, ReadOnlySpan<byte> corps, Span<byte> destination)
    {
        ObjectDisposedException.ThrowIf(_dispose, this);
        if (corps.IsEmpty || corps.Length > DatagrammeTransport.MaxCorpsBytes) throw new ArgumentException($"Corps de 1 à {DatagrammeTransport.MaxCorpsBytes} octets.", nameof(corps));
        if (_numeroSuivant == ulong.MaxValue) throw new CryptographicException("Numéros de paquet de transport épuisés : renouveler la connexion.");
        ulong numero = _numeroSuivant++;
        DatagrammeTransport.EcrireEnTete(destination, type, Connexion, numero);

        // Nonce dérivé du sens d'envoi et du numéro, comme à l'ouverture.
        Span<byte> nonce = stackalloc byte[12];
        DatagrammeTransport.EcrireNonce(nonce, _sensEnvoi, numero);
        _envoi.Encrypt(nonce, corps, destination.Slice(DatagrammeTransport.EnTeteBytes, corps.Length), destination.Slice(DatagrammeTransport.EnTeteBytes + corps.Length, DatagrammeTransport.TagBytes), destination[..DatagrammeTransport.EnTeteBytes]);
        return DatagrammeTransport.SurcoutBytes + corps.Length;
    }
}
