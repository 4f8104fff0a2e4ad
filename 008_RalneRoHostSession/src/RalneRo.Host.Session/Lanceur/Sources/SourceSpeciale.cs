using RalneRo.Protocol;

namespace RalneRo.Host.Session.Lanceur.Sources;

/// <summary>
/// Les entrées qui ne sont pas des jeux : le bureau (<c>special:bureau</c>, que le Salon
/// du contrôleur reconnaît) et, si Steam est installé, Steam en mode Big Picture.
/// </summary>
public sealed class SourceSpeciale : IInventaireJeux
{
    /// <summary>Identifiant du bureau, partagé avec le Salon du contrôleur.</summary>
    public const string IdBureau = "special:bureau";

    /// <summary>Identifiant de Steam en mode Big Picture.</summary>
    public const string IdSteam = "special:steam";

    private readonly Func<bool> _steamPresent;

    public SourceSpeciale(Func<bool> steamPresent)
    {
        ArgumentNullException.ThrowIfNull(steamPresent);
        _steamPresent = steamPresent;
    }

    public string Nom => "Spécial";

    public IReadOnlyList<JeuInventorie> Lire()
    {
        var jeux = new List<JeuInventorie> { new(IdBureau, "Bureau", SourceJeu.Speciale, AffichageBureau.Instance) };
        if (_steamPresent())
        {
            jeux.Add(new(IdSteam, "Steam Big Picture", SourceJeu.Speciale, new LancementUri("steam://open/bigpicture")));
        }
        return jeux;
    }
}
