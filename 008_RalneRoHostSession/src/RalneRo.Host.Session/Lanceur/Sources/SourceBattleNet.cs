using System.Text.RegularExpressions;
using RalneRo.Protocol;

namespace RalneRo.Host.Session.Lanceur.Sources;

/// <summary>
/// Jeux Blizzard (Battle.net) : lus dans les fiches Uninstall, dont la commande
/// d'installeur désigne la licence (<c>--uid=</c>). Le lancement passe par le
/// client (<c>--exec="launch &lt;code&gt;"</c>) ou, à défaut, par
/// <c>battlenet://</c>. Les essais, bêtas et PTR sont écartés.
/// </summary>
public sealed partial class SourceBattleNet : IInventaireJeux
{
    /// <summary>
    /// Called again on every `Lire`, so each read sees the entries as they are at that moment.
    /// </summary>
    private readonly Func<IEnumerable<FicheDesinstallation>> _fiches;

    public SourceBattleNet(Func<IEnumerable<FicheDesinstallation>> fiches)
    {
        ArgumentNullException.ThrowIfNull(fiches);
        _fiches = fiches;
    }

    public string Nom => "Battle.net";

    /// <summary>
    /// The sequence is copied into an array because `Convertir` walks it twice: once to find the
    /// client, then once per game.
    /// </summary>
    public IReadOnlyList<JeuInventorie> Lire()
        => Convertir([.. _fiches()]);

    public static IReadOnlyList<JeuInventorie> Convertir(IReadOnlyList<FicheDesinstallation> fiches)
    {
        ArgumentNullException.ThrowIfNull(fiches);
        // The client is resolved before the loop, so every game from one read gets the same kind
        // of launch action.
        var client = Client(fiches);
        var resultat = new Dictionary<string, JeuInventorie>(StringComparer.Ordinal);
        foreach (var fiche in fiches)
        {
            var jeu = Convertir(fiche, client);
            // `TryAdd` keeps the first entry per id, so two entries that map to the same code,
            // such as `wow` and `wow_enus` both giving WoW, produce one game.
            if (jeu is not null) resultat.TryAdd(jeu.Id, jeu);
        }
        return resultat.Values.ToArray();
    }

    public static JeuInventorie? Convertir(FicheDesinstallation fiche, string? executableClient)
    {
        ArgumentNullException.ThrowIfNull(fiche);
        var uid = Uid(fiche.Desinstallation);
        var dossier = fiche.DossierPropre;
        // The client's own entry is skipped here because its uid starts with `battle.net`. Entries
        // without a usable folder are skipped as well.
        if (uid is null || uid.StartsWith(ProduitClient, StringComparison.OrdinalIgnoreCase)
            || dossier is null || EstEssai(fiche.Nom, uid))
            return null;

        // A license outside the catalog gives null, and so does a catalog folder that is missing
        // on disk.
        var produit = Produit(uid);
        if (produit is null || !ExisteDossier(dossier)) return null;

        var id = "battlenet:" + produit.Value.Code;
        // The entry's display name wins. The catalog title is used only when `Inventaire.Titre`
        // gives null for the name.
        var titre = Inventaire.Titre(fiche.Nom) ?? Inventaire.Titre(produit.Value.Titre);
        if (titre is null || !IdJeuSalon.EstValide(id)) return null;

        ActionLancement action = executableClient is null
            ? new LancementUri("battlenet://" + produit.Value.Code)
            : new LancementProgramme(executableClient, "--exec=\"launch " + produit.Value.Code + "\"");

        // No executable is tracked, so `SuiviJeu.Sonder` matches processes by the install folder
        // prefix instead.
        return new JeuInventorie(
            Id: id,
            Titre: titre,
            Source: SourceJeu.BattleNet,
            Action: action,
            DossierInstallation: dossier,
            ExecutableSuivi: null,
            DernierePartieUnix: 0,
            LanceurTiers: true);
    }

    /// <summary>Le client Battle.net, chez lui (son installation porte une
    /// fiche au même titre que les jeux) ; null s'il est absent — le lancement
    /// passe alors par <c>battlenet://</c>.</summary>
    public static string? Client(IEnumerable<FicheDesinstallation> fiches)
    {
        ArgumentNullException.ThrowIfNull(fiches);
        foreach (var fiche in fiches)
        {
            // Only an exact uid of `battle.net`, in any case, marks the client entry.
            if (!string.Equals(Uid(fiche.Desinstallation), ProduitClient, StringComparison.OrdinalIgnoreCase))
                continue;
            if (fiche.DossierPropre is not { } dossier) continue;
            // The first client entry whose folder really holds `Battle.net.exe` wins.
            if (Inventaire.FichierExistant(Path.Combine(dossier, "Battle.net.exe")) is { } executable)
                return executable;
        }
        return null;
    }

    /// <summary>La licence désignée dans la commande d'installeur
    /// (<c>--uid=&lt;licence&gt;</c>).</summary>
    public static string? Uid(string? desinstallation)
    {
        if (string.IsNullOrEmpty(desinstallation)) return null;
        // Group 1 runs from `--uid=` up to the next whitespace or quote. For example,
        // `...Battle.net... --uid=wow_enus --lang=x` yields `wow_enus`.
        var match = RegexUid().Match(desinstallation);
        return match.Success ? match.Groups[1].Value : null;
    }

    private static (string Code, string Titre)? Produit(string uid)
    {
        // Égalité d'abord, puis le préfixe le plus long.
        foreach (var produit in Produits)
            if (string.Equals(produit.Licence, uid, StringComparison.OrdinalIgnoreCase))
                return (produit.Code, produit.Titre);
        (string Code, string Titre, string Licence)? retenu = null;
        // The longest prefix decides. `w1r_x` matches both `w1` and `w1r`, and `w1r` wins because
        // its length of 3 beats 2, giving W1R.
        foreach (var produit in Produits)
            if (uid.StartsWith(produit.Licence, StringComparison.OrdinalIgnoreCase)
                && (retenu is null || produit.Licence.Length > retenu.Value.Licence.Length))
                retenu = produit;
        return retenu is { } p ? (p.Code, p.Titre) : null;
    }

    private static bool EstEssai(string? nom, string uid)
    {
        // A null name becomes empty, so only the uid tests can reject the entry.
        var titre = nom?.Trim() ?? "";
        // The "Test" and "Beta" suffixes are matched in any case, while "PTR" must be uppercase. A
        // uid of `wow_beta` is rejected, but `hs_beta` passes.
        return titre.EndsWith("Test", StringComparison.OrdinalIgnoreCase)
            || titre.EndsWith("Beta", StringComparison.OrdinalIgnoreCase)
            || titre.Contains("PTR", StringComparison.Ordinal)
            || uid.EndsWith("_ptr", StringComparison.OrdinalIgnoreCase)
            // Beta d'un jeu, sauf hs_beta (licence de Hearthstone).
            || (uid.EndsWith("_beta", StringComparison.OrdinalIgnoreCase)
                && !uid.Equals("hs_beta", StringComparison.OrdinalIgnoreCase));
    }

    private static bool ExisteDossier(string dossier)
    {
        // A missing folder, an inaccessible folder or a malformed path all count as absent rather
        // than throwing.
        try { return Directory.Exists(dossier); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or ArgumentException) { return false; }
    }

    /// <summary>
    /// Used both to find the client entry and to keep it out of the game list.
    /// </summary>
    private const string ProduitClient = "battle.net";

    // Licence ↔ code ↔ titre. Une licence absente du catalogue ne donne
    // rien — jamais de code inventé.
    private static readonly (string Licence, string Code, string Titre)[] Produits =
    [
        ("wow", "WoW", "World of Warcraft"),
        ("diablo3", "D3", "Diablo III"),
        ("s2", "S2", "StarCraft II"),
        ("s1", "S1", "StarCraft"),
        ("hs_beta", "WTCG", "Hearthstone"),
        ("heroes", "Hero", "Heroes of the Storm"),
        ("prometheus", "Pro", "Overwatch 2"),
        ("viper", "VIPR", "Call of Duty: Black Ops 4"),
        ("odin", "ODIN", "Call of Duty: Modern Warfare"),
        ("w3", "W3", "Warcraft III: Reforged"),
        ("lazarus", "LAZR", "Call of Duty: Modern Warfare 2 Campaign Remastered"),
        ("zeus", "ZEUS", "Call of Duty: Black Ops Cold War"),
        ("wlby", "WLBY", "Crash Bandicoot 4"),
        ("osi", "OSI", "Diablo II: Resurrected"),
        ("rtro", "RTRO", "Blizzard Arcade Collection"),
        ("fore", "FORE", "Call of Duty: Vanguard"),
        ("anbs", "ANBS", "Diablo Immortal"),
        ("auks", "AUKS", "Call of Duty: Modern Warfare II"),
        ("fen", "Fen", "Diablo IV"),
        ("d1", "D1", "Diablo"),
        ("w1r", "W1R", "Warcraft: Remastered"),
        ("w2r", "W2R", "Warcraft II: Remastered"),
        ("w1", "W1", "Warcraft: Orcs & Humans"),
        ("w2", "W2", "Warcraft II: Battle.net Edition"),
        ("gryphon", "GRY", "Warcraft Rumble"),
        ("aris", "ARIS", "Doom: The Dark Ages"),
        ("scorpio", "SCOR", "Sea of Thieves"),
        ("arkansas", "ARK", "The Outer Worlds 2"),
        ("libra", "LBRA", "Tony Hawk's Pro Skater 3 + 4"),
        ("pinta", "PNTA", "Call of Duty: Modern Warfare III"),
        ("aqua", "AQUA", "Avowed"),
    ];

    /// <summary>
    /// "Battle.net" must appear somewhere before `--uid=`. Matching ignores case and culture.
    /// </summary>
    [GeneratedRegex(@"Battle\.net.*--uid=([^\s""]+)", RegexOptions.CultureInvariant | RegexOptions.IgnoreCase)]
    private static partial Regex RegexUid();
}
