namespace RalneRo.Protocol.Control;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Serialization;
using RalneRo.Protocol.Relais;

/// <summary>
/// Un candidat de joignabilité : un triplet (type, adresse, port) qu'un pair peut tenter
/// pour établir une liaison UDP directe.
/// </summary>
public sealed record CandidatInfo
{
    /// <summary>Classe du candidat.</summary>
    public string Type { get; init; } = "";

    /// <summary>Adresse IPv4/IPv6 littérale ou nom d'hôte.</summary>
    public string Adresse { get; init; } = "";

    /// <summary>Port UDP à tenter.</summary>
    public int Port { get; init; }
}

/// <summary>
/// Message de contrôle qui échange les candidats de joignabilité d'un pair, ainsi que les
/// mesures de latence des relais et une éventuelle session de relais de reprise.
/// Le champ <see cref="Candidats"/> est <b>optionnel</b>.
/// </summary>
public sealed record CandidatsMessage : ControlMessage
{
    public override string Type => "candidats";
    /// <summary>Borne sur le nombre de candidats transportés dans un seul message.</summary>
    public const int MaxCandidats = 16;

    /// <summary>
    /// Identifiant de la télécommande à l'origine du message, s'il est fourni.
    /// </summary>
    public string? ViewerId { get; init; }

    /// <summary>
    /// Identifiant de connexion auquel se rapportent ces candidats, s'il est fourni.
    /// </summary>
    public uint? Connexion { get; init; }

    /// <summary>
    /// Candidats de joignabilité mis à disposition du pair.
    /// </summary>
    public IReadOnlyList<CandidatInfo> Candidats { get; init; } = Array.Empty<CandidatInfo>();

    /// <summary>
    /// Demande de vidéo en clair. Optionnel pour rester compatible avec les versions
    /// antérieures.
    /// </summary>
    public bool? VideoClaire { get; init; }

    /// <summary>
    /// Demande d'une voie dédiée aux entrées. Omis à l'écriture s'il est absent.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public bool? VoieEntrees { get; init; }

    /// <summary>Borne sur le nombre de mesures de RTT relais transportées.</summary>
    public const int MaxRttRelais = 16;

    /// <summary>
    /// RTT des relais mesurés par le pair. Absent si le pair ne les mesure pas.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public IReadOnlyList<RttRelaisInfo>? RttRelais { get; init; }

    /// <summary>
    /// Session de relais proposée comme candidat de reprise, si elle existe.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public RelaisSessionInfo? RelaisSession { get; init; }
}

/// <summary>
/// Un RTT de relais mesuré par un pair.
/// </summary>
public sealed record RttRelaisInfo
{
    /// <summary>Borne sur la valeur de RTT acceptée.</summary>
    public const int RttMaxMs = 10_000;

    /// <summary>URL du relais mesuré.</summary>
    public string Url { get; init; } = "";

    /// <summary>RTT mesuré, en millisecondes.</summary>
    public int RttMs { get; init; }

    /// <summary>
    /// Projette les mesures en vecteur <c>clé de relais → RTT ms</c> : au plus
    /// <see cref="CandidatsMessage.MaxRttRelais"/> entrées lues, valeurs dans
    /// <c>[0;RttMaxMs]</c>, clés vides ignorées, première occurrence de chaque clé conservée.
    /// </summary>
    public static IReadOnlyDictionary<string, double> EnVecteur(IEnumerable<RttRelaisInfo> mesures)
    {
        // Keys are compared ordinally, so two URLs merge only if ListeRelais.Cle returns exactly
        // the same string for both.
        var vecteur = new Dictionary<string, double>(StringComparer.Ordinal);
        // The cap applies before filtering, so null or rejected entries count toward the 16.
        // Sixteen invalid entries followed by a valid one give an empty vector. A null sequence
        // also gives an empty vector.
        foreach (var mesure in (mesures ?? Array.Empty<RttRelaisInfo>()).Take(
                     CandidatsMessage.MaxRttRelais))
        {
            // Out-of-range values are dropped, not clamped. A null entry is skipped too.
            if (mesure is null || mesure.RttMs < 0 || mesure.RttMs > RttMaxMs)
                continue;
            var cle = ListeRelais.Cle(mesure.Url);
            if (string.IsNullOrEmpty(cle))
                continue;
            // TryAdd keeps the first RTT seen for a key. Later duplicates are ignored without an
            // exception.
            vecteur.TryAdd(cle, mesure.RttMs);
        }
        return vecteur;
    }

    /// <summary>
    /// Construit la liste des RTT à annoncer à partir des mesures de latence : RTT présent,
    /// fini et dans <c>[0;RttMaxMs]</c>, URL valide, dédoublonnage par clé canonique, RTT
    /// arrondi au supérieur puis borné à <c>[1;RttMaxMs]</c>, puis sélection par
    /// <see cref="Selectionner"/>.
    /// </summary>
    public static IReadOnlyList<RttRelaisInfo> DepuisMesures(
        IEnumerable<MesureLatence> mesures,
        string? attache = null,
        int maximum = CandidatsMessage.MaxRttRelais)
    {
        var candidats = new List<RttRelaisInfo>();
        var vus = new HashSet<string>(StringComparer.Ordinal);
        foreach (var mesure in mesures ?? Array.Empty<MesureLatence>())
        {
            // Claiming the key in vus comes last. This way only a measurement that passed every
            // other check reserves its key, and an invalid early entry cannot shadow a valid later
            // one for the same relay.
            if (mesure.RttMs is not { } rtt
                || double.IsFinite(rtt) is not true
                || rtt < 0
                || rtt > RttMaxMs
                || ListeRelais.UrlValide(mesure.Url) is not true
                || !vus.Add(ListeRelais.Cle(mesure.Url)))
            {
                continue;
            }

            // Rounding up and then clamping never announces 0. For example, 0 → 1, 0.2 → 1, 12.01
            // → 13 and 9999.4 → 10000.
            candidats.Add(new RttRelaisInfo
            {
                Url = mesure.Url,
                RttMs = Math.Clamp((int)Math.Ceiling(rtt), 1, RttMaxMs)
            });
        }

        // Selectionner deduplicates again. Here that finds nothing new, but it also applies the
        // attached-relay ordering and the cap.
        return Selectionner(candidats, attache, maximum);
    }

    /// <summary>
    /// Sélectionne les mesures à conserver : dédoublonnage par clé canonique, relais
    /// <paramref name="attache"/> en tête, puis RTT croissant, l'ordre d'origine départageant
    /// les égalités ; au plus <paramref name="maximum"/> entrées.
    /// </summary>
    public static IReadOnlyList<RttRelaisInfo> Selectionner(
        IEnumerable<RttRelaisInfo> mesures,
        string? attache,
        int maximum = CandidatsMessage.MaxRttRelais)
    {
        // A null or empty attache gives no relay priority, so the order is by RTT alone.
        var cleAttache = string.IsNullOrEmpty(attache) ? null : ListeRelais.Cle(attache);
        var vus = new HashSet<string>(StringComparer.Ordinal);
        // The Where filter has a side effect through vus.Add. ToList runs it exactly once, and the
        // first occurrence in input order wins, even if a later duplicate has a lower RTT.
        var parCle = (mesures ?? Array.Empty<RttRelaisInfo>())
            .Where(m => m is not null && vus.Add(ListeRelais.Cle(m.Url)))
            .ToList();
        // For example, with attache B and inputs A 20, B 50, C 20, the result is B, A, C. Rang
        // keeps A before C on the tie. A maximum of zero or below gives an empty list.
        var profil = new List<RttRelaisInfo>();
        // Tri : relais attaché d'abord, puis RTT croissant, puis rang d'origine.
        profil.AddRange(parCle
            .Select((m, rang) => (Parent: m, Rang: rang))
            .OrderBy(x =>
                cleAttache is not null && ListeRelais.Cle(x.Parent.Url) == cleAttache ? 0 : 1)
            .ThenBy(x => x.Parent.RttMs)
            .ThenBy(x => x.Rang)
            .Take(Math.Max(0, maximum))
            .Select(x => x.Parent));
        return profil.AsReadOnly();
    }
}

/// <summary>
/// Session de relais proposée comme candidat de reprise : URL du relais et identifiant de
/// connexion de la session.
/// </summary>
public sealed record RelaisSessionInfo
{
    /// <summary>URL du relais.</summary>
    public string Url { get; init; } = "";

    /// <summary>Identifiant de connexion de la session de relais.</summary>
    public uint Connexion { get; init; }
}
