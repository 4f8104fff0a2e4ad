using System.Security.Cryptography;

namespace RalneRo.Protocol.E2E;

/// <summary>
/// La confirmation du secret partagé a échoué (mauvais mot de passe ou attaquant).
/// </summary>
public sealed class E2EAuthenticationException : CryptographicException
{
    /// <summary>
    /// Derives from CryptographicException, so handlers catching that base type also catch a failed
    /// confirmation.
    /// </summary>
    public E2EAuthenticationException()
        : base("La confirmation E2E a échoué : mot de passe incorrect ou attaquant détecté.") { }

    public E2EAuthenticationException(string message) : base(message) { }

    public E2EAuthenticationException(string message, Exception innerException)
        : base(message, innerException) { }
}
