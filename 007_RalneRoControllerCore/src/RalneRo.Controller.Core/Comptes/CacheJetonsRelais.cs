using RalneRo.Protocol.Comptes;

namespace RalneRo.Controller.Core.Comptes;

/// <summary>
/// Jetons d'audience relais (spec §19.9b) mémorisés, un par relais (l'audience inclut l'URL du
/// relais : chacun a le sien). Le jeton porte l'identité VERSION et l'expiration : l'URL du
/// relais n'a pas à être secrète — elle ne vaut que comme destination de cet appel, le relais l'a
/// vérifiée au retour du serveur. Non persisté : après un redémarrage, on redemande au serveur.
/// Cache borné par construction (un jeton par relais nommé de la session du compte, et ces
/// sessions n'excèdent pas la licence).
/// </summary>
public sealed class CacheJetonsRelais
{
    /// <summary>Marge sous l'expiration annoncée par le serveur : renouveler tôt plutôt qu'échouer
    /// en plein vol.</summary>
    public static readonly TimeSpan MargeRenouvellement = TimeSpan.FromSeconds(90);

    /// <summary>
    /// Ordinal keys mean audiences that differ only in letter case are kept as separate entries.
    /// </summary>
    private readonly Dictionary<string, JetonRelaisReponse> _jetons = new(StringComparer.Ordinal);
    private readonly object _verrou = new();

    /// <summary>Jeton encore frais pour `relaisUrl` s'il est mémorisé, null sinon (absent ou
    /// périmé : renouveler auprès du serveur).</summary>
    public string? Valide(string relaisUrl, DateTime maintenantUtc)
    {
        // The key is the audience, not the raw URL. Any two URLs that give the same audience share
        // one entry.
        var cle = JetonSigne.Audience(relaisUrl);
        lock (_verrou)
        {
            // A token counts as fresh only if more than 90 s remain. Example: a token expiring at
            // 12:01:30 and checked at 12:00:00 has exactly 90 s left, which is not strictly more,
            // so this returns null. maintenantUtc must already be UTC, because only ExpireUtc is
            // converted.
            return _jetons.TryGetValue(cle, out var jeton)
                && jeton.ExpireUtc.ToUniversalTime() - maintenantUtc > MargeRenouvellement
                ? jeton.Jeton
                : null;
        }
    }

    /// <summary>Mémorise le jeton obtenu pour `relaisUrl` (url non conforme : ignoré — on ne
    /// forgeait pas une audience qui ne correspondrait jamais côté relais).</summary>
    public void Retenir(string relaisUrl, JetonRelaisReponse jeton)
    {
        var cle = JetonSigne.Audience(relaisUrl);
        // An empty audience or an empty token is never stored, so Valide never hands back an empty
        // token from this cache.
        if (cle.Length == 0 || string.IsNullOrEmpty(jeton.Jeton)) return;
        lock (_verrou) _jetons[cle] = jeton;
    }

    /// <summary>Oublie le jeton d'un relais (d'abord parce qu'on va le renouveler).</summary>
    public void Oublier(string relaisUrl)
    {
        var cle = JetonSigne.Audience(relaisUrl);
        lock (_verrou) _jetons.Remove(cle);
    }

    /// <summary>Oublie tout (jetonnerie absente : ne pas spammer le serveur à chaque appel).</summary>
    public void Vider()
    {
        lock (_verrou) _jetons.Clear();
    }
}
