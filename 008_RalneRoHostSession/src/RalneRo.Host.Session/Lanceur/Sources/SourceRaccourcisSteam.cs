using System.Globalization;
using RalneRo.Protocol;

namespace RalneRo.Host.Session.Lanceur.Sources;

/// <summary>
/// Les « jeux non-Steam » ajoutés à Steam : <c>userdata/&lt;compte&gt;/config/shortcuts.vdf</c>
/// (VDF binaire) de chaque compte. Un raccourci est <c>steam-raccourci:&lt;appid&gt;</c>,
/// lancé par Steam (<c>steam://rungameid/</c>, identifiant 64 bits du raccourci), avec
/// l'affiche verticale posée dans <c>config/grid</c> s'il y en a une.
/// </summary>
public sealed class SourceRaccourcisSteam : IInventaireJeux
{
    private readonly string _dossierSteam;

    public SourceRaccourcisSteam(string dossierSteam)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(dossierSteam);
        _dossierSteam = dossierSteam;
    }

    public string Nom => "Raccourcis Steam";

    public IReadOnlyList<JeuInventorie> Lire()
    {
        var jeux = new Dictionary<string, JeuInventorie>(StringComparer.Ordinal);
        List<string> comptes;
        try
        {
            comptes = [.. Directory.EnumerateDirectories(Path.Combine(_dossierSteam, "userdata"))];
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            return [];
        }
        foreach (var compte in comptes)
        {
            var config = Path.Combine(compte, "config");
            Dictionary<string, object>? raccourcis;
            try
            {
                raccourcis = Vdf.Noeud(Vdf.LireBinaire(File.ReadAllBytes(Path.Combine(config, "shortcuts.vdf"))), "shortcuts");
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException or FormatException)
            {
                continue;
            }
            foreach (var raccourci in raccourcis?.Values.OfType<Dictionary<string, object>>() ?? [])
            {
                if (Convertir(raccourci, config) is { } jeu)
                {
                    jeux.TryAdd(jeu.Id, jeu);
                }
            }
        }
        return [.. jeux.Values];
    }

    /// <summary>Le jeu d'un raccourci ; <c>null</c> s'il est caché, sans numéro ou sans nom.</summary>
    internal static JeuInventorie? Convertir(Dictionary<string, object> raccourci, string dossierConfig)
    {
        if (!raccourci.TryGetValue("appid", out var brut) || brut is not int appIdSigne
            || raccourci.TryGetValue("IsHidden", out var cache) && cache is int and not 0
            || Inventaire.Titre(Vdf.Texte(raccourci, "AppName")) is not { } titre)
        {
            return null;
        }
        uint appId = unchecked((uint)appIdSigne);
        ulong idJeu = ((ulong)appId << 32) | 0x02000000UL;
        // Suivi sur l'exécutable exact : le dossier de départ peut être un dossier partagé.
        var executable = Vdf.Texte(raccourci, "Exe")?.Trim().Trim('"');
        var appIdTexte = appId.ToString(CultureInfo.InvariantCulture);
        var grille = Path.Combine(dossierConfig, "grid");
        return new JeuInventorie(
            "steam-raccourci:" + appIdTexte,
            titre,
            SourceJeu.Steam,
            new LancementUri("steam://rungameid/" + idJeu.ToString(CultureInfo.InvariantCulture)),
            Jaquette: Inventaire.FichierExistant(Path.Combine(grille, appIdTexte + "p.png"))
                ?? Inventaire.FichierExistant(Path.Combine(grille, appIdTexte + "p.jpg")),
            DernierePartieUnix: raccourci.TryGetValue("LastPlayTime", out var partie) && partie is int derniere
                ? unchecked((uint)derniere)
                : 0,
            ExecutableSuivi: executable is not null && Path.IsPathFullyQualified(executable) ? executable : null);
    }
}
