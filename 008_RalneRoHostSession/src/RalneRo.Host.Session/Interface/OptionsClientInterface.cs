namespace RalneRo.Host.Session.Interface;

/// <summary>
/// Réglages de connexion du client de l'interface locale.
/// </summary>
internal sealed record OptionsClientInterface
{
    /// <summary>
    /// Shared instance. Use `with` to derive other settings.
    /// </summary>
    public static OptionsClientInterface ParDefaut { get; } = new();

    /// <summary>
    /// Nom du tuyau de l'interface locale.
    /// </summary>
    public string NomTuyau { get; init; } = Tuyau.Nom;

    public TimeSpan DelaiConnexion { get; init; } = TimeSpan.FromSeconds(2);
    public TimeSpan DelaiBienvenue { get; init; } = TimeSpan.FromSeconds(10);
    public TimeSpan DelaiRequete { get; init; } = TimeSpan.FromSeconds(10);

    /// <summary>
    /// Délai accordé aux requêtes longues.
    /// </summary>
    public TimeSpan DelaiRequeteLente { get; init; } = TimeSpan.FromSeconds(30);

    /// <summary>
    /// Shortest and longest wait, by default 250 ms and 5 s.
    /// </summary>
    public TimeSpan AttenteMin { get; init; } = TimeSpan.FromMilliseconds(250);
    public TimeSpan AttenteMax { get; init; } = TimeSpan.FromSeconds(5);
}
