using RalneRo.Protocol;

namespace RalneRo.Host.Session.Lanceur;

/// <summary>
/// Plusieurs sources, consultées dans l'ordre — la première image obtenue
/// dispense des suivantes.
/// </summary>
public sealed class JaquettesEnSerie(params ISourceJaquettesEnLigne[] sources) : ISourceJaquettesEnLigne
{
    public async Task<byte[]?> TelechargerAsync(JeuInventorie jeu, CancellationToken ct)
    {
        foreach (var source in sources)
        {
            var octets = await source.TelechargerAsync(jeu, ct).ConfigureAwait(false);
            // Any non-null result ends the search, even an empty array, so later sources are never
            // called.
            if (octets is not null) return octets;
        }
        // Also returned when no sources were given.
        return null;
    }
}
