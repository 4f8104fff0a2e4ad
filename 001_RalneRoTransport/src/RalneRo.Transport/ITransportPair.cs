namespace RalneRo.Transport;

using System.Net;
using System.Threading.Channels;

/// <summary>Raison de la fin d'une route.</summary>
public enum RaisonFinRoute { Silence, FermetureDistante, Saturation }

/// <summary>Voie de transport d'un message.</summary>
public enum VoieTransport : byte { Video, NonFiable, Fiable, Entrees }

/// <summary>Interface du transporteur.</summary>
public interface ITransportPair : IAsyncDisposable
{
    uint Connexion { get; }
    bool EstVivante { get; }
    event Action<int>? TrouVideo;
    event Action? RouteVivante;
    event Action<RaisonFinRoute>? RouteMorte;

    /// <summary>Débit de lissage du transporteur (réglable à chaud).</summary>
    long DebitLissage { get; set; }
    /// <summary>Règle le débit vidéo.</summary>
    void ReglerDebitVideo(long bitsParSeconde);

    /// <summary>
    /// The span lives only for the call, so an implementation that keeps the payload must copy it
    /// before returning.
    /// </summary>
    bool Envoyer(ReadOnlySpan<byte> charge, VoieTransport voie);

    /// <summary>
    /// One reader per VoieTransport value: the Video lane yields MessageVideo items, the other
    /// three yield raw byte arrays.
    /// </summary>
    ChannelReader<MessageVideo> ReceptionVideo { get; }
    ChannelReader<byte[]> ReceptionNonFiable { get; }
    ChannelReader<byte[]> ReceptionFiable { get; }
    ChannelReader<byte[]> ReceptionEntrees { get; }

    StatistiquesTransport Statistiques { get; }

    /// <summary>Dernier point distant dont un datagramme a été reçu.</summary>
    EndPoint? DernierPointRecu { get; }
}

/// <summary>Chemin d'envoi de datagrammes bas niveau.</summary>
public interface ICheminDatagrammes
{
    /// <summary>
    /// The span cannot be stored past this call; any queued send needs its own copy.
    /// </summary>
    void Envoyer(ReadOnlySpan<byte> datagramme);
}
