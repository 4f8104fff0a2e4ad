using System.Buffers.Binary;
using System.Security.Cryptography;
using System.Text;
using System.Xml;
using RalneRo.Protocol;

namespace RalneRo.Host.Session.Lanceur.Sources;

/// <summary>Un paquet applicatif candidat, tel que l’inventaire le décrit.</summary>
/// <param name="Dossier">racine du paquet (InstalledLocation)</param>
/// <param name="FamillePaquet">PackageFamilyName, s’il est connu</param>
/// <param name="NomAffiche">nom affiché du paquet, s’il est connu</param>
public sealed record PaquetXbox(string Dossier, string? FamillePaquet = null, string? NomAffiche = null);

/// <summary>
/// Le catalogue des jeux du Microsoft Store. Un paquet n’est un jeu que s’il porte un
/// <c>MicrosoftGame.config</c> lisible ; le lancement vient de ce fichier ou de
/// l’<c>AppxManifest.xml</c>, le titre d’abord des noms lisibles déclarés, puis du dossier.
/// </summary>
public sealed class SourceXbox : IInventaireJeux
{
    private const int TailleMaxManifeste = 1 << 20;

    private readonly Func<IEnumerable<PaquetXbox>> _paquets;

    /// <param name="paquets">Fournit l’ensemble des paquets à chaque lecture.</param>
    public SourceXbox(Func<IEnumerable<PaquetXbox>> paquets)
    {
        ArgumentNullException.ThrowIfNull(paquets);
        _paquets = paquets;
    }

    public string Nom => "Xbox";

    public IReadOnlyList<JeuInventorie> Lire()
    {
        Dictionary<string, JeuInventorie> gardes = new(StringComparer.Ordinal);
        foreach (PaquetXbox paquet in _paquets())
        {
            JeuInventorie? jeu = LirePaquet(paquet);
            if (jeu is not null)
            {
                gardes.TryAdd(jeu.Id, jeu);
            }
        }
        return [.. gardes.Values];
    }

    // =====================================================================
    //  Le contrat : paquet -> fichier -> jeu
    // =====================================================================

    /// <param name="paquet">Un paquet déclaré : son dossier et ce qu’on sait de lui.</param>
    public static JeuInventorie? LirePaquet(PaquetXbox paquet)
    {
        ArgumentNullException.ThrowIfNull(paquet);

        // Le manifeste du jeu : absent, PAS de jeu.
        string? configXml = LireTexte(Path.Combine(paquet.Dossier, "MicrosoftGame.config"));
        if (configXml is null)
        {
            return null;
        }
        // Le manifeste du paquet, facultatif : il complète l’application, le titre et l’éditeur.
        string? appxXml = LireTexte(Path.Combine(paquet.Dossier, "appxmanifest.xml"));
        return Convertir(paquet, configXml, appxXml);
    }

    /// <summary>Le contrat, dit ici sur les textes des deux manifestes : le manifeste du jeu, et
    /// le manifeste du paquet s’il y en a un.</summary>
    public static JeuInventorie? Convertir(PaquetXbox paquet, string microsoftGameConfig, string? appxManifest)
    {
        ArgumentNullException.ThrowIfNull(paquet);
        ArgumentNullException.ThrowIfNull(microsoftGameConfig);
        ManifesteJeu? game = LireMicrosoftGameConfig(microsoftGameConfig);
        if (game is null)
        {
            return null;
        }
        // Illisible ne veut pas dire absent : on se replie alors sur le manifeste du jeu.
        ManifesteAppx? appx = appxManifest is null ? null : LireAppxManifest(appxManifest);
        string? appId = appx?.IdApplication ?? game.IdExecutable;
        string? nom = appx?.Nom ?? game.Nom;
        string? editeur = appx?.Editeur ?? game.Editeur;
        // Le PackageFamilyName déclaré fait foi ; à défaut, il est recalculé à partir du nom et
        // de l’éditeur.
        string? famille = !string.IsNullOrWhiteSpace(paquet.FamillePaquet) ? paquet.FamillePaquet.Trim()
            : !string.IsNullOrEmpty(nom) && !string.IsNullOrEmpty(editeur) ? nom + "_" + IdentifiantEditeur(editeur)
            : null;
        if ((!game.AUnExecutable && appx?.IdApplication is null) || appId is null || famille is null || !SegmentSur(famille) || !SegmentSur(appId))
        {
            // Pas d’application à lancer, ou une famille ou une application qui ne sont pas des
            // segments sûrs.
            return null;
        }
        // Les noms lisibles dans cet ordre : le paquet, l’exécutable, le manifeste du jeu, le
        // manifeste du paquet (DisplayName, puis VisualElements), le dossier, enfin le nom.
        string? titre = Inventaire.Titre(Lisible(paquet.NomAffiche))
            ?? Inventaire.Titre(Lisible(game.NomExecutable))
            ?? Inventaire.Titre(Lisible(game.NomAffiche))
            ?? Inventaire.Titre(Lisible(appx?.NomAffiche))
            ?? Inventaire.Titre(Lisible(appx?.NomVisuel))
            ?? Inventaire.Titre(NomDossierXboxGames(paquet.Dossier))
            ?? Inventaire.Titre(nom);
        if (titre is null)
        {
            return null;
        }
        string idLanceur = Identifiant(famille);
        // Lancement du paquet par sa famille et son application.
        string adresse = "shell:AppsFolder\\" + famille + "!" + appId;
        return new JeuInventorie(
            idLanceur, titre,
            SourceJeu.Xbox,
            new LancementUri(adresse),
            Path.TrimEndingDirectorySeparator(paquet.Dossier),
            Jaquette: null, DernierePartieUnix: 0, LanceurTiers: false);
    }

    /// <summary>L’identifiant d’un jeu Xbox vient de sa famille <paramref name="famille"/>, qui ne
    /// bouge à aucune mise à jour du paquet. Si « xbox: » suivi de la famille n’est pas un
    /// identifiant valide, on prend les 12 premiers octets du SHA-256 de la famille (UTF-8), en
    /// hexadécimal.</summary>
    public static string Identifiant(string famille)
    {
        string pur = "xbox:" + famille;
        return IdJeuSalon.EstValide(pur)
            ? pur
            : "xbox:" + Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(famille)).AsSpan(0, 12));
    }

    // =====================================================================
    //  PublisherId
    // =====================================================================

    /// <summary>Le PublisherId : 13 caractères de l’alphabet de Crockford, tirés des 8 premiers
    /// octets du SHA-256 de l’éditeur encodé en UTF-16LE, lus en big-endian, 5 bits par
    /// caractère.</summary>
    public static string IdentifiantEditeur(string editeur)
    {
        ArgumentNullException.ThrowIfNull(editeur);
        const string crockford = "0123456789abcdefghjkmnpqrstvwxyz";
        ulong entier = BinaryPrimitives.ReadUInt64BigEndian(SHA256.HashData(Encoding.Unicode.GetBytes(editeur)));
        StringBuilder sb = new(13);
        for (int i = 0; i < 13; i++)
        {
            int decalage = 64 - (i + 1) * 5;
            int indice = decalage >= 0 ? (int)(entier >>> decalage & 31) : (int)((entier << -decalage) & 31);
            sb.Append(crockford[indice]);
        }
        return sb.ToString();
    }

    /// <summary>La famille d’un nom complet de paquet en cinq parties séparées par des
    /// <c>_</c> : le nom et le PublisherId de 13 caractères, sinon rien.</summary>
    public static string? FamilleDepuisNomComplet(string? nomComplet)
    {
        string[] s = (nomComplet ?? "").Split('_');
        return s.Length == 5 && s[0].Length > 0 && s[4].Length == 13 ? s[0] + "_" + s[4] : null;
    }

    // =====================================================================
    //  Manifestes
    // =====================================================================

    /// <summary>Ce que le MicrosoftGame.config dit : l’identité, l’exécutable retenu et le nom
    /// affiché par défaut.</summary>
    private sealed record ManifesteJeu(
        string? Nom, string? Editeur,
        // Vrai : un Executable pour PC, hors développement, a été trouvé.
        bool AUnExecutable,
        string? IdExecutable, string? NomExecutable, string? NomAffiche);

    private sealed record ManifesteAppx(string? Nom, string? Editeur, string? IdApplication, string? NomAffiche, string? NomVisuel);

    private static ManifesteJeu? LireMicrosoftGameConfig(string xml)
    {
        XmlElement? racine = Charger(xml)?.DocumentElement;
        if (racine is null || racine.LocalName != "Game")
        {
            return null;
        }
        XmlElement? identity = Enfant(racine, "Identity");
        XmlElement? visuels = Enfant(racine, "ShellVisuals");
        bool executablesPresents = false;
        XmlElement? executable = null;
        XmlElement? executableList = Enfant(racine, "ExecutableList");
        if (executableList is not null)
        {
            foreach (XmlElement e in executableList.ChildNodes.OfType<XmlElement>().Where(e => e.LocalName == "Executable"))
            {
                executablesPresents = true;
                string famille = e.GetAttribute("TargetDeviceFamily");
                if ((famille.Length == 0 || famille.Equals("PC", StringComparison.OrdinalIgnoreCase))
                    && !e.GetAttribute("IsDevOnly").Equals("true", StringComparison.OrdinalIgnoreCase))
                {
                    executable = e;
                    break;
                }
            }
        }
        return new ManifesteJeu(
            Attribut(identity, "Name"), Attribut(identity, "Publisher"),
            executablesPresents && executable is not null,
            Attribut(executable, "Id"), Attribut(executable, "OverrideDisplayName"),
            Attribut(visuels, "DefaultDisplayName"));
    }

    private static ManifesteAppx? LireAppxManifest(string xml)
    {
        XmlElement? racine = Charger(xml)?.DocumentElement;
        if (racine is null || racine.LocalName != "Package")
        {
            return null;
        }
        XmlElement? identity = Enfant(racine, "Identity");
        XmlElement? applications = Enfant(racine, "Applications");
        XmlElement? application = applications is not null ? Enfant(applications, "Application") : null;
        XmlElement? visuels = application is not null
            ? application.ChildNodes.OfType<XmlElement>().FirstOrDefault(e => e.LocalName == "VisualElements")
            : null;
        return new ManifesteAppx(
            Attribut(identity, "Name"), Attribut(identity, "Publisher"),
            Attribut(application, "Id"),
            Enfant(racine, "Properties") is { } props && Enfant(props, "DisplayName") is { } display ? display.InnerText : null,
            Attribut(visuels, "DisplayName"));
    }

    /// <summary>Charge un manifeste sans DTD ni résolution d’entités externes ; un document
    /// illisible donne <c>null</c>.</summary>
    private static XmlDocument? Charger(string xml)
    {
        try
        {
            XmlReaderSettings reglages = new() { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null, IgnoreComments = true };
            using XmlReader lecture = XmlReader.Create(new StringReader(xml), reglages);
            XmlDocument document = new() { XmlResolver = null };
            document.Load(lecture);
            return document;
        }
        catch (XmlException)
        {
            return null;
        }
    }

    private static XmlElement? Enfant(XmlElement parent, string nomLocal) =>
        parent.ChildNodes.OfType<XmlElement>().FirstOrDefault(e => e.LocalName == nomLocal);

    private static string? Attribut(XmlElement? element, string nom)
    {
        string? valeur = element?.GetAttribute(nom).Trim();
        return string.IsNullOrEmpty(valeur) ? null : valeur;
    }

    // =====================================================================
    //  Familles, identifiants, noms
    // =====================================================================

    /// <summary>Un texte vide, une référence <c>ms-resource:</c> ou une décoration <c>@{…}</c>
    /// n’est pas un titre lisible.</summary>
    private static string? Lisible(string? texte) =>
        string.IsNullOrWhiteSpace(texte) || texte.TrimStart().StartsWith("ms-resource:", StringComparison.OrdinalIgnoreCase)
        || texte.TrimStart().StartsWith("@{", StringComparison.Ordinal) ? null : texte;

    /// <summary>Pour un dossier qui se termine par <c>Content</c>, le nom du dossier
    /// parent.</summary>
    private static string? NomDossierXboxGames(string dossier)
    {
        string dernier = Path.TrimEndingDirectorySeparator(dossier);
        if (!string.Equals(Path.GetFileName(dernier), "Content", StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }
        return Path.GetFileName(Path.GetDirectoryName(dernier));
    }

    private static bool SegmentSur(string texte) =>
        texte.Length is > 0 and <= 256
        && texte.All(c => char.IsAsciiLetterOrDigit(c) || c is '-' or '.' or '_');

    /// <remarks>Un fichier absent, trop gros ou illisible donne <c>null</c>.</remarks>
    private static string? LireTexte(string chemin)
    {
        try
        {
            FileInfo info = new(chemin);
            return info.Exists && info.Length <= TailleMaxManifeste ? File.ReadAllText(chemin) : null;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
        {
            return null;
        }
    }
}
