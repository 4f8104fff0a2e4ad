using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Security.Cryptography;
using RalneRo.Protocol.Decouverte;

namespace RalneRo.Controller.Core.Machines;

/// <summary>Un poste qui a repondu a la recherche sur le reseau local.</summary>
/// <param name="MachineId">Id du poste.</param>
/// <param name="Nom">Nom de machine.</param>
/// <param name="Os">OS detaille.</param>
/// <param name="Version">Version du produit.</param>
/// <param name="Adresse">Adresse IPv4 d'ou vient la reponse.</param>
public sealed record PosteDecouvert(string MachineId, string Nom, string Os, string Version, IPAddress Adresse);

/// <summary>
/// Recherche RalneRo sur le reseau local.
///
/// Diffusion : UDP broadcast <c>255.255.255.255:26996</c> + adresse de diffusion dirigee de chaque
/// interface. Seules les reponses valides portant le nonce de la recherche sont retenues.
/// </summary>
public static class RechercheReseauLocal
{
    public const int PostesMax = 256;
    public static readonly TimeSpan DureeParDefaut = TimeSpan.FromMilliseconds(1200);
    public static readonly TimeSpan IntervalleRenvoi = TimeSpan.FromMilliseconds(300);

    /// <summary>
    /// Destinations par defaut : la diffusion limitee (255.255.255.255) plus l'adresse de
    /// diffusion dirigee de chaque interface UP hors boucle locale, toutes sur <paramref name="port"/>.
    /// </summary>
    public static IReadOnlyList<IPEndPoint> DestinationsParDefaut(int port = DecouverteLocale.Port)
    {
        var diffusions = new HashSet<IPAddress> { IPAddress.Broadcast };
        try
        {
            foreach (var nic in NetworkInterface.GetAllNetworkInterfaces())
            {
                if (nic.OperationalStatus != OperationalStatus.Up ||
                    nic.NetworkInterfaceType == NetworkInterfaceType.Loopback) continue;
                foreach (var info in nic.GetIPProperties().UnicastAddresses)
                    if (DecouverteLocale.DiffusionDirigee(info.Address, info.PrefixLength) is { } d)
                        diffusions.Add(d);
            }
        }
        catch (Exception e) when (e is NetworkInformationException or PlatformNotSupportedException) { }

        return [.. diffusions.Select(a => new IPEndPoint(a, port))];
    }

    /// <summary>
    /// Diffuse la recherche a chaque destination par tour, <see cref="IntervalleRenvoi"/> entre deux tours
    /// (une perte UDP isolee ne doit pas faire conclure a une absence), et collecte les reponses valides
    /// jusqu'a liste pleine, duree ecoulee ou annulation. Un id n'est retenu qu'une fois : premier arrive gagne.
    /// </summary>
    /// <returns>Les postes trouves — peut etre vide.</returns>
    public static async Task<IReadOnlyList<PosteDecouvert>> RechercherAsync(
        IReadOnlyList<IPEndPoint>? destinations = null, TimeSpan? duree = null, CancellationToken ct = default)
    {
        destinations ??= DestinationsParDefaut();

        var nonce = BitConverter.ToUInt64(RandomNumberGenerator.GetBytes(8));
        var recherche = DecouverteLocale.EcrireRecherche(nonce);

        var postes = new List<PosteDecouvert>();
        var vus = new HashSet<string>(StringComparer.Ordinal);
        using var prise = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
        try
        {
            prise.EnableBroadcast = true;
            if (OperatingSystem.IsWindows())
                prise.IOControl(unchecked((int)0x9800000C), new byte[4], null); // SIO_UDP_CONNRESET : recvfrom tolere les emissions sur port bloque
            prise.Bind(new IPEndPoint(IPAddress.Any, 0));
        }
        catch (SocketException) { return postes; }

        using var limite = CancellationTokenSource.CreateLinkedTokenSource(ct);
        limite.CancelAfter(duree ?? DureeParDefaut);

        var envois = EnvoyerAsync(prise, recherche, destinations, limite.Token);

        var tampon = new byte[155];
        EndPoint quelconque = new IPEndPoint(IPAddress.Any, 0);
        while (postes.Count < PostesMax)
        {
            SocketReceiveFromResult r;
            try { r = await prise.ReceiveFromAsync(tampon, SocketFlags.None, quelconque, limite.Token).ConfigureAwait(false); }
            catch (OperationCanceledException) { break; }
            catch (SocketException) { continue; }

            var donnee = DecouverteLocale.LireReponse(tampon.AsSpan(0, r.ReceivedBytes));
            if (donnee is null || donnee.Value.nonce != nonce || donnee.Value.reponse is not { } rep) continue;
            if (r.RemoteEndPoint is not IPEndPoint source) continue;
            if (!vus.Add(rep.MachineId)) continue;

            postes.Add(new PosteDecouvert(rep.MachineId, rep.Nom, rep.Os, rep.Version, source.Address));
        }

        try { await envois.ConfigureAwait(false); } catch (OperationCanceledException) { }
        ct.ThrowIfCancellationRequested();
        return postes;
    }

    /// <summary>
    /// Envoie la recherche a <em>chaque</em> destination, en deux tours separes de
    /// <see cref="IntervalleRenvoi"/>. Une destination injoignable n'empeche pas les autres.
    /// </summary>
    private static async Task EnvoyerAsync(
        Socket prise, byte[] recherche, IReadOnlyList<IPEndPoint> destinations, CancellationToken ct)
    {
        for (var tour = 0; tour < 2; tour++)
        {
            if (tour > 0)
                await Task.Delay(IntervalleRenvoi, ct).ConfigureAwait(false);

            foreach (var destination in destinations)
            {
                try { await prise.SendToAsync(recherche, SocketFlags.None, destination, ct).ConfigureAwait(false); }
                catch (SocketException) { /* destination injoignable : les autres suffisent */ }
            }
        }
    }
}

/// <summary>
/// Selection de la liste affichee : machines visibles par droit (serveur) + postes trouves sur le
/// reseau local. Fonctions pures (sans reseau).
/// </summary>
public static class SelectionMachines
{
    /// <summary>
    /// Fusionne les postes trouves sur le reseau local avec les machines du serveur : une machine
    /// connue des deux est marquee <c>MemeReseau</c> avec son adresse locale, un poste inconnu du
    /// serveur est ajoute. Le poste <paramref name="idPropre"/> est ignore.
    /// </summary>
    public static IReadOnlyList<ProfilMachine> FusionnerLocaux(
        IReadOnlyList<ProfilMachine> machinesServeur, IReadOnlyList<PosteDecouvert> locaux, string idPropre)
    {
        if (locaux.Count == 0) return machinesServeur;

        var connuParServeur = new Dictionary<string, PosteDecouvert>(StringComparer.Ordinal);
        foreach (var p in locaux)
            if (p.MachineId != idPropre) connuParServeur.TryAdd(p.MachineId, p);

        var machines = new List<ProfilMachine>(machinesServeur.Count + connuParServeur.Count);
        foreach (var machine in machinesServeur)
        {
            if (connuParServeur.Remove(machine.MachineId, out var p))
                machines.Add(machine with
                {
                    Name = string.IsNullOrWhiteSpace(machine.Name) ? p.Nom : machine.Name,
                    Os = string.IsNullOrWhiteSpace(machine.Os) ? p.Os : machine.Os,
                    MemeReseau = true, AdresseLocale = p.Adresse.ToString(),
                });
            else
                machines.Add(machine);
        }

        foreach (var p in locaux)
        {
            if (!connuParServeur.Remove(p.MachineId)) continue;
            machines.Add(new ProfilMachine(p.MachineId, p.Nom, p.Version, p.Os, true, 0, 0, null, null, null)
            {
                MemeReseau = true, AdresseLocale = p.Adresse.ToString(),
            });
        }

        return machines;
    }

    /// <summary>
    /// Retient les machines du serveur qui sont sur le meme reseau ou memorisees, et liste (triees)
    /// les ids memorises que le serveur ne connait pas.
    /// </summary>
    public static (IReadOnlyList<ProfilMachine> Accessibles, IReadOnlyList<string> MemoInconnus) Choisir(
        IEnumerable<ProfilMachine> machinesServeur, IEnumerable<string> idsMemorises)
    {
        var memo = new HashSet<string>(idsMemorises, StringComparer.Ordinal);
        var accessibles = new List<ProfilMachine>();
        var connus = new HashSet<string>(StringComparer.Ordinal);
        foreach (var m in machinesServeur)
        {
            connus.Add(m.MachineId);
            if (m.MemeReseau || memo.Contains(m.MachineId)) accessibles.Add(m);
        }

        IReadOnlyList<string> inconnus = [.. memo.Where(id => !connus.Contains(id)).Order(StringComparer.Ordinal)];
        return (accessibles, inconnus);
    }
}
