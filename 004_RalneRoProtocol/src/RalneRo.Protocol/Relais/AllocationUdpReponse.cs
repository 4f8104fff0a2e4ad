using System.Text.Json.Serialization;

namespace RalneRo.Protocol.Relais;

/// <summary>
/// Réponse d'allocation UDP émise par le relais attaché : deux jetons opaques (octets aléatoires encodés en base 64), le port UDP de
/// la relation de flux, et la durée de validité en secondes. Le demandeur s'authentifie ensuite sur ce port ; le destinataire garde
/// le protocole actuel (<see cref="EstValide"/> permet la vérification croisée avant ce basculement).
/// </summary>
public sealed record AllocationUdpReponse(
    [property: JsonPropertyName("jetonHote")] string JetonHote,
    [property: JsonPropertyName("jetonControleur")] string JetonControleur,
    [property: JsonPropertyName("port")] int Port,
    [property: JsonPropertyName("expireDans")] int ExpireDans)
{
    /// <summary>Décode un jeton base 64 : vrai si <paramref name="base64"/> encode exactement 32 octets.</summary>
    /// <remarks>Quand il retourne vrai, <paramref name="jeton"/> référence un nouveau tableau indépendant de toute mémoire empruntée
    /// par l'appelant (le tableau décodé de 35 octets n'a pas de référence restante hors de la portée décodée).</remarks>
    public static bool TryLireJeton(string base64, [System.Diagnostics.CodeAnalysis.NotNullWhen(true)] out byte[]? jeton)
    {
        jeton = null;
        // Null and empty strings are rejected before decoding, leaving jeton null.
        if (string.IsNullOrEmpty(base64))
            return false;

        var tampon = new byte[35];
        // A 32-byte token is 44 base64 characters. Inputs decoding to more than 35 bytes fail
        // inside the call, and 33 to 35 bytes are rejected by the count check.
        if (!Convert.TryFromBase64String(base64, tampon, out var ecrits) || ecrits != 32)
            return false;

        // Slicing an array with a range copies it, so the token is a new 32-byte array.
        jeton = tampon[..ecrits];
        return true;
    }

    /// <summary>Vrai si les deux jetons sont des encodages base 64 de 32 octets, différents l'un de l'autre, et si le port et la durée
    /// de validité sont plausibles.</summary>
    public bool EstValide() =>
        TryLireJeton(JetonHote, out var hote)
        && TryLireJeton(JetonControleur, out var controleur)
        && !hote.AsSpan().SequenceEqual(controleur)
        && Port is >= 1 and <= 65535
        && ExpireDans is >= 1 and <= 3600;
}
