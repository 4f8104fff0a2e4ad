using System;
using System.Security.Cryptography;
using System.Text;

namespace RalneRo.Protocol.Comptes;

/// <summary>
/// Chiffrement au repos des mots de passe enregistrés de la galerie du compte.
///
/// Une clé de 256 bits est dérivée du mot de passe du compte (PBKDF2), puis chaque mot
/// de passe est chiffré en AES-GCM avec un nonce aléatoire de 96 bits et une étiquette de
/// 128 bits. Le résultat est un seul texte en base64 — nonce + chiffré + étiquette — ce
/// qui permet de stocker le tout dans le JSON sans rien ajouter d'autre.
///
/// L'étiquette ne rend pas seulement le texte illisible : elle le rend infalsifiable.
/// Déchiffrer un jeton altéré échoue au lieu de produire du bruit.
///
/// Le mot de passe d'un poste est lié à l'identifiant de sa machine comme donnée associée :
/// un jeton recopié sur un autre poste ne s'ouvre pas.
/// </summary>
public static class CoffrePostes
{
    /// <summary>
    /// Itérations PBKDF2-SHA256. Le coût est volontaire : c'est lui que l'on fait porter
    /// au décodage hors ligne.
    /// </summary>
    public const int Iterations = 310_000;

    /// <summary>
    /// Texte connu, chiffré et authentifié à la création du coffre.
    /// </summary>
    public const string TexteTemoin = "ralnero-coffre";
    public const string AssocieTemoin = "ralnero-coffre";

    private const int TailleNonce = 12;
    private const int TailleEtiquette = 16;

    public static byte[] DeriverCle(string motDePasseCompte, string selBase64)
        => Rfc2898DeriveBytes.Pbkdf2(
            motDePasseCompte,
            Convert.FromBase64String(selBase64),
            Iterations,
            HashAlgorithmName.SHA256,
            32);

    public static string Chiffrer(byte[] cle, string machineId, string motDePassePoste)
        => Sceller(cle, "ralnero-poste:" + machineId, motDePassePoste,
            RandomNumberGenerator.GetBytes(TailleNonce));

    public static string Dechiffrer(byte[] cle, string machineId, string chiffre)
        => Ouvrir(cle, "ralnero-poste:" + machineId, chiffre);

    public static string CreerTemoin(byte[] cle)
        => Sceller(cle, AssocieTemoin, TexteTemoin, RandomNumberGenerator.GetBytes(TailleNonce));

    public static bool VerifierTemoin(byte[] cle, string temoin)
        => Ouvrir(cle, AssocieTemoin, temoin) == TexteTemoin;

    internal static string Sceller(byte[] cle, string associe, string clair, byte[] nonce)
    {
        var clairOctets = Encoding.UTF8.GetBytes(clair);
        var jeton = new byte[TailleNonce + clairOctets.Length + TailleEtiquette];
        nonce.CopyTo(jeton, 0);

        using var gcm = new AesGcm(cle, TailleEtiquette);
        gcm.Encrypt(
            nonce,
            clairOctets,
            jeton.AsSpan(TailleNonce, clairOctets.Length),
            jeton.AsSpan(TailleNonce + clairOctets.Length, TailleEtiquette),
            Encoding.UTF8.GetBytes(associe));
        return Convert.ToBase64String(jeton);
    }

    /// <summary>
    /// Renvoie le mot de passe, ou null si le jeton ne s'ouvre pas.
    ///
    /// L'échec vient d'une clé qui n'est pas la bonne, d'un jeton lié à un autre poste ou
    /// d'un jeton altéré : l'authentification fait renvoyer null plutôt qu'un faux mot de passe.
    /// </summary>
    private static string? Ouvrir(byte[] cle, string associe, string chiffre)
    {
        if (string.IsNullOrEmpty(chiffre))
        {
            return null;
        }

        try
        {
            var jeton = Convert.FromBase64String(chiffre);
            if (jeton.Length < TailleNonce + TailleEtiquette)
            {
                return null;
            }

            var longueur = jeton.Length - TailleNonce - TailleEtiquette;
            var clair = new byte[longueur];
            using var gcm = new AesGcm(cle, TailleEtiquette);
            gcm.Decrypt(
                jeton.AsSpan(0, TailleNonce),
                jeton.AsSpan(TailleNonce, longueur),
                jeton.AsSpan(TailleNonce + longueur),
                clair,
                Encoding.UTF8.GetBytes(associe));
            return Encoding.UTF8.GetString(clair);
        }
        catch (Exception ex) when (ex is CryptographicException or FormatException)
        {
            return null;
        }
    }
}
