using System;
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Text;

namespace RalneRo.Controller.Core.Carnet
{
    /// <summary>
    /// Fournisseur Protection Windows (DPAPI, CurrentUser) : le chiffrement est lié au
    /// compte Windows courant ; impossible à lire si le fichier est copié sur un autre
    /// compte ou une autre machine.
    /// </summary>
    [SupportedOSPlatform("windows")]
    public sealed class ProtectionDpapi : IProtectionSecrets
    {
        public static ProtectionDpapi Instance { get; } = new();

        /// <summary>
        /// Chiffre <paramref name="secret"/> en DPAPI CurrentUser et retourne Base64.
        /// Retourne null si le secret est vide ou si DPAPI échoue.
        /// </summary>
        public string? Proteger(string secret)
        {
            if (secret.Length == 0) return null;
            byte[] clair = Encoding.UTF8.GetBytes(secret);
            try
            {
                byte[] chiffre = ProtectedData.Protect(clair, optionalEntropy: null, DataProtectionScope.CurrentUser);
                return Convert.ToBase64String(chiffre);
            }
            catch (CryptographicException)
            {
                return null;
            }
            finally
            {
                CryptographicOperations.ZeroMemory(clair);
            }
        }

        /// <summary>
        /// Déchiffre une chaîne Base64 produite par <see cref="Proteger"/>.
        /// Retourne null si la chaîne est malformée ou si le déchiffrement DPAPI échoue
        /// (autre compte Windows, machine différente, données altérées...).
        /// </summary>
        public string? DeProteger(string? protege)
        {
            if (protege is null) return null;
            try
            {
                byte[] chiffre = Convert.FromBase64String(protege);
                byte[] clair = ProtectedData.Unprotect(chiffre, optionalEntropy: null, DataProtectionScope.CurrentUser);
                try
                {
                    return Encoding.UTF8.GetString(clair);
                }
                finally
                {
                    CryptographicOperations.ZeroMemory(clair);
                }
            }
            catch (CryptographicException)
            {
                return null;
            }
            catch (FormatException)
            {
                return null;
            }
        }
    }

    /// <summary>
    /// Point d'accès global au fournisseur de protection courant.
    /// Le fournisseur par défaut est choisi à l'exécution en fonction de l'OS :
    /// DPAPI sous Windows, <see cref="AucuneProtection"/> ailleurs.
    /// L'application hôte peut le remplacer via
    /// <c>ProtectionSecrets.Courante = mon_fournisseur</c>.
    /// </summary>
    public static class ProtectionSecrets
    {
        private static IProtectionSecrets _courante = OperatingSystem.IsWindows()
            ? ProtectionDpapi.Instance
            : AucuneProtection.Instance;

        public static IProtectionSecrets Courante
        {
            get => System.Threading.Volatile.Read(ref _courante);
            set => System.Threading.Volatile.Write(ref _courante, value ?? throw new ArgumentNullException(nameof(value)));
        }
    }
}
