using System.Buffers.Binary;
using System.Security.Cryptography;
using RalneRo.Protocol.E2E;

namespace RalneRo.Protocol.Transport;

public sealed partial class ChiffreurTransport : IDisposable
{
    /// <summary>Nombre maximal d'instances AES déchiffrant en parallèle un même sens de flux.</summary>
    public const int MaxOuvreursParalleles = 8;
    private readonly AesGcm _envoi, _reception;
    private readonly byte _sensEnvoi, _sensReception;
    private readonly FenetreAntiRejeu _fenetre, _fenetreClaire;
    private readonly byte[] _cleReception;
    private readonly AesGcm?[] _receptionsParalleles = new AesGcm?[MaxOuvreursParalleles];
    private ulong _numeroSuivant;
    private volatile bool _dispose;

    public ChiffreurTransport(ClesTransport cles, SecureChannelRole role, uint connexion, int tailleFenetreAntiRejeu = 1024)
    {
        ArgumentNullException.ThrowIfNull(cles);
        if (cles.ControleurVersAgent.Length != 32 || cles.AgentVersControleur.Length != 32)
            throw new ArgumentException("Les clés de transport font 32 octets.", nameof(cles));
        bool controleur = role == SecureChannelRole.Controller;
        _envoi = new AesGcm(controleur ? cles.ControleurVersAgent : cles.AgentVersControleur, DatagrammeTransport.TagBytes);
        _cleReception = (byte[])(controleur ? cles.AgentVersControleur : cles.ControleurVersAgent).Clone();
        _reception = new AesGcm(_cleReception, DatagrammeTransport.TagBytes);
        _sensEnvoi = controleur ? DatagrammeTransport.NonceSensControleurVersAgent : DatagrammeTransport.NonceSensAgentVersControleur;
        _sensReception = controleur ? DatagrammeTransport.NonceSensAgentVersControleur : DatagrammeTransport.NonceSensControleurVersAgent;
        _fenetre = new FenetreAntiRejeu(tailleFenetreAntiRejeu);
        _fenetreClaire = new FenetreAntiRejeu(tailleFenetreAntiRejeu);
        Connexion = connexion;
        Role = role;
    }
    public uint Connexion { get; }
    public SecureChannelRole Role { get; }
    public ulong NumeroSuivant => _numeroSuivant;
    public ulong PlusHautRecu => _fenetre.PlusHaut;
    public ulong PlusHautRecuClair => _fenetreClaire.PlusHaut;

    /// <summary>Écrit un <see cref="TypeDatagramme.VideoClaire"/> complet dans <paramref name="destination"/>, sans chiffrement AEAD.</summary>
    /// <remarks>
    /// Encadrement seul, pas de chiffrement AEAD : le corps est copié tel quel après l'en-tête,
    /// ce qui décharge les fragments vidéo du coût AES-GCM.
    /// </remarks>
    public int EcrireClair(ReadOnlySpan<byte> corps, Span<byte> destination)
    {
        ObjectDisposedException.ThrowIf(_dispose, this);
        if (corps.Length <= CorpsTransport.EnTeteFragmentBytes || corps.Length > 1171) throw new ArgumentException($"Corps de fragment de {CorpsTransport.EnTeteFragmentBytes + 1} à 1171 octets.", nameof(corps));
        if (_numeroSuivant == ulong.MaxValue) throw new CryptographicException("Numéros de paquet de transport épuisés : renouveler la connexion.");
        ulong numero = _numeroSuivant++;
        DatagrammeTransport.EcrireEnTete(destination, TypeDatagramme.VideoClaire, Connexion, numero);
        corps.CopyTo(destination[DatagrammeTransport.EnTeteBytes..]);
        return DatagrammeTransport.EnTeteBytes + corps.Length;
    }

    /// <summary>Décode un <see cref="TypeDatagramme.VideoClaire"/> reçu, ou <see langword="false"/> s'il n'en est pas un valide.</summary>
    public bool TryLireClair(ReadOnlySpan<byte> datagramme, Span<byte> corps, out int longueurCorps, out ulong numero)
    {
        longueurCorps = 0; numero = 0;
        if (_dispose || datagramme.Length < DatagrammeTransport.MinVideoClaireBytes || datagramme.Length > DatagrammeTransport.MaxVideoClaireBytes || !DatagrammeTransport.EstVideoClaire(datagramme[0]) || BinaryPrimitives.ReadUInt32LittleEndian(datagramme[1..]) != Connexion) return false;
        int longueur = datagramme.Length - DatagrammeTransport.EnTeteBytes;
        if (corps.Length < longueur) return false;
        numero = BinaryPrimitives.ReadUInt64LittleEndian(datagramme[5..]);
        datagramme[DatagrammeTransport.EnTeteBytes..].CopyTo(corps);
        longueurCorps = longueur;
        return true;
    }

    /// <summary>Marque <paramref name="numero"/> comme déjà traité sur le canal <see cref="TypeDatagramme.VideoClaire"/>, s'il est encore recevable.</summary>
    public bool AccepterClair(ulong numero)
    {
        if (_dispose || numero > _fenetre.PlusHaut + VideoEnClair.EcartMaxNumeroClair || !_fenetreClaire.EstAcceptable(numero)) return false;
        _fenetreClaire.Marquer(numero);
        return true;
    }

    public byte[] Sceller(TypeDatagramme type, ReadOnlySpan<byte> corps)
    {
        var destination = new byte[DatagrammeTransport.SurcoutBytes + corps.Length];
        Sceller(type, corps, destination);
        return destination;
    }
    public bool TryOuvrir(ReadOnlySpan<byte> datagramme, Span<byte> corps, out TypeDatagramme type, out int longueurCorps, out ulong numero)
    {
        if (!TryLireEnTete(datagramme, corps, out type, out longueurCorps, out numero)
            || !_fenetre.EstAcceptable(numero)
            || !Dechiffrer(_reception, datagramme, corps, longueurCorps, numero))
        {
            type = 0; longueurCorps = 0; return false;
        }

        _fenetre.Marquer(numero);
        return true;
    }

    /// <summary>
    /// Déchiffre avec l'instance d'<paramref name="ouvreur"/> propre à ce slot, sans fenêtre
    /// d'anti-rejeu. Prévu pour plusieurs tâches de réception en parallèle, à raison d'un
    /// slot distinct par tâche. Aucun état mutable partagé : <see cref="_fenetre"/> reste
    /// confiée à <see cref="Accepter"/> et <see cref="TryOuvrir"/>.
    /// </summary>
    public bool TryDechiffrer(int ouvreur, ReadOnlySpan<byte> datagramme, Span<byte> corps, out TypeDatagramme type, out int longueurCorps, out ulong numero)
    {
        if ((uint)ouvreur >= MaxOuvreursParalleles) throw new ArgumentOutOfRangeException(nameof(ouvreur));
        if (!TryLireEnTete(datagramme, corps, out type, out longueurCorps, out numero))
        {
            return false;
        }

        try
        {
            AesGcm aes = _receptionsParalleles[ouvreur] ??= new AesGcm(_cleReception, DatagrammeTransport.TagBytes);
            if (!_dispose && Dechiffrer(aes, datagramme, corps, longueurCorps, numero))
            {
                return true;
            }
        }
        catch (ObjectDisposedException)
        {
            // « Dispose » venu d'une autre tâche : traité comme un échec d'authentification.
        }

        type = 0; longueurCorps = 0; return false;
    }

    /// <summary>Marque <paramref name="numero"/> comme reçu dans la fenêtre glissante, s'il est encore recevable.</summary>
    public bool Accepter(ulong numero)
    {
        if (_dispose || !_fenetre.EstAcceptable(numero)) return false;
        _fenetre.Marquer(numero);
        return true;
    }

    private bool TryLireEnTete(ReadOnlySpan<byte> datagramme, Span<byte> corps, out TypeDatagramme type, out int longueurCorps, out ulong numero)
    {
        type = 0; longueurCorps = 0; numero = 0;
        if (_dispose || datagramme.Length <= DatagrammeTransport.SurcoutBytes || datagramme.Length > DatagrammeTransport.MaxDatagramBytes
            || !DatagrammeTransport.EstTypeConnu(datagramme[0])
            || BinaryPrimitives.ReadUInt32LittleEndian(datagramme[1..]) != Connexion)
        {
            return false;
        }

        int longueur = datagramme.Length - DatagrammeTransport.SurcoutBytes;
        if (corps.Length < longueur)
        {
            return false;
        }

        numero = BinaryPrimitives.ReadUInt64LittleEndian(datagramme[5..]);
        type = (TypeDatagramme)datagramme[0];
        longueurCorps = longueur;
        return true;
    }

    private bool Dechiffrer(AesGcm aes, ReadOnlySpan<byte> datagramme, Span<byte> corps, int longueur, ulong numero)
    {
        // Le nonce est dérivé du sens de réception et du numéro de paquet : seul le numéro
        // est transmis dans le datagramme.
        Span<byte> nonce = stackalloc byte[12];
        DatagrammeTransport.EcrireNonce(nonce, _sensReception, numero);
        try
        {
            aes.Decrypt(nonce, datagramme.Slice(DatagrammeTransport.EnTeteBytes, longueur), datagramme[^DatagrammeTransport.TagBytes..], corps[..longueur], datagramme[..DatagrammeTransport.EnTeteBytes]);
            return true;
        }
        catch (CryptographicException)
        {
            corps[..longueur].Clear();
            return false;
        }
    }

    public void Dispose()
    {
        if (_dispose) return;
        _dispose = true;
        _envoi.Dispose();
        _reception.Dispose();
        foreach (AesGcm? aes in _receptionsParalleles) aes?.Dispose();
        CryptographicOperations.ZeroMemory(_cleReception);
    }
}
