using RalneRo.Protocol;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace RalneRo.Host.Session.Lanceur;

/// <summary>
/// L'icône en ligne de chaque jeu, mise en cache.
///
/// Les ABSENCES sont gardées elles aussi : sans elles, chaque réouverture du
/// parc referait une requête par jeu introuvable.
///
/// Une absence est toutefois retentée après <see cref="DelaiNouvelEssai"/> :
/// les catalogues s'élargissent et une fiche passe. Un jeu qu'aucune source
/// ne connaît coûte ainsi une requête d'arrière-plan par semaine.
/// </summary>
public sealed class CacheJaquettesEnLigne
{
    /// <summary>Âge au-delà duquel une absence est de nouveau cherchée.</summary>
    public static readonly TimeSpan DelaiNouvelEssai = TimeSpan.FromDays(7);

    private readonly string _dossier;
    private readonly ISourceJaquettesEnLigne _source;
    private readonly ILogger _logger;
    private Task? _travail;
    private readonly Lock _verrou = new();

    /// <summary>
    /// Une recherche a trouvé des icônes. Déclenché depuis l'arrière-plan.
    /// </summary>
    public event Action? JaquettesArrivees;

    /// <summary>Crée le cache autour d'un dossier propre à la session.</summary>
    public CacheJaquettesEnLigne(string dossier, ISourceJaquettesEnLigne source, ILogger? logger = null)
    {
        _dossier = dossier;
        _source = source;
        _logger = logger ?? NullLogger.Instance;
    }

    /// <summary>Le chemin de l'icône en ligne téléchargée, <c>null</c> si pas encore.</summary>
    public string? EnCache(JeuInventorie jeu) => Inventaire.FichierExistant(Chemin(jeu, ".jpg"));

    /// <summary>
    /// Le jeu mérite-t-il une recherche : sans jaquette locale, pas déjà
    /// trouvé, pas fraîchement absent.
    /// </summary>
    public bool AChercher(JeuInventorie jeu)
    {
        if (jeu.Source == SourceJeu.Speciale || jeu.Jaquette is not null || EnCache(jeu) is not null)
        {
            return false;
        }
        try
        {
            var marque = new FileInfo(Chemin(jeu, ".absent"));
            return !marque.Exists || DateTime.UtcNow - marque.LastWriteTimeUtc > DelaiNouvelEssai;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            return false;
        }
    }

    /// <summary>
    /// Lance la recherche des jeux non retrouvés, en une seule fois. Un second
    /// appel alors que la première court est sans effet : la bibliothèque se
    /// rafraîchit souvent et ne doit pas empiler les requêtes.
    /// </summary>
    public void Demarrer(IReadOnlyList<JeuInventorie> jeux)
    {
        if (jeux.Count == 0)
        {
            return;
        }
        lock (_verrou)
        {
            if (_travail is { IsCompleted: false })
            {
                return;
            }
            _travail = Task.Run(() => TelechargerAsync(jeux));
        }
    }

    /// <summary>
    /// Oublie toutes les ABSENCES pour que la recherche suivante reparte
    /// à la recherche des jeux qu'aucune source ne connaissait.
    /// </summary>
    public void OublierEchecs()
    {
        try
        {
            if (!Directory.Exists(_dossier))
            {
                return;
            }
            var oublies = 0;
            foreach (var marque in Directory.EnumerateFiles(_dossier, "*.absent"))
            {
                File.Delete(marque);
                oublies++;
            }
            _logger.LogInformation(
                "Mode Salon : sources de jaquettes changées, {Oublies} échec(s) oublié(s).", oublies);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            _logger.LogDebug("Mode Salon : échecs de jaquettes non oubliés ({Motif}).", e.Message);
        }
    }

    /// <summary>Le travail en cours, pour l'attendre dans les tests.</summary>
    internal Task Attendre()
    {
        lock (_verrou)
        {
            return _travail ?? Task.CompletedTask;
        }
    }

    private async Task TelechargerAsync(IReadOnlyList<JeuInventorie> jeux)
    {
        var trouvees = 0;
        foreach (var jeu in jeux)
        {
            var octets = await _source.TelechargerAsync(jeu, CancellationToken.None).ConfigureAwait(false);
            try
            {
                Directory.CreateDirectory(_dossier);
                if (octets is null)
                {
                    await File.WriteAllBytesAsync(Chemin(jeu, ".absent"), []).ConfigureAwait(false);
                    continue;
                }
                var chemin = Chemin(jeu, ".jpg");
                await File.WriteAllBytesAsync(chemin + ".tmp", octets).ConfigureAwait(false);
                File.Move(chemin + ".tmp", chemin, overwrite: true);
                File.Delete(Chemin(jeu, ".absent"));
                trouvees++;
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            {
                _logger.LogDebug("Mode Salon : jaquette de « {Titre} » non enregistrée ({Motif}).",
                    jeu.Titre, e.Message);
            }
        }
        _logger.LogInformation("Mode Salon : jaquettes en ligne — {Trouvees} trouvée(s) sur {Total} cherchée(s).",
            trouvees, jeux.Count);
        if (trouvees > 0)
        {
            JaquettesArrivees?.Invoke();
        }
    }

    internal string Chemin(JeuInventorie jeu, string extension)
    {
        // Identifiant réduit aux caractères sûrs pour un nom de fichier.
        var bonnesId = new System.Text.StringBuilder(jeu.Id.Length);
        foreach (var c in jeu.Id)
        {
            bonnesId.Append(char.IsAsciiLetterOrDigit(c) || c is '-' or '.' or '_' ? c : '_');
        }
        return Path.Combine(_dossier, bonnesId + extension);
    }
}
