using System;
using Microsoft.Extensions.Logging;

namespace RalneRo.Host.Session.Interface;

/// <summary>
/// Paramètres du serveur de l'interface utilisateur locale.
/// </summary>
internal sealed record OptionsServeurInterface
{
    /// <summary>
    /// Options par défaut du serveur de session interface.
    /// </summary>
    public static OptionsServeurInterface ParDefaut { get; } = new();

    /// <summary>
    /// Defaults are set here because object initializers and with-expressions run after the
    /// constructor, so any init value still overrides them.
    /// </summary>
    public OptionsServeurInterface()
    {
        VerifierIdentite = true;
        // At 250 ms, pushes are capped at four per second.
        IntervalleNotifications = TimeSpan.FromMilliseconds(250);
        // A missed notification leaves stale state for at most about 5 seconds.
        RelectureEtat = TimeSpan.FromSeconds(5);
        DelaiBonjour = TimeSpan.FromSeconds(10);
        // A ninth simultaneous client is refused.
        ClientsMax = 8;
    }

    /// <summary>
    /// Nom du tuyau nommé (Windows) ou du fichier socket (Unix).
    /// </summary>
    public string NomTuyau { get; init; }

    /// <summary>
    /// Refuse tout client dont l'identité OS ne matche pas le propriétaire
    /// de la session même. Recommandé : toujours à <c>true</c> hors tests.
    /// </summary>
    public bool VerifierIdentite { get; init; }

    /// <summary>
    /// Intervalle minimum entre deux notifications push consécutives,
    /// anti-tempête : agrège les rafales de changements d'état.
    /// </summary>
    public TimeSpan IntervalleNotifications { get; init; }

    /// <summary>
    /// Relecture de l'état de base même sans notification du centre —
    /// filet de sécurité contre une notification manquée.
    /// </summary>
    public TimeSpan RelectureEtat { get; init; }

    /// <summary>
    /// Délai maximal pour recevoir la trame bonjour d'un client.
    /// </summary>
    public TimeSpan DelaiBonjour { get; init; }

    /// <summary>
    /// Nombre maximal de clients actifs simultanément.
    /// Au-delà, les nouvelles connexions sont refusées proprement.
    /// </summary>
    public int ClientsMax { get; init; }

    /// <summary>
    /// Journal de diagnostic du serveur.
    /// </summary>
    public ILogger? Journal { get; init; }
}
