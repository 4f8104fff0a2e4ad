namespace RalneRo.Controller.Core.Carnet
{
    /// <summary>
    /// Chiffrement opaque du secret d'enrôlement (mot de passe d'accès).
    /// </summary>
    public interface IProtectionSecrets
    {
        /// <summary>Chiffre <paramref name="secret"/>. Retourne null si indisponible (le secret est alors non protégé).</summary>
        string? Proteger(string secret);

        /// <summary>Déchiffre une valeur produite par <see cref="Proteger"/>. Retourne null si indéchiffrable (autre compte/machine ou données altérées).</summary>
        string? DeProteger(string? protege);
    }
}
