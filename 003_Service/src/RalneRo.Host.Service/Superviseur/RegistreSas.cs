using Microsoft.Extensions.Logging;
using Microsoft.Win32;

namespace RalneRo.Host.Service;

/// <summary>
/// Politique de génération logicielle du SAS : sans elle, SendSAS est ignoré.
/// 3 = services ET processus.
/// </summary>
public static class RegistreSas
{
    public const string CheminCle = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Policies\System";
    public const string NomValeur = "SoftwareSASGeneration";
    public const int ServicesEtProcessus = 3;

    /// <summary>
    /// Force la valeur à 3 si elle ne l'est pas (idempotent). Un échec
    /// n'est jamais bloquant : il est seulement journalisé.
    /// </summary>
    public static void ForcerGeneration(Microsoft.Extensions.Logging.ILogger logger)
    {
        try
        {
            using var cle = Registry.LocalMachine.OpenSubKey(CheminCle, writable: true)
                ?? Registry.LocalMachine.CreateSubKey(CheminCle, writable: true);

            if (cle is null)
            {
                logger.LogWarning("Politique {Valeur} : clé « {Cle} » inaccessible.", NomValeur, CheminCle);
                return;
            }

            if (cle.GetValue(NomValeur) is int valeur && valeur >= ServicesEtProcessus)
            {
                return;
            }

            cle.SetValue(NomValeur, ServicesEtProcessus, RegistryValueKind.DWord);
            logger.LogInformation("Politique {Valeur} forcée à {ValeurRegistre} (SAS service autorisé).", NomValeur, ServicesEtProcessus);
        }
        catch (Exception e)
        {
            logger.LogWarning(e, "Politique {Valeur} non applicable : {Erreur}", NomValeur, e.Message);
        }
    }
}
