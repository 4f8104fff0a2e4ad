/*
 * Measures the round-trip latency of each relay entry it is given, all entries concurrently. For
 * an entry with a valid URL and a UDP port, it resolves the host, sends several echo datagrams
 * with random nonces through a fresh socket, matches replies by nonce until every echo returns or
 * the UDP delay expires, and keeps the median. With no port, or no reply, it falls back to two GET
 * /ready requests and times only the second. The socket factory, HTTP client, resolver and clock
 * are injected, so tests control the network and time.
 */
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Security.Cryptography;
using RalneRo.Protocol.Transport;

namespace RalneRo.Protocol.Relais;

// SondeRelais.cs — Sonde de latence des relais.
//
// Ne mesure que les entrées de la liste serveur que l'appelant lui passe.

/// <summary>Options de sonde, tout configurable pour les tests.</summary>
public sealed record OptionsSonde
{
    /// <summary>
    /// Number of echo datagrams sent per relay; the constructor rejects any value outside 1 to 16.
    /// </summary>
    public int Echos { get; init; } = 3;

    /// <summary>
    /// Applied twice, once to name resolution and once to the receive window, so the UDP phase can
    /// last up to twice this value.
    /// </summary>
    public TimeSpan DelaiUdp { get; init; } = TimeSpan.FromSeconds(1);

    /// <summary>
    /// A single budget covering both GET /ready requests together.
    /// </summary>
    public TimeSpan DelaiHttps { get; init; } = TimeSpan.FromSeconds(3);
}

/// <summary>
/// Mesure la latence de chaque relais de la liste serveur, en parallèle.
/// N'expose aucune adresse locale. N'écrit aucun fichier d'état — les appelants
/// typés ont les chemins, la politique de conservation et les invariants de capacité.
/// </summary>
public sealed class SondeRelais
{
    /// <summary>Chemin <c>GET /ready</c>.</summary>
    public const string CheminReady = "/ready";

    private readonly Func<AddressFamily, IPriseSonde> _fabriquePrise;
    private readonly IClientSondeHttp _http;
    private readonly Func<string, CancellationToken, Task<IPAddress[]>> _resoudre;
    private readonly TimeProvider _horloge;
    private readonly OptionsSonde _options;

    public SondeRelais(
        Func<AddressFamily, IPriseSonde> fabriquePrise,
        IClientSondeHttp http,
        Func<string, CancellationToken, Task<IPAddress[]>>? resoudre = null,
        TimeProvider? horloge = null,
        OptionsSonde? options = null)
    {
        _fabriquePrise = fabriquePrise ?? throw new ArgumentNullException(nameof(fabriquePrise));
        _http = http ?? throw new ArgumentNullException(nameof(http));
        // Without an injected resolver, system DNS is used.
        _resoudre = resoudre ?? ((hote, ct) => Dns.GetHostAddressesAsync(hote, ct));
        _horloge = horloge ?? TimeProvider.System;
        _options = options ?? new OptionsSonde();
        if (_options.Echos is < 1 or > 16)
        {
            throw new ArgumentOutOfRangeException(nameof(options), "De 1 à 16 échos.");
        }
    }

    /// <summary>Mesure tous les relais de la liste, en parallèle.</summary>
    public async Task<IReadOnlyList<MesureLatence>> MesurerAsync(
        IEnumerable<EntreeListeRelais> relais,
        CancellationToken annulation)
    {
        ArgumentNullException.ThrowIfNull(relais);
        // Task.WhenAll keeps input order, so result i belongs to relay i. Only cancellation by the
        // caller escapes the per-relay measures.
        return await Task.WhenAll(relais.Select(r => MesurerAsync(r, annulation)))
            .ConfigureAwait(false);
    }

    /// <summary>
    /// Mesure d'un relais : UDP <c>/echo</c> d'abord (échos → médiane), puis HTTPS /ready en
    /// repli s'il n'y a ni port (hôte sans canal UDP) ni écho (port muet,
    /// « UDP étranglé »). Un hôte injoignable résout sans jamais lever.
    /// </summary>
    public async Task<MesureLatence> MesurerAsync(EntreeListeRelais relais, CancellationToken annulation)
    {
        ArgumentNullException.ThrowIfNull(relais);
        // An invalid URL yields Aucune without any network traffic.
        if (!ListeRelais.UrlValide(relais.Url))
        {
            return new MesureLatence(relais.Url, null, MethodeSonde.Aucune);
        }

        var adresse = new Uri(relais.Url);
        // A missing or out-of-range port, such as 0 or 70000, skips UDP and goes straight to
        // HTTPS.
        if (relais.Udp is { } port and >= 1 and <= 65535)
        {
            var rttUdp = await MesurerUdpAsync(adresse.IdnHost, port, annulation).ConfigureAwait(false);
            if (rttUdp is { } ms)
            {
                return new MesureLatence(relais.Url, ms, MethodeSonde.Udp);
            }
        }
        var rtt = await MesurerHttpsAsync(adresse, annulation).ConfigureAwait(false);
        return rtt is { } r ? new MesureLatence(relais.Url, r, MethodeSonde.Https) : new MesureLatence(relais.Url, null, MethodeSonde.Aucune);
    }

    /// <summary>Vecteur d'aptitude uniquement à partir des mesures réussies.</summary>
    public static IReadOnlyDictionary<string, double> EnVecteur(IEnumerable<MesureLatence> mesures)
    {
        ArgumentNullException.ThrowIfNull(mesures);
        var vecteur = new Dictionary<string, double>(StringComparer.Ordinal);
        foreach (var mesure in mesures)
        {
            // Entries with no RTT, or whose key is null or empty, are dropped. When two measures
            // share a key, the last one wins.
            if (mesure.RttMs is { } rtt && ListeRelais.Cle(mesure.Url) is { Length: > 0 } cle)
            {
                vecteur[cle] = rtt;
            }
        }
        return vecteur;
    }

    // Médiane de la série : nombre pair de valeurs → moyenne des deux centrales.
    public static double? Mediane(IEnumerable<double> valeurs)
    {
        ArgumentNullException.ThrowIfNull(valeurs);
        var serie = valeurs.Order().ToArray();
        if (serie.Length == 0)
        {
            return null;
        }
        // Example: [10, 20, 30] gives centre 1, so the result is 20. [10, 20, 30, 40] gives centre
        // 2, so the result is (20 + 30) / 2 = 25.
        var centre = serie.Length / 2;
        return serie.Length % 2 == 1 ? serie[centre] : (serie[centre - 1] + serie[centre]) / 2;
    }

    private async Task<double?> MesurerUdpAsync(string hote, int port, CancellationToken annulation)
    {
        IPAddress? adresse;
        try
        {
            // Resolution has its own timeout. A resolver error or timeout returns null so the
            // caller falls back to HTTPS, while cancellation by the caller still propagates.
            using var delaiNom = new CancellationTokenSource(_options.DelaiUdp, _horloge);
            using var lieNom = CancellationTokenSource.CreateLinkedTokenSource(annulation, delaiNom.Token);
            var adresses = await _resoudre(hote, lieNom.Token).ConfigureAwait(false);
            // The first IPv4 address is preferred, then the first IPv6 one. If neither exists, the
            // result is null and HTTPS is tried.
            adresse = adresses.FirstOrDefault(a => a.AddressFamily == AddressFamily.InterNetwork)
                ?? adresses.FirstOrDefault(a => a.AddressFamily == AddressFamily.InterNetworkV6);
        }
        catch (Exception e) when (e is SocketException or ArgumentException
            || (e is OperationCanceledException && !annulation.IsCancellationRequested))
        {
            return null;
        }

        if (adresse is null)
        {
            return null;
        }

        // The same normalisation is applied to the destination and to each sender, so that the
        // Equals check below compares like with like.
        var destination = DatagrammesServeur.Normaliser(new IPEndPoint(adresse, port));
        var n = _options.Echos;
        var nonces = new byte[n][];
        var departs = new long[n];
        var rtts = new List<double>(n);
        using var prise = _fabriquePrise(destination.AddressFamily);

        for (var i = 0; i < n; i++)
        {
            // A fresh random nonce per echo lets each reply be tied back to its own send
            // timestamp.
            nonces[i] = RandomNumberGenerator.GetBytes(DatagrammesServeur.TailleNonce);
            departs[i] = _horloge.GetTimestamp();
            prise.Envoyer(DatagrammesServeur.EncoderDemandeEcho(nonces[i]), destination);
        }

        var recus = new bool[n];
        var tampon = new byte[DatagrammesServeur.TailleMax];
        // The receive window starts only after every echo has been sent.
        using var delai = new CancellationTokenSource(_options.DelaiUdp, _horloge);
        using var lie = CancellationTokenSource.CreateLinkedTokenSource(annulation, delai.Token);
        try
        {
            // Leaves early once every echo has answered, and otherwise waits until the delay
            // cancels the receive.
            while (rtts.Count < n)
            {
                var (taille, expediteur) = await prise.RecevoirAsync(tampon, lie.Token).ConfigureAwait(false);
                var arrivee = _horloge.GetTimestamp();
                // Datagrams from any other endpoint are ignored and do not count toward the
                // echoes.
                if (!DatagrammesServeur.Normaliser(expediteur).Equals(destination))
                {
                    continue;
                }
                if (IndiceEcho(tampon.AsSpan(0, taille), nonces, recus) is { } indice)
                {
                    // Marking the echo as received makes a duplicate reply with the same nonce
                    // match nothing afterwards.
                    recus[indice] = true;
                    rtts.Add(_horloge.GetElapsedTime(departs[indice], arrivee).TotalMilliseconds);
                }
            }
        }
        catch (OperationCanceledException) when (!annulation.IsCancellationRequested)
        {
            // Délai écoulé : les échos reçus suffisent.
        }
        catch (SocketException)
        {
            // Prise en échec : les échos reçus suffisent.
        }

        // Median of the replies that did arrive. For example, 2 of 3 replies at 12 and 18 ms give
        // 15. No reply gives null, which triggers the HTTPS fallback.
        return Mediane(rtts);
    }

    /// <summary>
    /// Returns the first unanswered echo whose nonce matches. It returns null for a datagram that
    /// is not an echo reply, or for an unknown or already-answered nonce.
    /// </summary>
    private static int? IndiceEcho(ReadOnlySpan<byte> datagramme, byte[][] nonces, bool[] recus)
    {
        if (!DatagrammesServeur.TryLireReponseEcho(datagramme, out var nonce, out _))
        {
            return null;
        }
        for (var i = 0; i < nonces.Length; i++)
        {
            if (!recus[i] && nonce.SequenceEqual(nonces[i]))
            {
                return i;
            }
        }
        return null;
    }

    private async Task<double?> MesurerHttpsAsync(Uri relais, CancellationToken annulation)
    {
        // One timeout spans both requests, so a slow first GET leaves less time for the measured
        // one.
        using var delai = new CancellationTokenSource(_options.DelaiHttps, _horloge);
        using var lie = CancellationTokenSource.CreateLinkedTokenSource(annulation, delai.Token);
        // CheminReady is an absolute path, so it replaces any path already in the relay URL.
        var ready = new Uri(relais, CheminReady);
        try
        {
            // Premier GET : établit la connexion, non mesuré.
            if (!await _http.GetAsync(ready, lie.Token).ConfigureAwait(false))
            {
                return null;
            }
            // The clock starts after the first GET so that connection setup is excluded;
            // ClientSondeHttp reuses its single connection for the second request.
            var depart = _horloge.GetTimestamp();
            if (!await _http.GetAsync(ready, lie.Token).ConfigureAwait(false))
            {
                return null;
            }
            return _horloge.GetElapsedTime(depart).TotalMilliseconds;
        }
        catch (OperationCanceledException) when (!annulation.IsCancellationRequested)
        {
            // A timeout counts as an unreachable relay, while cancellation by the caller
            // propagates.
            return null;
        }
        catch (Exception e) when (e is HttpRequestException or SocketException or IOException)
        {
            // Network or I/O errors also resolve to null instead of throwing.
            return null;
        }
    }
}
