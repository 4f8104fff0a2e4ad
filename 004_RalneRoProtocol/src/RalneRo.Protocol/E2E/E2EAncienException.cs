using System.Security.Cryptography;

namespace RalneRo.Protocol.E2E;

/// <summary>
/// Compteur E2E hors séquence (rejeu ou paquet désordonné).
/// </summary>
public sealed class E2ECompteurAncienException : CryptographicException
{
    /// <summary>
    /// Default message says the counter went backwards, either from a replayed packet or from one
    /// arriving out of order.
    /// </summary>
    public E2ECompteurAncienException()
        : base("Compteur E2E en arrière : rejeu ou désordre.") { }

    public E2ECompteurAncienException(string message) : base(message) { }

    public E2ECompteurAncienException(string message, Exception innerException)
        : base(message, innerException) { }
}
