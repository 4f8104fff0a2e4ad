using System.Text.Json;
using System.Text.Json.Serialization;
using RalneRo.Host.Session.Identity;

namespace RalneRo.Host.Session.Interface;

/// <summary>
/// Contrat du canal local : un objet JSON <see cref="MessageInterface"/> par ligne, au
/// plus <see cref="TailleMaxLigne"/> octets, version <see cref="Version"/>, sur le tuyau
/// de la session (<see cref="NomTuyauSessionCourante"/>).
/// </summary>
public static class ContratInterface
{
    /// <summary>Version du canal parlée par cet exécutable.</summary>
    public const int Version = 1;

    /// <summary>Taille maximale d'une ligne, fin de ligne exclue.</summary>
    public const int TailleMaxLigne = 4 * 1024 * 1024;

    /// <summary>Valeur qui remplace un secret présent dans l'état envoyé à l'interface.</summary>
    public const string SecretRetire = "*";

    /// <summary>Sérialisation des messages : champs nuls omis.</summary>
    public static JsonSerializerOptions Json { get; } = new()
    {
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        IgnoreReadOnlyProperties = true,
    };

    /// <summary>Tuyau de l'agent de la session Windows de ce processus.</summary>
    public static string NomTuyauSessionCourante() => Tuyau.Nom;

    /// <summary>
    /// Message d'une ligne ; <c>null</c> si la ligne est d'une autre version du canal
    /// (<paramref name="version"/> la donne).
    /// </summary>
    /// <exception cref="JsonException">Ligne qui n'est pas un message.</exception>
    public static MessageInterface? Decoder(byte[] ligne, out int version)
    {
        ArgumentNullException.ThrowIfNull(ligne);
        using (var document = JsonDocument.Parse(ligne))
        {
            version = document.RootElement.ValueKind == JsonValueKind.Object
                      && document.RootElement.TryGetProperty(nameof(MessageInterface.V), out var v)
                      && v.TryGetInt32(out var lue)
                ? lue
                : 0;
        }

        return version == Version
            ? JsonSerializer.Deserialize<MessageInterface>(ligne, Json)
            : null;
    }

    /// <summary>
    /// L'état tel qu'il traverse le canal : chaque secret présent (même protégé) est
    /// remplacé par <see cref="SecretRetire"/>, un secret absent reste absent.
    /// </summary>
    public static HostState SansSecrets(HostState etat)
    {
        ArgumentNullException.ThrowIfNull(etat);
        return etat with
        {
            MachineKeyPriveDpapi = Retirer(etat.MachineKeyPriveDpapi),
            MotDePasseDpapi = Retirer(etat.MotDePasseDpapi),
            CleSteamGridDbDpapi = Retirer(etat.CleSteamGridDbDpapi),
            JetonTelemetrieDpapi = Retirer(etat.JetonTelemetrieDpapi),
        };
    }

    private static string? Retirer(string? secret) => string.IsNullOrEmpty(secret) ? secret : SecretRetire;
}
