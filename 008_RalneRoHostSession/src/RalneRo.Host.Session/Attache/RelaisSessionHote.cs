using System.Globalization;

using RalneRo.Protocol.Relais;

namespace RalneRo.Host.Session.Attache;

/// <summary>Arbitre du relais d'une session hôte (§5.4) : ses mesures, l'attache soudée et les relevés du contrôleur (§5.5).</summary>
/// <param name="Liste">Liste signée de l'hôte, ou <c>null</c> s'il n'en a pas (service sans compte).</param>
/// <param name="RttsHote">Mesures de l'hôte ; vide s'il n'en a pas — le pool dynamique reste coupé.</param>
public sealed record ContexteRelaisSession(
    ContenuListeRelais? Liste,
    IReadOnlyDictionary<string, double> RttsHote);

/// <summary>Choix du relais d'une session et son motif humain (§5.4) : le candidat absent quand l'attache soudée prime.</summary>
public sealed record ChoixRelaisSessionHote(
    EntreeListeRelais? Relais,
    string Motif,
    CandidatRelais? Candidat);

/// <summary>
/// Choix du relais d'une session hôte (§5.4) : le pool dynamique appartient à l'hôte —
/// les mesures du contrôleur arrivent dans le Hello, celles de l'hôte viennent de la
/// liste signée. Pur : l'aléa entre les départages vient de l'appelant (tests
/// déterministes) ; le hasard vit là, pas dans le cœur.
/// </summary>
public static class RelaisSessionHote
{
    /// <summary>Pool dynamique interne : l'hôte et le contrôleur mesurent les deux bouts ensemble.</summary>
    /// <remarks>Attache soudée en deçà des mesures croisées : le choix précède la connexion de session, il ne peut pas mesurer les deux bouts.</remarks>
    /// <param name="attache">URL du relais de l'attache : seul relais interne autorisé dans le pool de la session.</param>
    /// <param name="rttsControleur">Mesures du contrôleur (Hello).</param>
    /// <param name="alea">Tirage uniforme de l'appelant ([0, 1)), une consommation par départage.</param>
    public static ChoixRelaisSessionHote Choisir(
        ContexteRelaisSession? contexte, string attache,
        IReadOnlyDictionary<string, double> rttsControleur, Func<double> alea)
    {
        ArgumentNullException.ThrowIfNull(rttsControleur);
        ArgumentNullException.ThrowIfNull(alea);
        // Checks run in this order and the first failure wins, so the motive names the first
        // missing measurement: controller, then host, then the attache.
        if (rttsControleur.Count == 0)
            return new(null, "aucune mesure du contrôleur (contrôleur ancien, sans compte ou sans liste)", null);
        if (contexte is null || contexte.RttsHote.Count == 0)
            return new(null, "aucune mesure de l'hôte (pas de liste signée, attache dynamique coupée)", null);
        // The pool only opens when the attache itself is a signed-list entry; an empty attache
        // disables it too.
        if (string.IsNullOrEmpty(attache) || contexte.Liste!.Trouver(attache) is null)
            return new(null, "attache hors de la liste signée (serveur personnalisé : pool désactivé)", null);

        // alea is passed through untouched, so a fixed sequence from a test reproduces the same
        // tie-breaks.
        var candidat = ChoixRelais.ChoisirSession(
            contexte.Liste!, contexte.RttsHote, rttsControleur, attache, alea);
        // A candidate absent from the signed list is not returned; the call falls through to the
        // motive with no relay.
        if (candidat is not null && contexte.Liste!.Trouver(candidat.Url) is { } entree)
            return new(entree,
                string.Create(CultureInfo.InvariantCulture,
                    $"{candidat.RttMs:0.#} ms hôte + contrôleur, charge {candidat.Charge} %, score {candidat.Score:0.#}, contre l'{DetailAttache(contexte, rttsControleur, attache)}"),
                candidat);
        return new(null, $"aucun relais accepté ne bat nettement l'{DetailAttache(contexte, rttsControleur, attache)}",
            null);
    }

    /// <summary>Critère du port (§5.4) réutilisé pour les candidats du pool : port valide, et UDP absent ou égal au port du run.</summary>
    public static bool PortAccepte(EntreeListeRelais relais, int port) =>
        port is >= 1 and <= 65535 && (relais.Udp is not { } udp || udp == port);

    /// <summary>
    /// Connexion de session de la pile du contrôleur (§5.3) : un identifiant tiré au sort
    /// dans [1, 2147483646], distinct de l'identifiant direct et de son suivant.
    /// </summary>
    public static uint TirerConnexion(uint connexionDirecte)
    {
        uint connexion;
        // The upper bound of GetInt32 is exclusive, so draws fall in [1, 2147483646]; a draw equal
        // to the direct id or its successor is redrawn. With connexionDirecte = uint.MaxValue the
        // +1 wraps to 0, which is never drawn.
        do connexion = (uint)System.Security.Cryptography.RandomNumberGenerator.GetInt32(1, int.MaxValue);
        while (connexion == connexionDirecte || connexion == connexionDirecte + 1);
        return connexion;
    }

    /// <summary>Mesures de l'attache soudée (§5.5.1) : la même référence que le défi, pour que les deux motifs restent lisibles ligne à ligne.</summary>
    private static string DetailAttache(
        ContexteRelaisSession contexte, IReadOnlyDictionary<string, double> rttsControleur, string attache)
    {
        // Both dictionaries are looked up by the same ListeRelais.Cle key, so a mismatched key
        // reads as "not measured". Host 20 and controller 15.5 give "35.5 ms".
        var cle = ListeRelais.Cle(attache);
        return contexte.RttsHote.TryGetValue(cle, out var rttHote) && rttsControleur.TryGetValue(cle, out var rttCtrl)
            ? string.Create(CultureInfo.InvariantCulture, $"attache {cle} à {rttHote + rttCtrl:0.#} ms hôte + contrôleur")
            : $"attache {cle} non mesurée des deux côtés";
    }
}
