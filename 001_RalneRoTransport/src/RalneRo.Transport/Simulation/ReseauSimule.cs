namespace RalneRo.Transport.Simulation;

using System.Net;
using System.Threading.Channels;

/// <summary>Réseau virtuel acheminant des datagrammes entre prises simulées avec perte, latence et ordre variables.</summary>
/// <param name="graine">Graine du générateur de hasard (reproductibilité).</param>
public sealed class ReseauSimule(int graine = 12345)
{
    /// <summary>
    /// A single generator drives loss, duplication and delay, so results repeat only if calls
    /// happen in the same order.
    /// </summary>
    private readonly Random _aleatoire = new(graine);
    private readonly Dictionary<EndPoint, PriseSimulee> _prises = [];
    private readonly object _verrou = new();

    /// <summary>Probabilité qu'un datagramme soit perdu.</summary>
    public double Perte { get; set; }

    /// <summary>Probabilité qu'un datagramme soit dupliqué.</summary>
    public double Duplication { get; set; }

    /// <summary>Probabilité qu'un datagramme soit retardé (désordre).</summary>
    public double Desordre { get; set; }

    /// <summary>Retard maximal ajouté à un datagramme en cas de désordre.</summary>
    public TimeSpan RetardDesordre { get; set; } = TimeSpan.FromMilliseconds(15);

    /// <summary>Latence aller des datagrammes.</summary>
    public TimeSpan Latence { get; set; }

    /// <summary>Nombre de datagrammes acheminés.</summary>
    public long Achemines { get; private set; }

    /// <summary>Intercepteur de datagrammes appliqué à l'acheminement : retourne null pour l'abandonner, ou les octets à acheminer réellement.</summary>
    public Func<byte[], EndPoint, EndPoint, byte[]>? Intercepteur { get; set; }

    /// <summary>Crée une prise simulée à l'adresse indiquée.</summary>
    /// <param name="adresse">Adresse de la prise.</param>
    /// <param name="capacite">Capacité du canal de réception.</param>
    public PriseSimulee CreerPrise(EndPoint adresse, int capacite = 8192)
    {
        PriseSimulee prise = new(this, adresse, capacite);
        lock (_verrou)
        {
            // Dictionary.Add throws if this address is already registered.
            _prises.Add(adresse, prise);
        }

        return prise;
    }

    internal void Retirer(PriseSimulee prise)
    {
        lock (_verrou)
        {
            _prises.Remove(prise.Adresse);
        }
    }

    internal void Acheminer(ReadOnlySpan<byte> datagramme, EndPoint origine, EndPoint destination)
    {
        // The span cannot outlive the call, and delayed deliveries and the interceptor need bytes
        // they own.
        byte[] copie = datagramme.ToArray();
        // The interceptor runs outside the lock and before loss, so it sees datagrams that are
        // later lost or have no destination.
        if (Intercepteur is { } intercepteur)
        {
            copie = intercepteur(copie, origine, destination);
            if (copie is null)
            {
                return;
            }
        }

        PriseSimulee cible;
        int copies;
        TimeSpan[] delais;
        lock (_verrou)
        {
            // An unknown destination is dropped silently and uses no random draw, which shifts
            // every later draw.
            if (!_prises.TryGetValue(destination, out cible!) || _aleatoire.NextDouble() < Perte)
            {
                return;
            }

            // Both copies share one array, and each gets its own delay, so they can arrive in
            // either order.
            copies = _aleatoire.NextDouble() < Duplication ? 2 : 1;
            delais = new TimeSpan[copies];
            for (int i = 0; i < copies; i++)
            {
                // The delay is the latency plus, with probability Desordre, a uniform share of
                // RetardDesordre; for example, 15 ms × 0.4 adds 6 ms.
                delais[i] = Latence + (_aleatoire.NextDouble() < Desordre
                    ? RetardDesordre * _aleatoire.NextDouble()
                    : TimeSpan.Zero);
            }

            // Counts datagrams that survive loss, and a duplicated one counts once.
            Achemines++;
        }

        foreach (TimeSpan delai in delais)
        {
            // Zero delay delivers synchronously on the sender's thread.
            if (delai <= TimeSpan.Zero)
            {
                cible.Deposer(copie, origine);
            }
            else
            {
                // Delayed deliveries are not awaited and may land after Dispose, when TryWrite on
                // the completed channel simply fails.
                _ = Task.Delay(delai).ContinueWith(
                    _ => cible.Deposer(copie, origine),
                    TaskScheduler.Default);
            }
        }
    }
}

/// <summary>Prise du réseau simulé.</summary>
public sealed class PriseSimulee : IPrise, IDisposable
{
    private readonly ReseauSimule _reseau;
    private readonly Channel<(byte[] Donnees, EndPoint Origine)> _file;

    internal PriseSimulee(ReseauSimule reseau, EndPoint adresse, int capacite)
    {
        _reseau = reseau;
        Adresse = adresse;
        // DropWrite discards the incoming datagram when the queue is full, as a full socket buffer
        // would.
        _file = Channel.CreateBounded<(byte[], EndPoint)>(new BoundedChannelOptions(capacite)
        {
            FullMode = BoundedChannelFullMode.DropWrite,
        });
    }

    /// <summary>Adresse de la prise.</summary>
    public EndPoint Adresse { get; }

    /// <inheritdoc />
    public EndPoint PointLocal => Adresse;

    /// <inheritdoc />
    public void Envoyer(ReadOnlySpan<byte> datagramme, EndPoint destination)
    {
        _reseau.Acheminer(datagramme, Adresse, destination);
    }

    /// <inheritdoc />
    public async ValueTask<DatagrammeRecu> RecevoirAsync(
        Memory<byte> tampon, CancellationToken annulation)
    {
        (byte[] donnees, EndPoint origine) = await _file.Reader
            .ReadAsync(annulation).ConfigureAwait(false);
        // A datagram longer than the buffer is truncated, and the reported length is the truncated
        // one.
        int longueur = Math.Min(donnees.Length, tampon.Length);
        donnees.AsMemory(0, longueur).CopyTo(tampon);
        return new DatagrammeRecu(longueur, origine);
    }

    internal void Deposer(byte[] donnees, EndPoint origine)
    {
        _file.Writer.TryWrite((donnees, origine));
    }

    /// <inheritdoc />
    public void Dispose()
    {
        // Removal comes first so routing stops. Once the queue is drained, ReadAsync throws
        // ChannelClosedException.
        _reseau.Retirer(this);
        _ = _file.Writer.TryComplete();
    }
}
