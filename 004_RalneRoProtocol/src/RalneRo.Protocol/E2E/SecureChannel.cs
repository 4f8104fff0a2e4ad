using System.Buffers.Binary;
using System.Security.Cryptography;

namespace RalneRo.Protocol.E2E;

/// <summary>
/// Canal chiffré de bout en bout ouvert par <see cref="E2EHandshake.OpenChannel"/> : AES-GCM,
/// une clé par sens, un compteur par flux.
/// <para>
/// Enveloppe : 12 octets d'en-tête clair, qui servent de nonce AES-GCM, puis le chiffré et
/// l'étiquette de 16 octets (28 octets de surcoût). En-tête : marqueur 0x45, sens
/// (1 = contrôleur vers agent, 2 = agent vers contrôleur), flux (<see cref="FluxE2E"/>, lu à
/// l'octet 2 par le transport), 0, compteur du flux sur 8 octets little-endian.
/// </para>
/// </summary>
public sealed class SecureChannel : IDisposable
{
    /// <summary>En-tête clair, qui est aussi le nonce.</summary>
    public const int EnTeteBytes = 12;
    /// <summary>Étiquette AES-GCM.</summary>
    public const int TagBytes = 16;
    /// <summary>Surcoût d'une enveloppe : en-tête + étiquette.</summary>
    public const int SurcoutBytes = EnTeteBytes + TagBytes;
    /// <summary>Octet 0 de l'en-tête.</summary>
    public const byte Marqueur = 0x45;

    private const int NombreFlux = (int)FluxE2E.Salon + 1;

    private readonly AesGcm _envoi, _reception;
    private readonly byte _sensEnvoi, _sensReception;
    // Prochain compteur à émettre et prochain attendu, par flux.
    private readonly ulong[] _compteursEnvoi = new ulong[NombreFlux];
    private readonly ulong[] _attendus = new ulong[NombreFlux];
    private bool _dispose;

    public SecureChannel(byte[] keyControllerToAgent, byte[] keyAgentToController, SecureChannelRole role)
    {
        ArgumentNullException.ThrowIfNull(keyControllerToAgent);
        ArgumentNullException.ThrowIfNull(keyAgentToController);
        bool controleur = role == SecureChannelRole.Controller;
        _envoi = new AesGcm(controleur ? keyControllerToAgent : keyAgentToController, TagBytes);
        _reception = new AesGcm(controleur ? keyAgentToController : keyControllerToAgent, TagBytes);
        _sensEnvoi = controleur ? (byte)1 : (byte)2;
        _sensReception = controleur ? (byte)2 : (byte)1;
    }

    /// <summary>Flux principal : entrées, images, messages d'écran.</summary>
    public byte[] Encrypt(byte[] clair) => Chiffrer(FluxE2E.Principal, clair);
    public byte[] EncryptAudio(byte[] clair) => Chiffrer(FluxE2E.Audio, clair);
    public byte[] EncryptPressePapiers(byte[] clair) => Chiffrer(FluxE2E.PressePapiers, clair);
    public byte[] EncryptTunnel(byte[] clair) => Chiffrer(FluxE2E.Tunnels, clair);
    public byte[] EncryptTunnelDatagramme(byte[] clair) => Chiffrer(FluxE2E.TunnelsDatagrammes, clair);
    public byte[] EncryptManette(byte[] clair) => Chiffrer(FluxE2E.Manette, clair);
    public byte[] EncryptMicro(byte[] clair) => Chiffrer(FluxE2E.Micro, clair);
    public byte[] EncryptMesure(byte[] clair) => Chiffrer(FluxE2E.Mesure, clair);
    public byte[] EncryptSalon(byte[] clair) => Chiffrer(FluxE2E.Salon, clair);

    private byte[] Chiffrer(FluxE2E flux, byte[] clair)
    {
        ArgumentNullException.ThrowIfNull(clair);
        var paquet = new byte[SurcoutBytes + clair.Length];
        lock (_envoi)
        {
            ObjectDisposedException.ThrowIf(_dispose, this);
            ulong compteur = _compteursEnvoi[(int)flux];
            if (compteur == ulong.MaxValue)
                throw new CryptographicException("Compteur E2E épuisé : renouveler le canal.");
            _compteursEnvoi[(int)flux] = compteur + 1;

            paquet[0] = Marqueur;
            paquet[1] = _sensEnvoi;
            paquet[2] = (byte)flux;
            BinaryPrimitives.WriteUInt64LittleEndian(paquet.AsSpan(4), compteur);
            _envoi.Encrypt(paquet.AsSpan(0, EnTeteBytes), clair,
                paquet.AsSpan(EnTeteBytes, clair.Length), paquet.AsSpan(EnTeteBytes + clair.Length));
        }
        return paquet;
    }

    /// <summary>
    /// Déchiffre une enveloppe du pair. <paramref name="flux"/> reçoit son flux et
    /// <paramref name="perdues"/> le nombre de compteurs sautés sur ce flux depuis la précédente.
    /// </summary>
    /// <exception cref="E2ECompteurAncienException">Compteur déjà vu ou en arrière sur ce flux.</exception>
    /// <exception cref="CryptographicException">Enveloppe mal formée ou étiquette fausse.</exception>
    public byte[] Decrypt(byte[] packet, ref int perdues, ref FluxE2E flux)
    {
        ArgumentNullException.ThrowIfNull(packet);
        if (packet.Length < SurcoutBytes || packet[0] != Marqueur || packet[1] != _sensReception
            || packet[2] >= NombreFlux || packet[3] != 0)
            throw new CryptographicException("Enveloppe E2E invalide.");

        int indice = packet[2];
        ulong compteur = BinaryPrimitives.ReadUInt64LittleEndian(packet.AsSpan(4));
        var clair = new byte[packet.Length - SurcoutBytes];
        lock (_reception)
        {
            ObjectDisposedException.ThrowIf(_dispose, this);
            _reception.Decrypt(packet.AsSpan(0, EnTeteBytes), packet.AsSpan(EnTeteBytes, clair.Length),
                packet.AsSpan(packet.Length - TagBytes), clair);

            // Compteur vérifié après l'étiquette : seul un paquet authentique fait avancer le flux.
            if (compteur < _attendus[indice])
                throw new E2ECompteurAncienException();
            perdues = (int)Math.Min(compteur - _attendus[indice], int.MaxValue);
            _attendus[indice] = compteur + 1;
        }
        flux = (FluxE2E)indice;
        return clair;
    }

    public void Dispose()
    {
        lock (_envoi)
        lock (_reception)
        {
            if (_dispose) return;
            _dispose = true;
            _envoi.Dispose();
            _reception.Dispose();
        }
    }
}
