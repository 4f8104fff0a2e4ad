using System.Globalization;
using Microsoft.Extensions.Logging;
using RalneRo.Protocol;

namespace RalneRo.Host.Session.Lanceur;

/// <summary>Un résultat ramené par une source : le nombre de jeux retenus, ou l'erreur qui l'a rendue illisible.</summary>
public sealed record BilanSource(string Source, int Jeux, string? Erreur);

/// <summary>
/// La bibliothèque annoncée par un hôte en mode Salon : ses jeux triés, avec l'empreinte de leur
/// jaquette et l'identifiant par lequel on les retrouve. C'est depuis <em>cette</em> liste
/// que l'hôte répond aux demandes de catalogue et de jaquette du Contrôleur : tout ce qui n'y
/// figure pas n'existe pas pour le Contrôleur.
///
/// <para>Thread-safe : <see cref="Actualiser"/>, <see cref="Resoudre"/> et les réponses aux requêtes
/// peuvent être appelés depuis des fils différents.</para>
/// </summary>
public sealed class BibliothequeHote
{
    /// <summary>Délai minimal entre deux relectures de l'inventaire, sauf relecture forcée.</summary>
    public static readonly TimeSpan DelaiRelecture = TimeSpan.FromSeconds(30);

    private readonly System.Threading.Lock _verrou = new();
    private readonly IReadOnlyList<IInventaireJeux> _sources;
    private readonly Jaquettes _jaquettes;
    private readonly ILogger _logger;
    private readonly TimeProvider _temps;
    private readonly CacheJaquettesEnLigne? _enLigne;

    private uint _version;
    private IReadOnlyList<JeuInventorie> _jeux = Array.Empty<JeuInventorie>();
    private Dictionary<string, (JeuInventorie Jeu, uint Empreinte)> _parId =
        new(StringComparer.Ordinal);
    private IReadOnlyList<BilanSource> _bilan = Array.Empty<BilanSource>();
    private long? _derniereLecture;
    private string? _enCours;

    public BibliothequeHote(IReadOnlyList<IInventaireJeux> sources,
                            Jaquettes jaquettes,
                            ILogger? logger = null,
                            TimeProvider? temps = null,
                            CacheJaquettesEnLigne? enLigne = null)
    {
        ArgumentNullException.ThrowIfNull(sources);
        ArgumentNullException.ThrowIfNull(jaquettes);
        _sources = sources;
        _jaquettes = jaquettes;
        _logger = logger ?? Microsoft.Extensions.Logging.Abstractions.NullLogger.Instance;
        _temps = temps ?? TimeProvider.System;
        _enLigne = enLigne;
    }

    /// <summary>Version du catalogue ; 0 tant qu'aucune lecture n'a eu lieu.</summary>
    public uint Version { get { lock (_verrou) { return _version; } } }

    /// <summary>Les jeux, triés. Vide tant qu'<see cref="Actualiser"/> n'a pas été appelée.</summary>
    public IReadOnlyList<JeuInventorie> Jeux { get { lock (_verrou) { return _jeux; } } }

    /// <summary>
    /// Jeu qui tourne en Mode Salon, ou null. Son entrée du catalogue porte <see cref="DrapeauxJeu.EnCours"/>.
    /// </summary>
    public string? EnCours { get { lock (_verrou) { return _enCours; } } }

    public bool DefinirEnCours(string? id)
    {
        lock (_verrou)
        {
            if (string.Equals(_enCours, id, StringComparison.Ordinal))
                return false;

            _enCours = id;
            if (_derniereLecture != null)
                _version = CalculerVersion(_jeux, _parId, _enCours);

            return true;
        }
    }

    /// <summary>
    /// Ce qu'a fourni chaque source lors de la dernière lecture, y compris les sources
    /// qui n'ont pas pu être lues.
    /// </summary>
    public IReadOnlyList<BilanSource> Bilan { get { lock (_verrou) { return _bilan; } } }

    public void Actualiser(bool forcer = false)
    {
        var absentes = new List<JeuInventorie>();
        lock (_verrou)
        {
            var maintenant = _temps.GetTimestamp();
            if (!forcer && _derniereLecture is { } derniere
                && _temps.GetElapsedTime(derniere, maintenant) < DelaiRelecture)
                return;
            _derniereLecture = maintenant;

            var parId = new Dictionary<string, (JeuInventorie, uint)>(StringComparer.Ordinal);
            var jeux = new List<JeuInventorie>();
            var bilan = new List<BilanSource>(_sources.Count);

            foreach (var source in _sources)
            {
                IReadOnlyList<JeuInventorie> lus;
                try { lus = source.Lire(); }
                catch (Exception ex) when (ex is not OutOfMemoryException)
                {
                    // Une source illisible ne doit jamais empêcher les autres de servir.
                    bilan.Add(new BilanSource(source.Nom, 0, ex.Message));
                    _logger.LogWarning(
                        "Mode Salon : source « {Source} » illisible ({Type} : {Message}), ignorée.",
                        source.Nom, ex.GetType().Name, ex.Message);
                    continue;
                }

                var depuisSource = 0;
                foreach (var lu in lus)
                {
                    var jeu = lu;

                    // Mêmes règles pour toutes les sources : identifiant hors charte ou déjà vu, ignoré.
                    if (!IdJeuSalon.EstValide(jeu.Id) || parId.ContainsKey(jeu.Id))
                        continue;

                    // Un titre que le nettoyage modifierait est écarté.
                    if (Inventaire.Titre(jeu.Titre) != jeu.Titre) continue;

                    // Une jaquette locale passe avant celle du cache en ligne.
                    if (jeu.Jaquette is null && _enLigne?.EnCache(jeu) is { } en)
                        jeu = jeu with { Jaquette = en };
                    else if (_enLigne?.AChercher(jeu) ?? false)
                        absentes.Add(jeu);

                    parId[jeu.Id] = (jeu, Jaquettes.Empreinte(jeu.Jaquette));
                    jeux.Add(jeu);
                    depuisSource++;
                }

                bilan.Add(new BilanSource(source.Nom, depuisSource, null));
            }

            // Les jeux locaux d'abord, dans leur ordre, puis les autres par titre.
            var ordonnes = jeux.Where(j => j.Source is SourceJeu.Speciale or SourceJeu.Manuelle).ToList();
            ordonnes.AddRange(jeux.Where(j => j.Source is not (SourceJeu.Speciale or SourceJeu.Manuelle))
                .OrderBy(j => j.Titre, StringComparer.Create(CultureInfo.InvariantCulture,
                    CompareOptions.IgnoreCase | CompareOptions.IgnoreNonSpace))
                .ThenBy(j => j.Id, StringComparer.Ordinal));
            jeux = ordonnes;

            // Le catalogue est limité : les jeux au-delà ne sont pas annoncés.
            const int max = ProtocolLimits.MaxJeuxSalon;
            if (jeux.Count > max)
            {
                _logger.LogWarning("Mode Salon : {Nombre} jeux trouvés, catalogue limité aux {Max} premiers.",
                    jeux.Count, max);
                foreach (var jeu in jeux.Skip(max))
                    parId.Remove(jeu.Id);
                jeux = jeux.Take(max).ToList();
            }

            _jeux = jeux;
            _parId = parId;
            _bilan = bilan;
            var version = CalculerVersion(jeux, parId, _enCours);
            if (version != _version)
            {
                _logger.LogInformation("Mode Salon : inventaire de {Nombre} entrées ({Detail}), version {Version:x8}.",
                    jeux.Count,
                    string.Join(", ", bilan.Select(b => b.Erreur == null ? $"{b.Source} {b.Jeux}" : $"{b.Source} illisible")),
                    version);
            }
            _version = version;
        }

        // Hors du verrou : téléchargement des jaquettes manquantes, pour les seuls jeux restés au catalogue.
        _enLigne?.Demarrer([.. absentes.Where(j => Resoudre(j.Id) is not null)]);
    }

    /// <summary>Le jeu du catalogue portant cet identifiant, ou null.</summary>
    public JeuInventorie? Resoudre(string id)
    {
        if (!IdJeuSalon.EstValide(id))
            return null;

        lock (_verrou)
        {
            return _parId.TryGetValue(id, out var entree) ? entree.Jeu : null;
        }
    }

    /// <summary>
    /// Le catalogue tel que le Contrôleur en a besoin : chaque jeu et l'empreinte de sa jaquette.
    /// </summary>
    public IReadOnlyList<JeuSalon> CatalogueSalon()
    {
        lock (_verrou)
        {
            var salon = new List<JeuSalon>();
            foreach (var jeu in _jeux)
                salon.Add(VersSalon(jeu, _parId[jeu.Id].Empreinte, _enCours));
            return salon;
        }
    }

    /// <summary>La tranche pour une requête de catalogue. Provoque une relecture si le délai est écoulé.</summary>
    public IReadOnlyList<CatalogueSalonMessage> RepondreCatalogue(RequeteSalonMessage requete)
    {
        ArgumentNullException.ThrowIfNull(requete);
        if (requete.Operation != OperationSalon.Catalogue)
            throw new ArgumentException("Requête Catalogue attendue.", nameof(requete));

        Actualiser();
        lock (_verrou)
        {
            if (requete.Valeur == _version && _version != 0)
                return new[] { CatalogueSalonMessage.AJour(requete.Requete, _version) };

            return CatalogueSalonMessage.Paginer(requete.Requete, _version,
                CatalogueSalon());
        }
    }

    /// <summary>
    /// Les octets de la jaquette demandée, ou une réponse vide si l'identifiant est inconnu,
    /// sans jaquette, ou si l'image est illisible ou trop grande.
    /// </summary>
    public IReadOnlyList<JaquetteSalonMessage> RepondreJaquette(RequeteSalonMessage requete)
    {
        ArgumentNullException.ThrowIfNull(requete);
        if (requete.Operation != OperationSalon.Jaquette)
            throw new ArgumentException("Requête Jaquette attendue.", nameof(requete));

        string? cle;
        uint empreinte;
        lock (_verrou)
        {
            if (!_parId.TryGetValue(requete.Id, out var entree) || entree.Empreinte == 0)
                return new[] { JaquetteSalonMessage.Absente(requete.Requete) };
            cle = entree.Jeu.Jaquette;
            empreinte = entree.Empreinte;
        }

        var octets = cle == null ? null : _jaquettes.Lire(cle, empreinte);
        if (octets == null || octets.Length > 1_048_576)
            return new[] { JaquetteSalonMessage.Absente(requete.Requete) };

        return JaquetteSalonMessage.Decouper(requete.Requete, octets);
    }

    private static JeuSalon VersSalon(JeuInventorie jeu, uint empreinte, string? enCours)
    {
        var drapeaux = DrapeauxJeu.Aucun;
        if (jeu.LanceurTiers) drapeaux |= DrapeauxJeu.LanceurTiers;
        if (jeu.Id == enCours) drapeaux |= DrapeauxJeu.EnCours;
        return new JeuSalon(jeu.Id, jeu.Titre, jeu.Source, drapeaux, jeu.DernierePartieUnix, empreinte);
    }

    private static uint CalculerVersion(IReadOnlyList<JeuInventorie> jeux,
        Dictionary<string, (JeuInventorie Jeu, uint Empreinte)> parId, string? enCours)
    {
        uint valeur = Fnv.Depart;
        foreach (var jeu in jeux)
        {
            valeur = Fnv.Ajouter(valeur, jeu.Id);
            valeur = Fnv.Ajouter(valeur, jeu.Titre);
            valeur = Fnv.Ajouter(valeur, (long)jeu.Source);
            valeur = Fnv.Ajouter(valeur, jeu.LanceurTiers ? 1 : 0);
            valeur = Fnv.Ajouter(valeur, jeu.DernierePartieUnix);
            valeur = Fnv.Ajouter(valeur, (long)parId[jeu.Id].Empreinte);
        }
        if (enCours != null && parId.ContainsKey(enCours))
            valeur = Fnv.Ajouter(valeur, "en-cours:" + enCours);
        // 0 est réservé : une version nulle n'est jamais considérée à jour.
        return valeur == 0 ? 1u : valeur;
    }
}
