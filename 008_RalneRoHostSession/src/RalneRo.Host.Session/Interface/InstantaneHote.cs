using RalneRo.Host.Session.Identity;
using RalneRo.Host.Session.Streaming;

namespace RalneRo.Host.Session.Interface;

/// <summary>
/// Ce que l'interface affiche au premier coup d'œil. L'agent l'envoie à chaque changement et à
/// l'ouverture de la session, ce qui permet à l'interface de s'ouvrir sans attendre ni faire de
/// requête.
/// </summary>
public sealed record InstantaneHote(
    string MachineId,
    string? MotDePasseTemporaire,
    bool MotDePasseFixeDefini,
    bool CleSteamGridDbDefinie,
    EtatConnexion Connexion,
    string? MessageConnexion,
    DateTimeOffset? ProchaineReconnexion,
    IReadOnlyList<string> Controleurs,
    string? MotifManetteIndisponible,
    string? MotifMicroIndisponible,
    string? MotifSonIndisponible,
    string? CodecVideoActif,
    InstantaneRegulation Regulation,
    string VersionAgent)
{
    /// <summary>
    /// Shown before the first snapshot arrives; empty strings stand in where nulls are not allowed.
    /// </summary>
    public static InstantaneHote Vide { get; } = new("", null, false, false,
        EtatConnexion.Arrete, null, null, Array.Empty<string>(), null, null, null, null,
        InstantaneRegulation.Vide, "");

    /// <summary>
    /// Built on each read, so every access returns a new instance.
    /// </summary>
    public EtatStreaming EtatStreaming
        => new(Connexion, MessageConnexion, ProchaineReconnexion);
}
