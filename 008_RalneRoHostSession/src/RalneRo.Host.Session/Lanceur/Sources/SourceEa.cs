/*
 * Builds game entries from uninstall records supplied by the caller. Each record that is not
 * recognised as Steam and has its own folder is checked for __Installer/installerdata.xml, which
 * must parse as a DiPManifest. Convertir picks a non-trial launcher and resolves its filePath to
 * either a URI or an .exe path, which may be rooted at a registry value looked up through the
 * optional callback. It then derives an ea: id and a display name. Manifests that are missing, too
 * large, fail to read with I/O, access or path errors, or fail to parse are skipped, and Lire
 * keeps only the first entry for each id.
 */
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;
using RalneRo.Protocol;

namespace RalneRo.Host.Session.Lanceur.Sources;

/// <summary>Jeux de la bibliothèque EA app, lus depuis les fiches Windows.</summary>
public sealed partial class SourceEa : IInventaireJeux
{
    /// <summary>
    /// Files larger than 1,048,576 bytes are never read, and LireTexte returns null for them.
    /// </summary>
    private const int TailleMaxManifeste = 1048576;

    private readonly Func<IEnumerable<FicheDesinstallation>> _fiches;
    /// <summary>
    /// When this is null, registry references in filePath fall back to the game's own folder.
    /// </summary>
    private readonly Func<string, string?>? _resoudreRegistre;

    /// <param name="fiches">Fiches de la source Windows principale.</param>
    /// <param name="resoudreRegistre">Clé HKCU:\..., ou null hors Windows.</param>
    public SourceEa(Func<IEnumerable<FicheDesinstallation>> fiches, Func<string, string?>? resoudreRegistre = null)
    {
        ArgumentNullException.ThrowIfNull(fiches);
        _fiches = fiches;
        _resoudreRegistre = resoudreRegistre;
    }

    public string Nom => "EA app";
    public IReadOnlyList<JeuInventorie> Lire()
    {
        var jeux = new Dictionary<string, JeuInventorie>(StringComparer.Ordinal);
        foreach (var fiche in _fiches())
        {
            // Records without their own folder are skipped because the manifest path is built from
            // that folder.
            if (EstSteam(fiche) || fiche.DossierPropre is null) continue;
            var manifeste = LireTexte(Path.Combine(fiche.DossierPropre, "__Installer", "installerdata.xml"));
            if (manifeste is null) continue;
            var jeu = Convertir(fiche, manifeste, _resoudreRegistre);
            // TryAdd keeps the first record that yields a given id and silently drops later
            // duplicates.
            if (jeu is not null) jeux.TryAdd(jeu.Id, jeu);
        }
        return [.. jeux.Values];
    }

    /// <summary>
    /// Returns null if the folder is missing, the XML does not load, the root is not DiPManifest,
    /// no launcher has a filePath, the action cannot be resolved, no title is found, or the final
    /// id is invalid.
    /// </summary>
    public static JeuInventorie? Convertir(FicheDesinstallation fiche, string installerData, Func<string, string?>? resoudreRegistre = null)
    {
        ArgumentNullException.ThrowIfNull(fiche);
        ArgumentNullException.ThrowIfNull(installerData);
        var dossier = fiche.DossierPropre;
        var racine = Charger(installerData)?.DocumentElement;
        if (dossier is null || racine is null || racine.LocalName != "DiPManifest") return null;

        var launcher = ChoisirLanceur(racine, Environment.Is64BitOperatingSystem);
        var filePath = Texte(launcher, "filePath");
        if (filePath is null) return null;
        var action = Action(filePath, Texte(launcher, "parameters") ?? "", dossier, resoudreRegistre);
        // Takes the first non-empty contentID under any contentIDs element; without one, the
        // folder name is used, so a folder "C:\Games\Foo Bar" gives the id "ea:Foo_Bar" once Cle
        // has run.
        var contentId = Descendants(racine, "contentIDs").SelectMany(c => Enfants(c, "contentID"))
            .Select(e => e.InnerText.Trim()).FirstOrDefault(c => c.Length > 0);
        var id = "ea:" + Cle(contentId ?? Path.GetFileName(dossier));
        // Name priority: the record's own name, then the manifest title, then the folder name,
        // each passed through Inventaire.Titre.
        var nom = Inventaire.Titre(fiche.Nom) ?? Inventaire.Titre(TitreManifeste(racine)) ?? Inventaire.Titre(Path.GetFileName(dossier));
        if (action is null || nom is null || !IdJeuSalon.EstValide(id)) return null;
        return new JeuInventorie(id, nom, SourceJeu.Ea, action, dossier);
    }

    public static ActionLancement? Action(string filePath, string parametres, string dossier, Func<string, string?>? resoudreRegistre)
    {
        // Slashes are normalised and leading separators stripped, because on Windows Path.Combine
        // discards the root when the second part starts with a separator.
        static string Combiner(string racine, string relatif) =>
            Path.Combine(racine, relatif.Replace('/', Path.DirectorySeparatorChar).TrimStart('\\', '/'));
        var chemin = filePath.Trim();
        // Any text containing "://" is treated as a URI and must parse as an absolute one, or no
        // action is produced.
        if (chemin.Contains("://", StringComparison.Ordinal))
        {
            if (!Uri.TryCreate(chemin, UriKind.Absolute, out _)) return null;
            return new LancementUri(chemin);
        }
        // Matches the form "[HKEY_...]rest": group 1 is the bracketed key passed to the resolver,
        // and group 2 is the path appended to the resolved folder.
        var registre = RegexReference().Match(chemin);
        if (registre.Success)
        {
            // Surrounding whitespace and quotes are removed from the resolved value; a null or
            // empty result falls back to the game folder.
            var racineRegistre = resoudreRegistre?.Invoke(registre.Groups[1].Value)?.Trim().Trim('"');
            chemin = Combiner(string.IsNullOrEmpty(racineRegistre) ? dossier : racineRegistre, registre.Groups[2].Value);
        }
        else if (!Path.IsPathFullyQualified(chemin)) chemin = Combiner(dossier, chemin);
        // Only a path ending in .exe with no quote characters is accepted, and it runs from the
        // executable's own directory.
        return chemin.EndsWith(".exe", StringComparison.OrdinalIgnoreCase) && !chemin.Contains('"')
            ? new LancementProgramme(chemin, parametres.Trim(), Path.GetDirectoryName(chemin)) : null;
    }

    /// <summary>
    /// Trial launchers are dropped. With several candidates, the first whose requires64BitOS
    /// matches the OS bitness wins, otherwise the first candidate. A launcher without
    /// requires64BitOS counts as false, so it matches on a 32-bit system.
    /// </summary>
    private static XmlElement? ChoisirLanceur(XmlElement racine, bool systeme64)
    {
        var candidats = Descendants(racine, "runtime").SelectMany(r => Enfants(r, "launcher"))
            .Where(l => !Vrai(Texte(l, "trial"))).ToList();
        return candidats.Count <= 1 ? candidats.FirstOrDefault()
            : candidats.FirstOrDefault(l => Vrai(Texte(l, "requires64BitOS")) == systeme64) ?? candidats[0];
    }

    private static string? TitreManifeste(XmlElement racine)
    {
        var titres = Descendants(racine, "gameTitles").SelectMany(t => Enfants(t, "gameTitle")).ToList();
        // Prefers any locale starting with "fr", then en_US, then the first title in document
        // order.
        var titre = titres.FirstOrDefault(t => t.GetAttribute("locale").StartsWith("fr", StringComparison.OrdinalIgnoreCase))
            ?? titres.FirstOrDefault(t => t.GetAttribute("locale").Equals("en_US", StringComparison.OrdinalIgnoreCase))
            ?? titres.FirstOrDefault();
        return titre?.InnerText;
    }

    private static bool EstSteam(FicheDesinstallation fiche) =>
        fiche.Cle.StartsWith("Steam App ", StringComparison.OrdinalIgnoreCase)
        || (fiche.Desinstallation?.Contains("steam://", StringComparison.OrdinalIgnoreCase) ?? false);

    private static string Cle(string brut)
    {
        var sortie = new StringBuilder(brut.Length);
        // Every character at or below space, or at 127 and above, becomes '_'; for example "Foo
        // Bar" becomes "Foo_Bar".
        foreach (var caractere in brut.Trim()) sortie.Append(caractere > ' ' && caractere < 127 ? caractere : '_');
        return sortie.ToString();
    }
    /// <summary>
    /// Only "true" in any case, or "1", counts as true; a missing value is false.
    /// </summary>
    private static bool Vrai(string? texte) => string.Equals(texte, "true", StringComparison.OrdinalIgnoreCase) || texte == "1";
    /// <summary>
    /// GetElementsByTagName searches every depth, whereas Enfants looks only at direct children and
    /// matches on local name.
    /// </summary>
    private static IEnumerable<XmlElement> Descendants(XmlElement racine, string nom) => racine.GetElementsByTagName(nom).OfType<XmlElement>();
    private static IEnumerable<XmlElement> Enfants(XmlElement parent, string nom) => parent.ChildNodes.OfType<XmlElement>().Where(e => e.LocalName == nom);
    /// <summary>
    /// Returns the trimmed text of the first matching child, or null when that child is absent or
    /// its text is empty.
    /// </summary>
    private static string? Texte(XmlElement? parent, string nom) => (parent is null ? null : Enfants(parent, nom).FirstOrDefault()?.InnerText.Trim()) is { Length: > 0 } texte ? texte : null;

    private static XmlDocument? Charger(string xml)
    {
        try
        {
            // DTDs are prohibited and no resolver is set, so a manifest with a DOCTYPE throws
            // XmlException here and Charger returns null.
            using var reader = XmlReader.Create(new StringReader(xml), new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null, IgnoreComments = true });
            var document = new XmlDocument { XmlResolver = null };
            document.Load(reader);
            return document;
        }
        catch (XmlException) { return null; }
    }

    private static string? LireTexte(string chemin)
    {
        try
        {
            var info = new FileInfo(chemin);
            return info.Exists && info.Length <= TailleMaxManifeste ? File.ReadAllText(chemin) : null;
        }
        catch (Exception erreur) when (erreur is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
        {
            return null;
        }
    }

    [GeneratedRegex(@"^\[(HKEY_[^\]]+)\](.*)$", RegexOptions.CultureInvariant)]
    private static partial Regex RegexReference();
}
