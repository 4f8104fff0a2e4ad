/*
 * Encrypts secrets with AES-GCM under a 32-byte key kept in a file inside the given directory.
 * Protected text is the prefix followed by Base64 of nonce, ciphertext and tag, and decryption
 * returns null for any text it cannot open instead of throwing. The key is read or created on
 * first use and then cached for the instance. ProtectionSecretsCleFichier exposes this class
 * through IProtectionSecrets and turns key errors into null, while AucuneProtection protects and
 * recovers nothing.
 */
using System.Security.Cryptography;

namespace RalneRo.Controller.Core.Carnet;

/// <summary>Protection via un fichier de clé `0600`, AES‑GCM et version explicite.</summary>
public sealed class ProtectionCleFichier
{
    public const string Prefixe = "mgsk1:";
    public const string NomFichier = ".cle-secrets";
    private const int TailleCle = 32, TailleNonce = 12, TailleEtiquette = 16;
    private readonly string _fichier;
    private byte[]? _cle;
    private readonly Lock _verrou = new();

    public ProtectionCleFichier(string dossier)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(dossier);
        _fichier = Path.Combine(dossier, NomFichier);
    }

    public string Fichier => _fichier;

    public string ProtegerOctets(ReadOnlySpan<byte> clair)
    {
        // With creer true, Cle either returns a key or throws CryptographicException, so the
        // null-forgiving operator holds.
        var cle = Cle(creer: true)!;
        // Layout is a 12-byte nonce, then ciphertext as long as the input, then a 16-byte tag, so
        // a 5-byte secret becomes 33 bytes before Base64.
        var sortie = new byte[TailleNonce + clair.Length + TailleEtiquette];
        var nonce = sortie.AsSpan(0, TailleNonce);
        // A fresh random nonce on each call means encrypting the same secret twice gives different
        // outputs.
        RandomNumberGenerator.Fill(nonce);
        using var aes = new AesGcm(cle, TailleEtiquette);
        aes.Encrypt(nonce, clair, sortie.AsSpan(TailleNonce, clair.Length),
            sortie.AsSpan(TailleNonce + clair.Length));
        return Prefixe + Convert.ToBase64String(sortie);
    }

    public byte[]? DeprotegerOctets(string? protege)
    {
        if (string.IsNullOrEmpty(protege) || !protege.StartsWith(Prefixe, StringComparison.Ordinal))
        {
            return null;
        }

        try
        {
            var données = Convert.FromBase64String(protege[Prefixe.Length..]);
            // Anything shorter than nonce plus tag (28 bytes) cannot be valid, and exactly 28
            // bytes decrypts to an empty secret. A missing or unreadable key also yields null,
            // because no key is created when only reading.
            if (données.Length < TailleNonce + TailleEtiquette || Cle(creer: false) is not { } cle)
            {
                return null;
            }

            var tailleClaire = données.Length - TailleNonce - TailleEtiquette;
            var sortie = new byte[tailleClaire];
            using var aes = new AesGcm(cle, TailleEtiquette);
            aes.Decrypt(
                données.AsSpan(0, TailleNonce),
                données.AsSpan(TailleNonce, tailleClaire),
                données.AsSpan(TailleNonce + tailleClaire),
                sortie);
            return sortie;
        }
        catch (Exception ex) when (ex is FormatException or CryptographicException or IOException
            or UnauthorizedAccessException)
        {
            // Bad Base64, a different key or altered data (the tag check fails) all end here as
            // null.
            return null;
        }
    }

    public string? Proteger(string clair)
    {
        // The UTF-8 copy of the secret is zeroed after use, even when encryption throws.
        var octets = System.Text.Encoding.UTF8.GetBytes(clair);
        try { return ProtegerOctets(octets); }
        finally { CryptographicOperations.ZeroMemory(octets); }
    }

    public string? Deproteger(string? protege)
    {
        var octets = DeprotegerOctets(protege);
        if (octets is null) { return null; }
        // The decrypted bytes are wiped once the string is built, but the string itself stays in
        // memory.
        try { return System.Text.Encoding.UTF8.GetString(octets); }
        finally { CryptographicOperations.ZeroMemory(octets); }
    }

    private byte[]? Cle(bool creer)
    {
        lock (_verrou)
        {
            // Once loaded, the key is reused and the file is not read again by this instance.
            if (_cle is not null) { return _cle; }
            try
            {
                if (File.Exists(_fichier))
                {
                    var données = File.ReadAllBytes(_fichier);
                    if (données.Length == TailleCle) { return _cle = données; }
                    // A key file of the wrong size reads as no key when only decrypting, but
                    // raises an error when a key is needed to encrypt. It is never overwritten.
                    if (!creer) { return null; }
                    throw new CryptographicException($"Fichier de clé « {_fichier} » invalide ({données.Length} octets).");
                }
                if (!creer) { return null; }

                var nouvelle = RandomNumberGenerator.GetBytes(TailleCle);
                var dossier = Path.GetDirectoryName(_fichier)!;
                Directory.CreateDirectory(dossier);
                // Outside Windows, the directory is limited to its owner, and the new key file is
                // created readable and writable by its owner only.
                if (!OperatingSystem.IsWindows()) { File.SetUnixFileMode(dossier, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute); }
                // CreateNew fails when the file already exists, so two processes creating a key at
                // once cannot overwrite each other's key.
                var options = new FileStreamOptions { Mode = FileMode.CreateNew, Access = FileAccess.Write };
                if (!OperatingSystem.IsWindows()) { options.UnixCreateMode = UnixFileMode.UserRead | UnixFileMode.UserWrite; }
                try
                {
                    using (var flux = new FileStream(_fichier, options))
                    {
                        flux.Write(nouvelle);
                        flux.Flush(flushToDisk: true);
                    }
                }
                catch (IOException) when (File.Exists(_fichier))
                {
                    // Another writer created the file first, so its key is adopted and both sides
                    // use the same one.
                    var lue = File.ReadAllBytes(_fichier);
                    if (lue.Length != TailleCle) { throw new CryptographicException("Fichier de clé concurrent invalide."); }
                    return _cle = lue;
                }
                return _cle = nouvelle;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                // Other I/O or permission failures mean no key when reading, and a
                // CryptographicException when encrypting.
                if (!creer) { return null; }
                throw new CryptographicException("Fichier de clé « " + _fichier + " » inaccessible : " + ex.Message, ex);
            }
        }
    }
}

/// <summary>Adaptateur global délibérément local à l'état du contrôleur.</summary>
public sealed class ProtectionSecretsCleFichier : IProtectionSecrets
{
    private readonly ProtectionCleFichier _cle;
    public ProtectionSecretsCleFichier(ProtectionCleFichier cle) => _cle = cle;
    public string? Proteger(string secret)
    {
        // An empty secret, or a key that cannot be created or read, gives null instead of an
        // exception.
        if (secret.Length == 0) { return null; }
        try { return _cle.Proteger(secret); } catch (CryptographicException) { return null; }
    }
    public string? DeProteger(string? protege) => _cle.Deproteger(protege);
}

/// <summary>Repli explicite sans aucune protection.</summary>
public sealed class AucuneProtection : IProtectionSecrets
{
    public static AucuneProtection Instance { get; } = new();
    /// <summary>
    /// Nothing is ever protected or recovered: both calls return null.
    /// </summary>
    public string? Proteger(string secret) => null;
    public string? DeProteger(string? protege) => null;
}
